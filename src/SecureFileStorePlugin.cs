/*
 * Keeps files in a private store folder with a database row per file that records the file's
 * original name, source folder and expiry time, and hands out copies of stored files to client
 * folders. Nothing runs until the data store dependency reports it is initialized: OnInitialized
 * then creates both folders and signals start, and every public call and the cleanup loop wait for
 * that signal. Storing moves the file in and inserts its row; retrieving looks the row up, rejects
 * it once expired and copies the file into a per-app client folder. An hourly loop, sharing a lock
 * with storing, removes expired rows and their files, store files without a row, and old client
 * copies.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.DataManager
{
    [DtpPlugin("{c073f24f-5935-4be4-a5ad-ae7233b8e554}", Name, Description)]
    [PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "2.2.2.7456", AllowDynamicResolving = false)]
    [PublishedInterface(typeof(ISecureFileStorePlugin))]
    public class SecureFileStorePlugin : DebugExProperty, ISecureFileStorePlugin
    {
        #region private members 
        private const string Name = "SecureFileStorePlugin";
        public const string LogId = "SecuStor";
        private const string Description = "Secure store for files";
        /// <summary>
        /// Every log entry from this class is written under the LogId tag.
        /// </summary>
        private IDtpLog _log = DtpLog.Create(LogId);
        private readonly PluginDependencyHelper _pluginHelper;
        private readonly InitializationNotificationSupport _notificationSupport;
        /// <summary>
        /// Set by OnInitialized; the readiness check given to _notificationSupport is that this is
        /// non-null, so code that runs after WaitForStartAsync can use it with the null-forgiving
        /// operator.
        /// </summary>
        private IDataStorePlugin? _dataStorePlugin;
        private const string TableName = "SecureFiles";
        /// <summary>
        /// Filled on first use by GetSecureFilesDataTableAsync and reused by every later database
        /// call.
        /// </summary>
        private RegisteredObject? _secureFilesDataTable;
        /// <summary>
        /// Lets only one caller create the table reference, so concurrent first calls do not each
        /// create it.
        /// </summary>
        private readonly SemaphoreSlim _tableCreationLock = new(1, 1);
        /// <summary>
        /// Root of every cancellation in the class: the cleanup loop watches it directly and each
        /// public call links its own token to it, so OnStopPlugin cancels all of them together.
        /// </summary>
        private CancellationTokenSource _tokenSource = new();
        #endregion
        #region public methods

        public async ValueTask<InitializationState> GetCurrentInitializationStateAsync() => await _notificationSupport.GetCurrentInitializationStateAsync();

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;
        #endregion

        #region constructor

        public SecureFileStorePlugin(IAgent agent)
        {
            // The callback runs when the data store dependency changes state and acts only on
            // Initialized, which is what starts this plug-in.
            _pluginHelper = new PluginDependencyHelper(agent, _log, typeof(IDataStorePlugin), e => { if (e.CurrentState == InitializationState.Initialized) OnInitialized(); });
            _notificationSupport = new InitializationNotificationSupport(
                this,
                _log,
                () => _dataStorePlugin is not null);
            // Forwards each state change from the helper as this plug-in's own
            // InitializationStateNotification event.
            _notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification.SafeInvoke(s, e);
            // Fire-and-forget: the loop blocks inside on WaitForStartAsync, so it does no work
            // before initialization.
            _ = Task.Run(async () => await PeriodicCleanupAsync(), _tokenSource.Token);
        }


        #endregion

        #region IDataStorePlugin notification support
        void OnInitialized()
        {
            try
            {
                _log.Trace($"{nameof(SecureFileStorePlugin)} obtained the initialized Data Store Plugin");
                // Must be set before SignalInitialization, since the readiness check tests this
                // field.
                _dataStorePlugin = _pluginHelper.GetPlugin<IDataStorePlugin>();
                // Start is signalled only once both folders exist. If creating a folder fails, the
                // exception is logged here and not passed on, and the plug-in is not started.
                CreateDirectory(KnownFolders.SecureStore);
                CreateDirectory(KnownFolders.Clients);
                _notificationSupport.SignalInitialization();
            }
            catch (Exception e)
            {
                _log.Error("An exception occurred while processing the Data Store Plugin initialized notification").Debug(e);
            }
        }
        void CreateDirectory(string name)
        {
            try
            {
                Directory.CreateDirectory(name);
            }
            catch (Exception e)
            {
                // Rethrown so OnInitialized stops before signalling start; only the folder's last
                // name segment goes into the message.
                _log.Error($"The {nameof(SecureFileStorePlugin)}'s {new DirectoryInfo(name).Name} folder could not be created.").Debug(e);
                throw;
            }
        }
        #endregion

        #region ISecureFileStorePlugin methods
        /// <summary>
        /// Describes this plug-in to the host; the name and description come from the same
        /// constants the attribute uses.
        /// </summary>
        public AgentPluginInfo GetAgentPluginInfo() =>
            new()
            {
                PluginName = Name,
                PluginGuid = Torritix.TechHub.Common.PluginInformation.DataManager.SecureFileStorePlugin.Guid,
                PluginVersion = "2.2.2.7456",
                PluginDescription = Description,
                PluginEnabled = true,
                PluginApiVersion = "2.2.2.7456"
            };

        /// <summary>
        /// Only logs; the plug-in becomes usable through OnInitialized, not here.
        /// </summary>
        public void OnStartPlugin()
        {
            _log.Trace("OnStartPlugin started.");
        }

        public void OnStopPlugin()
        {
            _log.Trace("OnStopPlugin: Stopping...");
            // The disposable writes the Stopped entry when the method leaves, whether or not the
            // lines below throw.
            using var _ = new Disposable(() => _log.Trace("OnStopPlugin: Stopped."));
            // Ends the cleanup loop and every call running on a token linked to this source.
            _tokenSource.Cancel();
            _tokenSource.Dispose();
        }

        /// <summary>
        /// The result must be disposed by the caller; each public method does so with a using
        /// declaration.
        /// </summary>
        private CancellationTokenSource GetLinkedCancellationTokenSource(CancellationToken ct) =>
            CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, ct);

        /// <summary>
        /// A stored file is named only by its ID, so the record is the only place its original name
        /// and folder are kept.
        /// </summary>
        private static string GetSecureStorePath(SecureFileId fileId) =>
            Path.Combine(KnownFolders.SecureStore, fileId.ToString());

        /// <summary>
        /// Precondition checks run before the try, so their ArgumentException and
        /// ArgumentOutOfRangeException reach the caller unwrapped; everything later is wrapped in
        /// DataStoreException.
        /// </summary>
        public async Task StoreFileAsync(SecureFileId fileId, string path, TimeSpan retention, CancellationToken ct)
        {
            EnsureValidRetentionAndPath(retention, path);
            var fileMovedToSecureStore = false;
            SecureFileRecord? record = null;
            // Worked example: with retention of two hours and a store at time T, the row gets
            // AddedOn T and DeleteOn T plus two hours, and the file sits at the store folder
            // combined with the ID.
            var targetPath = GetSecureStorePath(fileId);
            try
            {
                using var cts = GetLinkedCancellationTokenSource(ct);
                await _notificationSupport.WaitForStartAsync(cts.Token);
                // A cleanup pass that ran between the move and the insert would find the file
                // untracked and delete it, so the store holds the cleanup lock until the row is in.
                using var _ = await _cleanupLock.DisposableWaitAsync(cts.Token);
                await MoveFileAsync(path, targetPath, cts.Token);
                // Set only after the move completes, so the catch deletes the store copy only when
                // this call put it there.
                fileMovedToSecureStore = true;
                record = new(
                    fileId,
                    Path.GetFileName(path),
                    Path.GetDirectoryName(path)!,
                    DateTimeOffset.UtcNow,
                    DateTimeOffset.UtcNow + retention);
                await InsertAsync(record, cts.Token);
                _log.Trace($"Securely stored the \"{path}\" file as {fileId} in the Secure Store.");
            }
            catch (Exception e)
            {
                // A failed insert leaves a file with no row; it is deleted here, and only when
                // that delete fails are both exceptions logged together.
                if (fileMovedToSecureStore && DeleteFile(targetPath) is Exception deleteException)
                {
                    var ae = new AggregateException($"Record: {record}", e, deleteException);
                    _log.Error($"Cannot delete the file ({fileId}) from the Secure Store.").Debug(ae);
                }
                throw new DataStoreException(e);
            }
        }

        /// <summary>
        /// The store copy stays in place; the caller gets a separate copy under the client folder
        /// for appId.
        /// </summary>
        public async Task<(string targetPath, string filename)> RetrieveFileAsync(SecureFileId fileId, ClientAppId appId, CancellationToken ct)
        {
            // Empty until the path is built, so the error log shows an empty target when the
            // lookup fails.
            var targetPath = string.Empty;
            try
            {
                using var cts = GetLinkedCancellationTokenSource(ct);
                await _notificationSupport.WaitForStartAsync(cts.Token);
                var record = await GetRecordAsync(fileId, cts.Token);
                // Worked example: ID X, stored name report.pdf and app A give the client folder,
                // then A, then X_report.pdf; the ID prefix keeps same-named files from different
                // stores apart.
                targetPath = Path.Combine(
                    KnownFolders.Clients,
                    appId.ToString(),
                    $"{fileId}_{record.Filename}");
                await CopyFileAsync(GetSecureStorePath(fileId), targetPath, cts.Token);
                _log.Trace($"\"{record.Filename}\" ({fileId}) was retrieved from the Secure Store and copied to \"{targetPath}\".");
                return (targetPath, record.Filename);
            }
            catch (Exception e)
            {
                _log.Error($"The secure file ({fileId}) could not be retrieved.").Debug(e, $"fileId({fileId}), targetPath({targetPath})");
                throw new DataStoreException(e);
            }
        }

        /// <summary>
        /// Row first, then file: once the row is gone the file is untracked and a failed file
        /// delete is only logged, while a failed row delete throws and leaves the file.
        /// </summary>
        public async Task RemoveFileAsync(SecureFileId fileId, CancellationToken ct)
        {
            try
            {
                using var cts = GetLinkedCancellationTokenSource(ct);
                await _notificationSupport.WaitForStartAsync(cts.Token);
                var record = await GetRecordAsync(fileId, cts.Token);
                _ = await DeleteAsync(record, cts.Token);
                DeleteFilesystemItem(record);
                _log.Trace($"\"{record.Filename}\" ({fileId}) was removed from Secure Store");
            }
            catch (Exception e) when (e is not DataStoreException)
            {
                _log.Error($"Cannot removed the file whose ID is ({fileId}) from the Secure Store.").Debug(e);
                throw;
            }
        }

        /// <summary>
        /// True only when an unexpired row exists and the stored file is on disk; any failure,
        /// cancellation included, yields false rather than an exception.
        /// </summary>
        public async Task<bool> FileExistsAsync(SecureFileId fileId, CancellationToken ct)
        {
            try
            {
                using var cts = GetLinkedCancellationTokenSource(ct);
                await _notificationSupport.WaitForStartAsync(cts.Token);
                var (_, recordException) = await TryGetRecordAsync(fileId, cts.Token);
                if (recordException is not null)
                {
                    return false;
                }
                return File.Exists(GetSecureStorePath(fileId));
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Supporting stuff

        #region Constants and static readonly members

        /// <summary>
        /// EnsureValidRetentionAndPath rejects only values strictly outside these two limits, so a
        /// retention of exactly ten seconds or exactly sixty-one days is accepted.
        /// </summary>
        static readonly TimeSpan MinimumRetention = TimeSpan.FromSeconds(10);
        static readonly TimeSpan MaximumRetention = TimeSpan.FromDays(61);
        /// <summary>
        /// Age limit for client copies, checked against file creation time by
        /// DeleteExpiredClientFiles.
        /// </summary>
        static readonly TimeSpan RetrievedFileMaxAge = TimeSpan.FromDays(30);

        #endregion
        /// <summary>
        /// Shared by StoreFileAsync and DoCleanupAsync so a cleanup pass never sees a stored file
        /// before its row exists.
        /// </summary>
        SemaphoreSlim _cleanupLock = new(1, 1);
        /// <summary>
        /// Throwing form of TryGetRecordAsync; the exception it rethrows is the one that lookup
        /// caught.
        /// </summary>
        private async Task<SecureFileRecord> GetRecordAsync(SecureFileId fileId, CancellationToken ct)
        {
            var (record, retrievalException) = await TryGetRecordAsync(fileId, ct);
            if (retrievalException is not null)
            {
                throw retrievalException;
            }
            return record!;
        }

        /// <summary>
        /// Catches every failure and returns it, so FileExistsAsync can answer false without
        /// handling exceptions, while GetRecordAsync rethrows.
        /// </summary>
        private async Task<(SecureFileRecord? record, Exception? exception)> TryGetRecordAsync(SecureFileId fileId, CancellationToken ct)
        {
            try
            {
                var rows = await GetRowCollectionAsync(fileId, ct);
                // A null collection, zero rows or more than one row all count as no entry; FileId
                // is the primary key, so a valid lookup matches one row.
                if (rows?.Count is not 1 || rows[0] is not DataRow row)
                {
                    throw new DataStoreException($"No Secure Store entry for {fileId}.");
                }
                var record = await CreateRecordAsync(row, ct);
                // An expired row is reported as invalid even though it stays in the table until
                // the next cleanup pass removes it.
                if (IsExpired(record))
                {
                    throw new DataStoreException($"Secure file is no longer valid ({fileId})");
                }
                return (record, null);
            }
            catch (Exception e)
            {
                return (null, e);
            }
        }
        /// <summary>
        /// Strictly after DeleteOn: at exactly DeleteOn the file is still valid.
        /// </summary>
        private static bool IsExpired(SecureFileRecord record) => DateTimeOffset.UtcNow > record.DeleteOn;

        /// <summary>
        /// The two dates are read back as text and parsed by the data store's own format parser.
        /// </summary>
        private async Task<SecureFileRecord> CreateRecordAsync(DataRow row, CancellationToken ct)
        {
            var fileId = new SecureFileId(row.Field<string>(Columns.FileId.Name)!);
            var filename = row.Field<string>(Columns.Filename.Name)!;
            var sourceDirectory = row.Field<string>(Columns.SourceDirectory.Name)!;
            var addedOn = await _dataStorePlugin!.ParseDateTimeDbFormatAsync(row.Field<string>(Columns.AddedOn.Name)!, ct);
            var deleteOn = await _dataStorePlugin.ParseDateTimeDbFormatAsync(row.Field<string>(Columns.DeleteOn.Name)!, ct);
            return new(fileId, filename, sourceDirectory, addedOn, deleteOn);
        }
        /// <summary>
        /// Order and definitions come from Columns, the same source CreateParametersAsync uses for
        /// inserts.
        /// </summary>
        internal static ColumnInfo[] GetSecureFileColumnInfos() =>
            [
                new(Columns.FileId.Name, Columns.FileId.Type, Columns.FileId.Constraint),
                new(Columns.Filename.Name, Columns.Filename.Type, Columns.Filename.Constraint),
                new(Columns.SourceDirectory.Name, Columns.SourceDirectory.Type, Columns.SourceDirectory.Constraint),
                new(Columns.AddedOn.Name, Columns.AddedOn.Type, Columns.AddedOn.Constraint),
                new(Columns.DeleteOn.Name, Columns.DeleteOn.Type, Columns.DeleteOn.Constraint)
            ];

        private async Task<DataRowCollection?> GetRowCollectionAsync(SecureFileId fileId, CancellationToken ct)
        {
            // A single equality filter on the primary key column.
            var param = new[] { (await _dataStorePlugin!.CreateParameterAsync(Columns.FileId.Name, fileId, Columns.FileId.DbType, ct), "=") };
            var table = await GetSecureFilesDataTableAsync(ct);
            var data = await _dataStorePlugin.ReadRecordByReferenceAsync(table, param, null, ct);
            // A result with no table set, or more than one, is treated as a failure rather than as
            // an empty answer.
            return data.Tables?.Count is 1
                ? data.Tables[0].Rows
                : throw new DataStoreException("Error retrieving the Secure File Store table.");
        }
        /// <summary>
        /// Waits for start first so that _dataStorePlugin is set before the table reference is
        /// created.
        /// </summary>
        private async Task<RegisteredObject> GetSecureFilesDataTableAsync(CancellationToken ct)
        {
            await _notificationSupport.WaitForStartAsync(ct);
            using var _ = await _tableCreationLock.DisposableWaitAsync(ct);
            _secureFilesDataTable ??= await CreateSecureFilesTableAsync(ct);
            return _secureFilesDataTable;
        }
        /// <summary>
        /// Move and copy differ only in how the target opens and whether the source is deleted
        /// afterward.
        /// </summary>
        private async Task MoveFileAsync(string sourcePath, string targetPath, CancellationToken ct)
        {
            await CopyOrMoveFileAsync(sourcePath, targetPath, true, ct);
        }
        private async Task CopyFileAsync(string sourcePath, string targetPath, CancellationToken ct)
        {
            await CopyOrMoveFileAsync(sourcePath, targetPath, false, ct);
        }
        /// <summary>
        /// Copies through streams instead of a file system move, then deletes the source for a
        /// move; the target folder is created on demand, which is how a client folder for a new app
        /// appears.
        /// </summary>
        private async Task CopyOrMoveFileAsync(string sourcePath, string targetPath, bool deleteSource, CancellationToken ct)
        {
            var targetDirectoryPath = Path.GetDirectoryName(targetPath)!;
            try
            {
                using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
                {
                    // Done while the source is open, so a missing source fails before any folder
                    // is created.
                    if (!Directory.Exists(targetDirectoryPath))
                    {
                        Directory.CreateDirectory(targetDirectoryPath);
                    }
                    // A move into the store uses CreateNew, which throws if the target already
                    // exists, so a repeated store of one ID fails before the source is deleted. A
                    // copy for a client overwrites an earlier copy of the same file for that app.
                    using var targetStream = new FileStream(targetPath, deleteSource ? FileMode.CreateNew : FileMode.Create, FileAccess.Write, FileShare.Read, 4096, useAsync: true);
                    await sourceStream.CopyToAsync(targetStream, ct);
                    await sourceStream.FlushAsync();
                }
                // Runs after both streams have closed, since the open read handle would otherwise
                // hold the source.
                if (deleteSource)
                {
                    if (DeleteFile(sourcePath) is Exception deleteException)
                    {
                        var msg = "Cannot delete the source file (" + sourcePath + ")";
                        _log.Error(msg).Debug(deleteException);
                        // The target copy is already complete at this point; only the source
                        // delete failed.
                        throw new DataStoreException(msg);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, $"Error moving the \"({Path.GetFileName(sourcePath)})\" file ").Debug(e);
                throw;
            }
        }

        /// <summary>
        /// The table lookup and parameter creation start together and are both awaited inside the
        /// delete call.
        /// </summary>
        private async Task<SecureFileRecord> DeleteAsync(SecureFileRecord record, CancellationToken ct)
        {
            var table = GetSecureFilesDataTableAsync(ct);
            var fileIdParameter = _dataStorePlugin!.CreateParameterAsync(Columns.FileId.Name, record.FileId, Columns.FileId.DbType, ct);
            var recordsDeleted = await _dataStorePlugin.DeleteRecordByReferenceAsync(await table, await fileIdParameter, "=", null, null, null, ct);
            // Zero deleted rows means the entry was not removed and is reported as an error;
            // otherwise the record is returned unchanged.
            return recordsDeleted is 0 ? throw new DataStoreException($"The {record.FileId} entry could not be removed from the Secure Store.") : record;
        }
        /// <summary>
        /// Failure is only logged, so callers go on after a file that could not be removed.
        /// </summary>
        private void DeleteFilesystemItem(SecureFileRecord record)
        {
            if (DeleteFile(GetSecureStorePath(record.FileId)) is Exception deleteException)
            {
                _log.Error($"Secure File {record.FileId} could not be deleted from the file system.").Debug(deleteException, $"{record}");
            }
        }
        /// <summary>
        /// Returns the exception instead of throwing so each caller picks its own handling.
        /// </summary>
        private Exception? DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }
        private async Task<RegisteredObject> CreateSecureFilesTableAsync(CancellationToken ct) =>
            await _dataStorePlugin!.CreateTableReferenceAsync(TableName, new VersionInfo(0, 0, 0, 1), GetSecureFileColumnInfos(), CreationDisposition.OpenExisting, ct);
        /// <summary>
        /// Any failure, including table lookup or parameter creation, is logged and wrapped in
        /// DataStoreException.
        /// </summary>
        private async Task<int> InsertAsync(SecureFileRecord record, CancellationToken ct)
        {
            try
            {
                return await _dataStorePlugin!.CreateRecordByReferenceAsync(await GetSecureFilesDataTableAsync(ct), await CreateParametersAsync(record, ct), ct);
            }
            catch (Exception e)
            {
                _log.Error(e, $"Failed to insert the record {record.FileId} into the Secure Store").Debug(e, $"{record}");
                throw new DataStoreException(e);
            }
        }
        /// <summary>
        /// AddedOn and DeleteOn are set from UtcNow in StoreFileAsync, and IsExpired compares
        /// DeleteOn with UtcNow.
        /// </summary>
        private record SecureFileRecord(SecureFileId FileId, string Filename, string SourceDirectory, DateTimeOffset AddedOn, DateTimeOffset DeleteOn);
        private record ColumnDefinition(string Name, DbType DbType, Type Type, ColumnConstraint Constraint);
        private static class Columns
        {
            /// <summary>
            /// The file ID is the primary key, which is why a repeated ID cannot get a second row.
            /// </summary>
            internal static ColumnDefinition FileId = new(
                nameof(SecureFileRecord.FileId), DbType.Guid, typeof(Guid), ColumnConstraint.PrimaryKey);
            internal static ColumnDefinition Filename = new(
                nameof(SecureFileRecord.Filename), DbType.String, typeof(string), ColumnConstraint.NotNull);
            internal static ColumnDefinition SourceDirectory = new(
                nameof(SecureFileRecord.SourceDirectory), DbType.String, typeof(string), ColumnConstraint.NotNull);
            internal static ColumnDefinition AddedOn = new(
                nameof(SecureFileRecord.AddedOn), DbType.DateTimeOffset, typeof(DateTimeOffset), ColumnConstraint.NotNull);
            internal static ColumnDefinition DeleteOn = new(
                nameof(SecureFileRecord.DeleteOn), DbType.DateTimeOffset, typeof(DateTimeOffset), ColumnConstraint.NotNull);
        }
        /// <summary>
        /// Checks run in order: lower bound, upper bound, null path, existence, link; the first one
        /// to fail throws.
        /// </summary>
        private void EnsureValidRetentionAndPath(TimeSpan retention, string path)
        {
            if (retention < MinimumRetention)
            {
                throw new ArgumentOutOfRangeException(nameof(retention), $"Must be longer than {MinimumRetention.TotalSeconds} seconds.");
            }
            if (retention > MaximumRetention)
            {
                throw new ArgumentOutOfRangeException(nameof(retention), $"Must be shorter than {MaximumRetention.TotalDays} days.");
            }
            ArgumentNullException.ThrowIfNull(path);
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                throw new ArgumentException("File doesn't exist", nameof(path));
            }
            // Rejects a path whose own file entry is a link.
            if (fileInfo.LinkTarget is not null)
            {
                throw new ArgumentException("File path contains one or more links.", nameof(path));
            }
        }
        /// <summary>
        /// The array order matches GetSecureFileColumnInfos, with each value bound by its column's
        /// database type.
        /// </summary>
        private async Task<IDbDataParameter[]> CreateParametersAsync(SecureFileRecord record, CancellationToken ct)
        {
            var fileIdParameter = await _dataStorePlugin!.CreateParameterAsync(Columns.FileId.Name, record.FileId, Columns.FileId.DbType, ct);
            var filenameParameter = await _dataStorePlugin.CreateParameterAsync(Columns.Filename.Name, record.Filename, Columns.Filename.DbType, ct);
            var sourceDirectoryParameter = await _dataStorePlugin.CreateParameterAsync(Columns.SourceDirectory.Name, record.SourceDirectory, Columns.SourceDirectory.DbType, ct);
            var addedOnParameter = await _dataStorePlugin.CreateParameterAsync(Columns.AddedOn.Name, record.AddedOn, Columns.AddedOn.DbType, ct);
            var deleteOnParameter = await _dataStorePlugin.CreateParameterAsync(Columns.DeleteOn.Name, record.DeleteOn, Columns.DeleteOn.DbType, ct);
            return [fileIdParameter, filenameParameter, sourceDirectoryParameter, addedOnParameter, deleteOnParameter];
        }

        #region Table cleanup
        /// <summary>
        /// Runs one pass as soon as the plug-in starts, then one each hour; cancellation ends the
        /// loop through the exception thrown by the wait or the delay.
        /// </summary>
        private async Task PeriodicCleanupAsync()
        {
            var ct = _tokenSource.Token;
            await _notificationSupport.WaitForStartAsync(ct);
            while (!ct.IsCancellationRequested)
            {
                await DoCleanupAsync(ct);
                await Task.Delay(TimeSpan.FromHours(1), ct);
            }
        }
        /// <summary>
        /// Exceptions are logged at debug level and swallowed so a failed pass does not end the
        /// loop.
        /// </summary>
        private async Task DoCleanupAsync(CancellationToken ct)
        {
            try
            {
                _log.Trace(nameof(DoCleanupAsync));
                // This keeps two cleanup passes, or a pass and a store, from overlapping.
                using var _ = await _cleanupLock.DisposableWaitAsync(ct);
                // Read once; the steps below all work from this snapshot.
                var records = await ReadRecordsAsync(ct);
                await DeleteExpiredAsync(records, ct);
                // Expired records are still in the snapshot, so their paths stay tracked here;
                // their files were already removed by the step above.
                DeleteUntrackedItems(records, ct);
                DeleteExpiredClientFiles(ct);
            }
            catch (Exception e)
            {
                _log.Debug(e);
            }
        }
        /// <summary>
        /// Like GetRowCollectionAsync but with no filter, so every row, expired or not, becomes a
        /// record.
        /// </summary>
        private async Task<IEnumerable<SecureFileRecord>> ReadRecordsAsync(CancellationToken ct)
        {
            var data = await _dataStorePlugin!.ReadRecordByReferenceAsync(await GetSecureFilesDataTableAsync(ct), null, null, ct);
            if (data.Tables?.Count is not 1)
            {
                throw new DataStoreException("Error retrieving the Secure File Store table.");
            }
            var rows = data.Tables[0].Rows;
            var count = rows.Count;
            if (count is 0)
            {
                return [];
            }
            var records = new List<SecureFileRecord>(count);
            foreach (var row in rows.Cast<DataRow>())
            {
                records.Add(await CreateRecordAsync(row, ct));
            }
            return records;
        }

        private async Task DeleteExpiredAsync(IEnumerable<SecureFileRecord> records, CancellationToken ct)
        {
            // Only records past DeleteOn; a record is removed from both the table and the disk.
            foreach (var record in records.Where(record => IsExpired(record)))
            {
                try
                {
                    try
                    {
                        await DeleteAsync(record, ct);
                        _log.Trace($"Successfully deleted {record} from the Secure Store table.");
                    }
                    finally
                    {
                        // In a finally so the file is removed even when the row delete throws.
                        DeleteFilesystemItem(record);
                        _log.Trace($"Successfully deleted the file associated with {record} from the Secure Store file system area.");
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Error deleting the {record.FileId} file from the SecureStore").Debug(e, record.ToString());
                    // The first failure ends the whole step; remaining expired records wait for
                    // the next hourly pass.
                    return;
                }
            }
        }

        /// <summary>
        /// Walks every app folder under the client area; each file is handled on its own, so one
        /// failure does not stop the rest.
        /// </summary>
        private void DeleteExpiredClientFiles(CancellationToken ct)
        {
            foreach (var file in Directory.EnumerateFiles(KnownFolders.Clients, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // Both sides are local time. Worked example: a copy created 30 days ago is
                    // deleted, one created 29 days ago is kept.
                    if (File.GetCreationTime(file) + RetrievedFileMaxAge <= DateTime.Now)
                    {
                        File.Delete(file);
                        _log.Trace($"Successfully deleted the expired \"{file}\" file.");
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Deleting retrieved secured file.").Debug(e, file);
                }
            }
        }
        /// <summary>
        /// The first delete failure ends the step, leaving later untracked files for the next pass.
        /// </summary>
        private void DeleteUntrackedItems(IEnumerable<SecureFileRecord> records, CancellationToken ct)
        {
            foreach (var file in GetUntrackedFileItems(records))
            {
                if (DeleteFile(file) is Exception deleteException)
                {
                    _log.Error($"Untracked \"{file}\" file could not be deleted from the file system.").Debug(deleteException, records.ToString());
                    return;
                }
                _log.Trace($"Untracked \"{file}\" was successfully deleted.");
            }
        }
        /// <summary>
        /// The tracked paths are built the same way the store names files, so enumerated paths can
        /// be compared with them directly.
        /// </summary>
        private static IEnumerable<string> GetUntrackedFileItems(IEnumerable<SecureFileRecord> records)
        {
            var trackedPaths = records.Select(r => GetSecureStorePath(r.FileId));
            // Only files directly inside the store folder are checked; subfolders are not walked.
            return Directory.EnumerateFiles(KnownFolders.SecureStore, "*", SearchOption.TopDirectoryOnly)
                            .Where(path => IsSecureStoreItemUntracked(path, trackedPaths));
        }
        /// <summary>
        /// The comparison ignores case, so a stored file whose path differs from a tracked path
        /// only by letter case still counts as tracked.
        /// </summary>
        internal static bool IsSecureStoreItemUntracked(string path, IEnumerable<string> trackedPaths)
        {
            return trackedPaths.FirstOrDefault(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) == null;
        }
        #endregion
        #endregion
    }
}
