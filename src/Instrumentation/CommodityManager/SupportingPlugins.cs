using System.Collections.Generic;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Commodity
{
    /// <summary>
    ///     The plugins that support a Commodity Interface: the basic plugin and the extension plugins
    /// </summary>
    internal sealed record SupportingPlugins(ICommoditySupport BasicPlugin, List<ICommoditySupport> ExtensionPlugins);
}
