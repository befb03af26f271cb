// Stand-in for the maker's Torritix agent framework (Torritix.Client.Framework.*), the host that loads the plug-in:
// only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IFrameworkPlugin
    {
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs> InitializationStateNotification;
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }

    public enum PluginResolution
    {
        FindRunning,
        LoadAndStart
    }
}

namespace Torritix.Client.Framework.Common
{
    public sealed class AgentPluginInfo
    {
        public string PluginName { get; set; } = "";
        public string PluginGuid { get; set; } = "";
        public string PluginVersion { get; set; } = "";
        public string PluginDescription { get; set; } = "";
        public bool PluginEnabled { get; set; }
        public string PluginApiVersion { get; set; } = "";
    }

    public enum InitializationState
    {
        NotInitialized,
        Initialized
    }

    public sealed class InitializationStateEventArgs(InitializationState state) : EventArgs
    {
        public InitializationState State { get; } = state;
    }

    public sealed class InitializationNotificationSupport(object owner, IDtpLog log)
    {
        private volatile InitializationState _state;

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(_state);

        public void SignalInitialization()
        {
            _state = InitializationState.Initialized;
            log.Debug("Initialized");
            InitializationStateNotification?.Invoke(owner, new InitializationStateEventArgs(_state));
        }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    public sealed class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type type) { }
    }
}

namespace Torritix.Client.Framework.Agent
{
    public interface IAgent
    {
    }

    public interface IPluginManager
    {
        IEnumerable<IFrameworkPlugin> FindPluginsByType(Type type, PluginResolution resolution);
    }

    public interface IPluginManagerExposer
    {
        IPluginManager PluginManager { get; }
    }

    public static class AgentInstance
    {
        public static IAgent Current { get; set; } = null!;
    }

    // The agent's running plug-ins, and its on-demand ones that it starts when asked to load them
    public sealed class Agent : IAgent, IPluginManagerExposer, IPluginManager
    {
        private readonly List<IFrameworkPlugin> _running;
        private readonly List<IFrameworkPlugin> _onDemand;

        public Agent(IEnumerable<IFrameworkPlugin> running, IEnumerable<IFrameworkPlugin> onDemand)
        {
            _running = running.ToList();
            _onDemand = onDemand.ToList();
            AgentInstance.Current = this;
        }

        public IPluginManager PluginManager => this;

        public IEnumerable<IFrameworkPlugin> FindPluginsByType(Type type, PluginResolution resolution)
        {
            if (resolution != PluginResolution.LoadAndStart)
                return _running.Where(type.IsInstanceOfType).ToList();

            var started = _onDemand.Where(type.IsInstanceOfType).ToList();
            foreach (var plugin in started)
            {
                ((IAgentPlugin)plugin).OnStartPlugin();
                _onDemand.Remove(plugin);
                _running.Add(plugin);
            }

            return started;
        }
    }
}
