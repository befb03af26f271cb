/*
 * Treats two agent plugins as equal when their GUID strings match ordinally, ignoring case.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.TechHub.Commodity
{
    /// <summary>
    ///     Compares Agent Plugins by their plugin GUID
    /// </summary>
    internal sealed class PluginIdComparer : IEqualityComparer<IAgentPlugin>
    {
        public bool Equals(IAgentPlugin? x, IAgentPlugin? y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x?.GetAgentPluginInfo().PluginGuid, y?.GetAgentPluginInfo().PluginGuid);

        /// <summary>
        /// A null GUID makes this throw ArgumentNullException, as StringComparer does for a null
        /// string.
        /// </summary>
        public int GetHashCode(IAgentPlugin obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.GetAgentPluginInfo().PluginGuid);
    }
}
