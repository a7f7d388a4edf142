// Stand-in for the agent SDK's client framework: only the members that the plug-in calls.
using System;

namespace Torritix.Client.Framework.Common
{
    public sealed class Disposable : IDisposable
    {
        private readonly Action _onDispose;

        public Disposable(Action onDispose) => _onDispose = onDispose;

        public void Dispose() => _onDispose();
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    public class DebugExProperty
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        object? GetPlugin(Type pluginType);
    }
}
