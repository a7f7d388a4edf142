// Stand-in for the agent SDK: the plug-in interfaces and the types that they pass, with only the
// members that the plug-in calls.
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Sdk.Common
{
    public class AgentPluginInfo
    {
        public string? PluginName { get; init; }
        public string? PluginGuid { get; init; }
        public string? PluginVersion { get; init; }
        public string? PluginDescription { get; init; }
        public bool PluginEnabled { get; init; }
        public string? PluginApiVersion { get; init; }
    }

    public enum InitializationState
    {
        NotInitialized,
        Initialized
    }

    public class InitializationStateEventArgs : EventArgs
    {
        public InitializationStateEventArgs(InitializationState currentState) => CurrentState = currentState;

        public InitializationState CurrentState { get; }
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public sealed record SecureFileId(string Value)
    {
        public override string ToString() => Value;
    }

    public sealed record ClientAppId(string Value)
    {
        public override string ToString() => Value;
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
        event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    public interface ISecureFileStorePlugin : IAgentPlugin
    {
        Task StoreFileAsync(SecureFileId fileId, string path, TimeSpan retention, CancellationToken ct);
        Task<(string targetPath, string filename)> RetrieveFileAsync(SecureFileId fileId, ClientAppId appId, CancellationToken ct);
        Task RemoveFileAsync(SecureFileId fileId, CancellationToken ct);
        Task<bool> FileExistsAsync(SecureFileId fileId, CancellationToken ct);
    }

    public interface IDataStorePlugin : IAgentPlugin
    {
        Task<RegisteredObject> CreateTableReferenceAsync(string name, VersionInfo version, ColumnInfo[] columns, CreationDisposition disposition, CancellationToken ct);
        Task<IDbDataParameter> CreateParameterAsync(string name, object value, DbType dbType, CancellationToken ct);
        Task<int> CreateRecordByReferenceAsync(RegisteredObject table, IDbDataParameter[] parameters, CancellationToken ct);
        Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject table, (IDbDataParameter parameter, string op)[]? where, object? options, CancellationToken ct);
        Task<int> DeleteRecordByReferenceAsync(RegisteredObject table, IDbDataParameter parameter, string op, object? reserved1, object? reserved2, object? reserved3, CancellationToken ct);
        Task<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken ct);
    }

    public sealed record RegisteredObject(string Name);

    public sealed record VersionInfo(int Major, int Minor, int Build, int Revision);

    public sealed record ColumnInfo(string Name, Type Type, ColumnConstraint Constraint);

    public enum ColumnConstraint
    {
        PrimaryKey,
        NotNull
    }

    public enum CreationDisposition
    {
        OpenExisting
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class UtilityExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T e) => handler?.Invoke(sender, e);

        public static async Task<IDisposable> DisposableWaitAsync(this SemaphoreSlim semaphore, CancellationToken ct)
        {
            await semaphore.WaitAsync(ct);
            return new Disposable(() => semaphore.Release());
        }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }

        public DtpException(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions.DataManager
{
    public class DataStoreException : DtpException
    {
        public DataStoreException(string message) : base(message)
        {
        }

        public DataStoreException(Exception innerException) : base(innerException)
        {
        }
    }
}
