// Stand-in for the agent that loads the plug-ins: it holds them and gives the one of a type.
using Torritix.Client.Framework.Interfaces;

using System;
using System.Linq;

namespace Torritix.Client.Framework
{
    public class Agent : IAgent
    {
        private readonly object[] _plugins;

        public Agent(params object[] plugins) => _plugins = plugins;

        public object? GetPlugin(Type pluginType) => _plugins.FirstOrDefault(pluginType.IsInstanceOfType);
    }
}
