// Stand-in for the agent SDK's helpers and logging: only the members that the plug-in calls.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public class PluginDependencyHelper
    {
        private readonly IAgentPlugin _plugin;

        public PluginDependencyHelper(IAgent agent, IDtpLog log, Type pluginType, Action<InitializationStateEventArgs> onStateChanged)
        {
            _plugin = agent.GetPlugin(pluginType) as IAgentPlugin
                ?? throw new InvalidOperationException($"The agent has no {pluginType.Name} plug-in.");
            _plugin.InitializationStateNotification += (s, e) => onStateChanged(e);
            var state = _plugin.GetCurrentInitializationStateAsync();
            // The caller is still in its constructor, so a dependency that is already initialized
            // is handed on from the thread pool.
            _ = Task.Run(async () =>
            {
                if (await state == InitializationState.Initialized)
                {
                    log.Trace($"{pluginType.Name} is already initialized.");
                    onStateChanged(new InitializationStateEventArgs(InitializationState.Initialized));
                }
            });
        }

        public T GetPlugin<T>() => (T)_plugin;
    }

    public class InitializationNotificationSupport
    {
        private readonly object _sender;
        private readonly IDtpLog _log;
        private readonly Func<bool> _isReady;
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public InitializationNotificationSupport(object sender, IDtpLog log, Func<bool> isReady)
        {
            _sender = sender;
            _log = log;
            _isReady = isReady;
        }

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() =>
            ValueTask.FromResult(_started.Task.IsCompleted ? InitializationState.Initialized : InitializationState.NotInitialized);

        public void SignalInitialization()
        {
            if (!_isReady())
            {
                _log.Error("Initialization was signalled before the plug-in was ready.");
                return;
            }
            if (_started.TrySetResult())
            {
                _log.Trace("Initialized.");
                InitializationStateNotification.SafeInvoke(_sender, new InitializationStateEventArgs(InitializationState.Initialized));
            }
        }

        public Task WaitForStartAsync(CancellationToken ct) => _started.Task.WaitAsync(ct);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Trace(string message);
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception, string message);
        void Debug(Exception exception);
        void Debug(Exception exception, string? detail);
    }

    public sealed class DtpLog : IDtpLog
    {
        private readonly string _id;

        private DtpLog(string id) => _id = id;

        public static IDtpLog Create(string id) => new DtpLog(id);

        public void Trace(string message) => Write("Trace", message);

        public IDtpLog Error(string message)
        {
            Write("Error", message);
            return this;
        }

        public IDtpLog Error(Exception exception, string message) => Error($"{message}: {exception.Message}");

        public void Debug(Exception exception) => Write("Debug", exception.Message);

        public void Debug(Exception exception, string? detail) => Write("Debug", $"{exception.Message} ({detail})");

        private void Write(string level, string message) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{_id}] {level}: {message}");
    }
}
