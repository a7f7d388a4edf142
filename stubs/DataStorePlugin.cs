// Stand-in for the agent's data store plugin: it keeps the tables in SQLite through
// Microsoft.Data.Sqlite, with every value stored as text.
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions.DataManager;

using Microsoft.Data.Sqlite;

using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.DataManager
{
    public class DataStorePlugin : IDataStorePlugin
    {
        private const string Name = "DataStorePlugin";
        private const string DateTimeFormat = "O";
        private readonly string _connectionString;
        private readonly string[] _schemaFiles;
        private readonly InitializationNotificationSupport _notificationSupport;

        public DataStorePlugin(string connectionString, params string[] schemaFiles)
        {
            _connectionString = connectionString;
            _schemaFiles = schemaFiles;
            _notificationSupport = new InitializationNotificationSupport(this, DtpLog.Create(Name), () => true);
            _notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification.SafeInvoke(s, e);
        }

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => _notificationSupport.GetCurrentInitializationStateAsync();

        public AgentPluginInfo GetAgentPluginInfo() => new() { PluginName = Name, PluginEnabled = true };

        public void OnStartPlugin()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            foreach (var schemaFile in _schemaFiles)
            {
                using var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(schemaFile);
                command.ExecuteNonQuery();
            }
            _notificationSupport.SignalInitialization();
        }

        public void OnStopPlugin()
        {
        }

        public async Task<RegisteredObject> CreateTableReferenceAsync(string name, VersionInfo version, ColumnInfo[] columns, CreationDisposition disposition, CancellationToken ct)
        {
            await using var connection = await OpenAsync(ct);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @name";
            command.Parameters.AddWithValue("@name", name);
            return (long)(await command.ExecuteScalarAsync(ct))! is 1
                ? new RegisteredObject(name)
                : throw new DataStoreException($"The {name} table does not exist.");
        }

        public Task<IDbDataParameter> CreateParameterAsync(string name, object value, DbType dbType, CancellationToken ct) =>
            Task.FromResult<IDbDataParameter>(new SqliteParameter(name, value is DateTimeOffset dateTime
                ? dateTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture)
                : value.ToString()));

        public Task<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken ct) =>
            Task.FromResult(DateTimeOffset.ParseExact(value, DateTimeFormat, CultureInfo.InvariantCulture));

        public async Task<int> CreateRecordByReferenceAsync(RegisteredObject table, IDbDataParameter[] parameters, CancellationToken ct)
        {
            await using var connection = await OpenAsync(ct);
            using var command = connection.CreateCommand();
            command.CommandText = $"INSERT INTO \"{table.Name}\" ({string.Join(", ", parameters.Select(p => $"\"{p.ParameterName}\""))}) " +
                $"VALUES ({string.Join(", ", parameters.Select(p => $"@{p.ParameterName}"))})";
            command.Parameters.AddRange(parameters);
            return await command.ExecuteNonQueryAsync(ct);
        }

        public async Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject table, (IDbDataParameter parameter, string op)[]? where, object? options, CancellationToken ct)
        {
            await using var connection = await OpenAsync(ct);
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{table.Name}\"{AddWhere(command, where ?? [])}";
            await using var reader = await command.ExecuteReaderAsync(ct);
            var data = new DataSet();
            data.Load(reader, LoadOption.OverwriteChanges, table.Name);
            return data;
        }

        public async Task<int> DeleteRecordByReferenceAsync(RegisteredObject table, IDbDataParameter parameter, string op, object? reserved1, object? reserved2, object? reserved3, CancellationToken ct)
        {
            await using var connection = await OpenAsync(ct);
            using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM \"{table.Name}\"{AddWhere(command, [(parameter, op)])}";
            return await command.ExecuteNonQueryAsync(ct);
        }

        private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
        {
            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(ct);
            return connection;
        }

        private static string AddWhere(SqliteCommand command, (IDbDataParameter parameter, string op)[] where)
        {
            if (where.Length is 0)
            {
                return string.Empty;
            }
            command.Parameters.AddRange(where.Select(w => w.parameter).ToArray());
            return " WHERE " + string.Join(" AND ", where.Select(w => $"\"{w.parameter.ParameterName}\" {w.op} @{w.parameter.ParameterName}"));
        }
    }
}
