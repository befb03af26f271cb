/*
 * Gathers the commodity plugins from the current agent. It asks the agent's plugin manager to load
 * and start every on-demand ICommoditySupport plugin and logs those. It then passes them to
 * LoadCommodityPlugins, logs that result and hands it back typed as ICommoditySupport.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Commodity
{
    public sealed partial class CommodityManager
    {
        /// <summary>
        ///     Starts the on-demand commodity plugins, adds the running ones and returns each of them once
        /// </summary>
        private IEnumerable<ICommoditySupport> LoadAndStartCommodityPlugins(CancellationToken ct)
        {
            // AgentInstance.Current must already be set to an agent that implements
            // IPluginManagerExposer, or this cast throws.
            var newlyStarted = ((IPluginManagerExposer)AgentInstance.Current).PluginManager
                .FindPluginsByType(typeof(ICommoditySupport), PluginResolution.LoadAndStart);
            LogLoadedPlugins("Started commodity plugin", newlyStarted);

            var plugins = LoadCommodityPlugins(newlyStarted);
            LogLoadedPlugins("Loaded commodity plugin", plugins);

            // Cast is deferred, so a plugin that is not an ICommoditySupport throws only when the
            // caller enumerates the result.
            return plugins.Cast<ICommoditySupport>();
        }
    }
}
