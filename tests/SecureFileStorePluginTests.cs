/*
 * Checks the secure file store plug-in end to end against the SQLite data store. Each test runs in
 * a new temporary root that TECHHUB_DATA points to, so every KnownFolders path resolves inside
 * that root. The constructor wires the data store and the plug-in as the example host does but
 * starts neither. Tests call Start, and some first write rows or files to see what the plug-in
 * does with state left by an earlier run. Dispose stops what still runs, clears the SQLite pools
 * so no pooled connection holds the database file, and deletes the root.
 */
using Torritix.Client.Framework;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions.DataManager;

using Microsoft.Data.Sqlite;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace Torritix.TechHub.DataManager.Tests
{
    /// <summary>
    /// Each test joins the plug-in as the example host does, under a root folder of its own. The
    /// root is set through the process environment, so the tests stay in one class and run one
    /// at a time.
    /// </summary>
    public sealed class SecureFileStorePluginTests : IDisposable
    {
        /// <summary>
        /// This is the upper limit for waits on work the plug-in finishes in the background, so a
        /// hang fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(5);
        /// <summary>
        /// This is the same schema script that the example host loads, read from the test binary's
        /// folder.
        /// </summary>
        private static readonly string SchemaFile = Path.Combine(AppContext.BaseDirectory, "SecureFiles.sql");
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("SecureFileStoreTests").FullName;
        private readonly string _connectionString;
        private readonly DataStorePlugin _dataStore;
        private readonly SecureFileStorePlugin _plugin;
        private bool _stopped;

        public SecureFileStorePluginTests()
        {
            // KnownFolders.Root reads the variable on every access, so it must be set before any
            // folder is used.
            Environment.SetEnvironmentVariable("TECHHUB_DATA", _root);
            _connectionString = $"Data Source={Path.Combine(_root, "DataStore.db")}";
            _dataStore = new DataStorePlugin(_connectionString, SchemaFile);
            _plugin = new SecureFileStorePlugin(new Agent(_dataStore));
        }

        public void Dispose()
        {
            // This flag is set by the test that stops the plug-in itself, so Dispose does not stop
            // it twice.
            if (!_stopped)
            {
                _plugin.OnStopPlugin();
            }
            _dataStore.OnStopPlugin();
            // Without this, a pooled connection could keep DataStore.db open and make the
            // recursive delete fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }

        [Fact]
        public async Task Start_ReportsInitializedOnceTheDataStoreStarts()
        {
            // The value is nullable, so that "no notification" can be told apart from a
            // NotInitialized notification.
            InitializationState? notified = null;
            _plugin.InitializationStateNotification += (s, e) => notified = e.CurrentState;
            Assert.Equal(InitializationState.NotInitialized, await _plugin.GetCurrentInitializationStateAsync());

            Start();

            Assert.Equal(InitializationState.Initialized, await _plugin.GetCurrentInitializationStateAsync());
            Assert.Equal(InitializationState.Initialized, notified);
            Assert.True(Directory.Exists(KnownFolders.SecureStore));
            Assert.True(Directory.Exists(KnownFolders.Clients));
        }

        [Fact]
        public async Task Start_WaitsUntilBothFoldersExist()
        {
            // A plain file named Clients blocks the Clients folder. Start must return without
            // throwing, and the state must stay NotInitialized.
            File.WriteAllText(Path.Combine(_root, "Clients"), "not a folder");

            Start();

            Assert.Equal(InitializationState.NotInitialized, await _plugin.GetCurrentInitializationStateAsync());
        }

        [Fact]
        public async Task Store_MovesTheFileIntoTheStore()
        {
            Start();
            var source = NewFile("report.txt");

            // The StoreAsync helper stores with a one-hour retention and a new random id.
            var fileId = await StoreAsync(source);

            // The store counts as a move: the source is gone and its content is now at
            // SecureStore/<id>.
            Assert.False(File.Exists(source));
            Assert.Equal("content of report.txt", File.ReadAllText(StorePath(fileId)));
            Assert.True(await _plugin.FileExistsAsync(fileId, default));
        }

        [Fact]
        public async Task Store_RejectsARetentionOutOfBoundsAMissingFileAndALink()
        {
            Start();
            var source = NewFile("report.txt");
            var link = Path.Combine(_root, "link.txt");
            File.CreateSymbolicLink(link, source);

            // A retention of 9.9 seconds must be rejected as too short, and 61.01 days as too
            // long.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => StoreAsync(source, TimeSpan.FromSeconds(9.9)));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => StoreAsync(source, TimeSpan.FromDays(61.01)));
            await Assert.ThrowsAsync<ArgumentException>(() => StoreAsync(Path.Combine(_root, "missing.txt")));
            // A symbolic link is rejected even though its target exists.
            await Assert.ThrowsAsync<ArgumentException>(() => StoreAsync(link));
            // None of the four rejected calls may touch the real source file.
            Assert.True(File.Exists(source));
        }

        [Fact]
        public async Task Store_WithAnIdInUseThrowsAndKeepsTheSource()
        {
            Start();
            var fileId = await StoreAsync(NewFile("first.txt"));
            var source = NewFile("second.txt");

            // Reusing an id that is already stored must fail. The new source must stay in place
            // and the stored file must keep its first content.
            await Assert.ThrowsAsync<DataStoreException>(() => _plugin.StoreFileAsync(fileId, source, TimeSpan.FromHours(1), default));

            Assert.True(File.Exists(source));
            Assert.Equal("content of first.txt", File.ReadAllText(StorePath(fileId)));
        }

        [Fact]
        public async Task Retrieve_CopiesTheFileForTheAppAgainAndAgain()
        {
            Start();
            var fileId = await StoreAsync(NewFile("report.txt"));
            var appId = new ClientAppId("app");

            // The first copy is made here, so the second call checks that retrieving works again
            // when the target already exists.
            await _plugin.RetrieveFileAsync(fileId, appId, default);
            var (targetPath, filename) = await _plugin.RetrieveFileAsync(fileId, appId, default);

            Assert.Equal(Path.Combine(KnownFolders.Clients, "app", $"{fileId}_report.txt"), targetPath);
            Assert.Equal("report.txt", filename);
            Assert.Equal("content of report.txt", File.ReadAllText(targetPath));
            // Retrieval copies the file, so the stored file stays.
            Assert.True(File.Exists(StorePath(fileId)));
            await Assert.ThrowsAsync<DataStoreException>(() => _plugin.RetrieveFileAsync(new SecureFileId("unknown"), appId, default));
        }

        [Fact]
        public async Task Remove_DeletesTheRowAndTheFileOnce()
        {
            Start();
            var fileId = await StoreAsync(NewFile("report.txt"));

            await _plugin.RemoveFileAsync(fileId, default);

            Assert.False(File.Exists(StorePath(fileId)));
            // Both the row and the stored file must be gone, and a second remove of the same id
            // must throw.
            Assert.Equal(0L, Execute("SELECT count(*) FROM SecureFiles"));
            Assert.False(await _plugin.FileExistsAsync(fileId, default));
            await Assert.ThrowsAsync<DataStoreException>(() => _plugin.RemoveFileAsync(fileId, default));
        }

        [Fact]
        public async Task Exists_WaitsForStartAndIsFalseForAnUnknownIdAnExpiredRowAndAMissingFile()
        {
            // A row and its file are written before the start, with a DeleteOn one hour ahead.
            AddStoredFile("stored", DateTimeOffset.UtcNow.AddHours(1).ToString("O"));
            // This call is made before Start. It must wait for the start and then report true
            // within Bound, or WaitAsync throws TimeoutException.
            var existsBeforeStart = _plugin.FileExistsAsync(new SecureFileId("stored"), default);
            Start();
            Assert.True(await existsBeforeStart.WaitAsync(Bound));
            var expired = await StoreAsync(NewFile("expired.txt"));
            var missing = await StoreAsync(NewFile("missing.txt"));
            // The row is expired directly in the database, so there is no wait for a real
            // retention. SecureFileId.ToString gives the bare id text.
            Execute("UPDATE SecureFiles SET DeleteOn = @p0 WHERE FileId = @p1", Past(), expired.ToString());
            // This leaves a row whose file is gone.
            File.Delete(StorePath(missing));

            Assert.False(await _plugin.FileExistsAsync(new SecureFileId("unknown"), default));
            Assert.False(await _plugin.FileExistsAsync(expired, default));
            Assert.False(await _plugin.FileExistsAsync(missing, default));
        }

        [Fact]
        public async Task Cleanup_AtStartRemovesExpiredUntrackedAndOldCopiesOnly()
        {
            // The folders and rows are set up before the start, so the cleanup that runs on start
            // finds them.
            var clients = Directory.CreateDirectory(Path.Combine(KnownFolders.Clients, "app")).FullName;
            foreach (var (id, deleteOn) in new[] { ("expired1", Past()), ("expired2", Past()), ("valid", DateTimeOffset.UtcNow.AddHours(1).ToString("O")) })
            {
                AddStoredFile(id, deleteOn);
            }
            // This file has no row in SecureFiles, so the cleanup treats it as untracked.
            File.WriteAllText(Path.Combine(KnownFolders.SecureStore, "untracked"), "untracked");
            var oldCopy = Path.Combine(clients, "old.txt");
            var newCopy = Path.Combine(clients, "new.txt");
            File.WriteAllText(oldCopy, "old");
            File.WriteAllText(newCopy, "new");
            // Only the old copy is dated back, by 31 days. The new copy keeps its current creation
            // time and must survive.
            File.SetCreationTime(oldCopy, DateTime.Now.AddDays(-31));

            Start();

            // The cleanup runs in the background after Start, so the test checks every 50 ms until
            // the old copy is gone or Bound has passed. The asserts below then run either way.
            for (var waited = TimeSpan.Zero; File.Exists(oldCopy) && waited < Bound; waited += TimeSpan.FromMilliseconds(50))
            {
                await Task.Delay(50);
            }
            Assert.Equal(["valid"], Directory.GetFiles(KnownFolders.SecureStore, "*").Select(Path.GetFileName));
            // group_concat joins the remaining ids with commas, so exactly one remaining row gives
            // "valid".
            Assert.Equal("valid", Execute("SELECT group_concat(FileId) FROM SecureFiles"));
            Assert.False(File.Exists(oldCopy));
            Assert.True(File.Exists(newCopy));
        }

        [Fact]
        public async Task Stop_EndsAStoreThatWaitsForStart()
        {
            // This store starts before Start and has to wait for the start.
            var store = StoreAsync(NewFile("report.txt"));

            // Stopping without ever starting must end the waiting store with a DataStoreException
            // within Bound.
            _plugin.OnStopPlugin();
            _stopped = true;

            await Assert.ThrowsAsync<DataStoreException>(() => store.WaitAsync(Bound));
        }

        private void Start()
        {
            // The data store starts first, as in the example host.
            _dataStore.OnStartPlugin();
            _plugin.OnStartPlugin();
        }

        private string NewFile(string name)
        {
            var path = Path.Combine(_root, name);
            // The content names the file, so later asserts can tell which file ended up where.
            File.WriteAllText(path, $"content of {name}");
            return path;
        }

        private async Task<SecureFileId> StoreAsync(string path, TimeSpan? retention = null)
        {
            var fileId = new SecureFileId(Guid.NewGuid().ToString());
            await _plugin.StoreFileAsync(fileId, path, retention ?? TimeSpan.FromHours(1), default);
            return fileId;
        }

        // Writes a row and its file as an earlier run of the plug-in left them.
        private void AddStoredFile(string id, string deleteOn)
        {
            // The data store has not started yet, so the schema script is run here. It also runs
            // again on start, and up to three times in one test, so it must succeed when the table
            // already exists.
            Execute(File.ReadAllText(SchemaFile));
            Directory.CreateDirectory(KnownFolders.SecureStore);
            // The columns are filled by position: the id, the text a.txt, the root folder, and
            // deleteOn twice.
            Execute("INSERT INTO SecureFiles VALUES (@p0, 'a.txt', @p1, @p2, @p2)", id, _root, deleteOn);
            File.WriteAllText(Path.Combine(KnownFolders.SecureStore, id), id);
        }

        private static string StorePath(SecureFileId fileId) => Path.Combine(KnownFolders.SecureStore, fileId.ToString());

        /// <summary>
        /// This is one minute ago, in the round-trip "O" format that the data store also uses for
        /// dates.
        /// </summary>
        private static string Past() => DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");

        private object? Execute(string sql, params object[] values)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue($"@p{i}", values[i]);
            }
            return command.ExecuteScalar();
        }
    }
}
