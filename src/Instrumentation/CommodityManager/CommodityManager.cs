/*
 * Routes commodity requests from client apps to the commodity plugins that handle them, acting as
 * the agent's commodity plugin manager. The constructor starts background initialization: it loads
 * and starts the commodity plugins, asks each which commodity interfaces it serves, and records
 * them in _commodities before signalling that initialization is done. Property, subscribe and
 * support queries pick one plugin per interface, item, member and operation through
 * GetCommoditySupportAsync. Item queries merge the results of all registered plugins. Each
 * subscription id is remembered with the plugin that issued it, so unsubscribing goes back to the
 * same plugin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Commodity
{
    /// <summary>
    ///     Implements Agent Plugin interface and ICommodityManager interface
    /// </summary>
    [DtpPlugin("{f76b9737-7e3a-482d-9b95-4c6d517bb8b7}", Name, Description)]
    [DtpPublisher]
    [PublishedInterface(typeof (ICommodityManager))]
    [SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "Plug-ins may be highly coupled")]
    public sealed partial class CommodityManager : IAgentPlugin, IFrameworkPlugin, ICommodityManager,
        IInitializationNotificationSupport
    {
        private const string Name = "Commodity Manager Plugin";
        private const string LogId = "CommodityManager";
        private const string Description = "Manages Commodities";
        /// <summary>
        /// Traces method entry and exit through _log; it is built in the constructor because it
        /// needs that logger.
        /// </summary>
        private readonly DebugEx DebugEx;

        private readonly IDtpLog _log = DtpLog.Create(LogId);
        private readonly InitializationNotificationSupport _notificationSupport;
        /// <summary>
        /// Shared cancellation source. It is linked into every call, so stopping the plugin cancels
        /// background initialization and any calls still running.
        /// </summary>
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Maps each commodity interface to its plugins. Only RegisterCommodityPluginsAsync writes
        /// it, during background initialization, so queries made before then find no interfaces.
        /// </summary>
        private readonly Dictionary<CommodityInterfaceId, SupportingPlugins> _commodities = new();

        /// <summary>
        /// Placeholder basic plugin for every registered interface. IsOperationSupportedAsync
        /// compares against this exact instance to tell "no real plugin" apart from a real one.
        /// </summary>
        private readonly EmptyCommoditySupport _emptyCommoditySupport = new();

        /// <summary>
        /// Remembers which plugin issued each subscription id, so UnsubscribeAsync can route the
        /// call without resolving the plugin again.
        /// </summary>
        private readonly ConcurrentDictionary<CommodityEventSubscriptionId, ICommoditySupport>
            _subscriptionToPlugin = new();

        public CommodityManager(IAgent agent)
        {
            DebugEx = new DebugEx(_log);

            // create our _notificationSupport object, forwarding our InitializationStateNotification events to 
            // handlers registered with Agent Plugin
            _notificationSupport = new InitializationNotificationSupport(this, _log);
            // Re-raises the helper's state changes as this plugin's own event; SafeInvoke handles
            // the case where no handler is attached.
            _notificationSupport.InitializationStateNotification += (s, e) =>
                InitializationStateNotification.SafeInvoke(s, e);

            // Initialization runs in the background so the constructor returns at once. Callers
            // learn it has finished through the initialization state, not through this
            // constructor.
            Task.Run(async () => {await InitializeCommodityPluginsAsync(_tokenSource.Token);}, _tokenSource.Token);
        }

        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = Name,
                PluginGuid = global::Torritix.TechHub.Common.PluginInformation.Commodity.CommodityManager.Guid,
                PluginVersion = "2.2.2.7456",
                PluginDescription = Description,
                PluginEnabled = true,
                PluginApiVersion = "2.2.2.7456"
            };
        }

        public void OnStartPlugin()
        {
            // Does no start-up work; all loading happens in the task started by the constructor.
            using (DebugEx.TraceEntryAndExit())
            {
            }
        }

        public void OnStopPlugin()
        {
            using (DebugEx.TraceEntryAndExit())
            {
                // Cancels before disposing so that linked work sees the cancellation.
                _tokenSource.Cancel();
                _tokenSource.Dispose();
            }
        }

        #region IInitializationNotificationSupport ---------------------------------------------------------------

        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
        {
            return await _notificationSupport.GetCurrentInitializationStateAsync();
        }

        #endregion

        private void Log(Performance p, string timedData)
        {
            // The time format gives, for example, 1.5 seconds as "00:00:01.500".
            _log.Trace($"{timedData} took : {p.ExecutionTimeSpan:hh\\:mm\\:ss\\.fff}");
        }

        private async Task InitializeCommodityPluginsAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Links the token passed in with the shared source, so either one can stop loading
                // and registration.
                using var cts = _tokenSource.LinkToken(cancellationToken);
                var ct = cts.Token;
                var all = LoadAndStartCommodityPlugins(ct);
                await RegisterCommodityPluginsAsync(all, ct);
            }
            catch (Exception e)
            {
                _log.Error($"Error when initializing the commodity plugins: {e}");
            }
            // Runs after both success and a caught failure, so anyone waiting on initialization is
            // never left waiting; after a failure, _commodities may be partly filled or empty.
            _notificationSupport.SignalInitialization();
        }
        
        #region ICommodityManager

        async ValueTask<IEnumerable<CommodityInterfaceId>> ICommodityManager.GetCommodityInterfacesAsync(ClientAppId clientApp, CancellationToken cancellationToken)
        {
            // Returns the live key collection of _commodities, not a snapshot; the clientApp and
            // token arguments are not used.
            return await ValueTask.FromResult(_commodities.Keys);
        }

        private async Task<ICommoditySupport?> GetCommoditySupportAsync(CommodityInterfaceId interfaceId, ItemId item, string member,
            CommodityOperation operation, CancellationToken cancellationToken)
        {
            // An interface that no plugin registered is an error, not an unsupported operation, so
            // IsOperationSupportedAsync throws for it too.
            if (!_commodities.TryGetValue(interfaceId, out var plugins))
            {
                throw new DtpException($"No support for the Commodity Interface identified by {interfaceId}");
            }

            var (basicPlugin, extensionPlugins) = plugins;

            // A null or empty extension list falls straight back to the basic plugin without
            // querying anything.
            if ((extensionPlugins?.Count ?? 0) <= 0) 
                return basicPlugin;

            var performance = new Performance();
            using var _ = new Disposable(() => Log(performance, "Commodity Support"));

            using var cts = _tokenSource.LinkToken(cancellationToken);
            var ct = cts.Token;

            ICommoditySupport? extensionPlugin = null;
            // Extension plugins are asked in registration order. The first one that claims support
            // wins, and the search stops as soon as a second one claims it. For example, if A and
            // C claim support and B does not, A is returned after C answers, with a warning, and
            // any plugins after C are not asked.
            foreach (var plugin in extensionPlugins!)
            {
                var isSupported = await performance.MeasureExecutionAsync(async () =>
                    await plugin.IsOperationSupportedAsync(interfaceId, item, member, operation, ct));

                if (!isSupported) continue;
                if (extensionPlugin != null)
                {
                    var msg = $"Both the \"{GetPluginName(extensionPlugin)}\" and \"{GetPluginName(plugin)}\"" +
                              $" plugins claim to support the {operation} operation on the {member} member of the {interfaceId} interface for the item {item}." +
                              " The former will be selected.";

                    _log.Warning(msg);

                    return extensionPlugin;
                }

                extensionPlugin = plugin;
            }

            // When no extension plugin claims support, the basic plugin is returned, which after
            // registration is _emptyCommoditySupport.
            return extensionPlugin ?? basicPlugin;
        }

        async Task<IEnumerable<ItemId>> ICommodityManager.GetItemsAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId,
            CancellationToken cancellationToken)
        {
            if (!_commodities.TryGetValue(interfaceId, out var plugins))
            {
                throw new DtpException($"No support for the Commodity Interface identified by {interfaceId}");
            }

            var performance = new Performance();
            var basicPlugin = plugins.BasicPlugin;
            using var _ = new Disposable(() =>
                Log(performance, $"{GetPluginName(basicPlugin)}'s {nameof(ICommodityManager.GetItemsAsync)} on {interfaceId}"));

            using var cts = _tokenSource.LinkToken(cancellationToken);
            var ct = cts.Token;

            // Items from the basic plugin are fetched first; the HashSet removes duplicates across
            // all plugins.
            var items = new HashSet<ItemId>(await performance.MeasureExecutionAsync(async () => await basicPlugin.GetItemsAsync(interfaceId, ct)));

            // All extension plugins are queried at the same time. If any of them throws,
            // Task.WhenAll rethrows and no items are returned; each plugin's timing is still
            // logged through the finally block.
            var moreItems = await Task.WhenAll(
                plugins.ExtensionPlugins.Select(async p =>
                {
                    var extensionPluginPerformance = new Performance();
                    try
                    {
                        return await extensionPluginPerformance.MeasureExecutionAsync(async () => await p.GetItemsAsync(interfaceId, ct));

                    }
                    finally
                    {
                        Log(extensionPluginPerformance, $"Retrieving items identifiers from extension plugin {GetPluginName(p)}");
                    }
                }));

            // Flattens the per-plugin arrays into the set, so an item reported by several plugins
            // appears once.
            items.UnionWith(moreItems.SelectMany(i => i));
            return items;
        }

        async ValueTask<bool> ICommodityManager.IsOperationSupportedAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string member,
            CommodityOperation operation, CancellationToken cancellationToken)
        {
            using var cts = _tokenSource.LinkToken(cancellationToken);
            var ct = cts.Token;

            var support = await GetCommoditySupportAsync(interfaceId, item, member, operation, ct);

            // Reports true only when a real plugin was chosen. Resolving to the placeholder means
            // no plugin claimed the operation.
            return support != null && support != _emptyCommoditySupport;
        }

        async Task<object?> ICommodityManager.GetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string property,
            CancellationToken cancellationToken)
        {
            using var cts = _tokenSource.LinkToken(cancellationToken);
            var ct = cts.Token;


            // Declared before the Disposable so the logging lambda captures the variable and logs
            // the plugin name resolved below when it is disposed.
            ICommoditySupport? plugin = null;
            var performance = new Performance();
            using var _ = new Disposable(() => Log(performance, $"{GetPluginName(plugin)}.{nameof(ICommodityManager.GetPropertyAsync)} on {interfaceId}"));

            plugin = await GetCommoditySupportAsync(interfaceId, item, property, CommodityOperation.GetProperty, ct);
            // The plugin is non-null here because GetCommoditySupportAsync either throws or
            // returns a plugin: an extension, or the basic one.
            return await performance.MeasureExecutionAsync(async () => await plugin!.GetPropertyAsync(interfaceId, item, property, ct));
        }

        async Task ICommodityManager.SetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string property, object? value,
            CancellationToken cancellationToken)
        {
            using var cts = _tokenSource.LinkToken(cancellationToken);
            var ct = cts.Token;

            var plugin = await GetCommoditySupportAsync(interfaceId, item, property, CommodityOperation.SetProperty, ct);
            var performance = new Performance();
            using var _ = new Disposable(() =>
                Log(performance, $"{GetPluginName(plugin)}'s {nameof(ICommodityManager.SetPropertyAsync)} on {interfaceId}"));

            // Resolution uses CommodityOperation.SetProperty, so a plugin that supports only
            // reading the property is not chosen.
            await performance.MeasureExecutionAsync(async () => await plugin!.SetPropertyAsync(interfaceId, item, property, value, ct));
        }

        async Task<CommodityEventSubscriptionId> ICommodityManager.SubscribeAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string @event,
            IObserver<EventArgs> observer, CancellationToken cancellationToken)
        {
            using var cts = _tokenSource.LinkToken(cancellationToken);
            var ct = cts.Token;

            var plugin = await GetCommoditySupportAsync(interfaceId, item, @event, CommodityOperation.Subscribe, ct);
            var performance = new Performance();
            using var _ = new Disposable(() => Log(performance, $"{GetPluginName(plugin)}'s {nameof(ICommodityManager.SubscribeAsync)} on {interfaceId}"));

            var id = await performance.MeasureExecutionAsync(async () => await plugin!.SubscribeAsync(interfaceId, item, @event, observer, ct));
            // Maps the id to the plugin that issued it. A duplicate id from any plugin makes
            // TryAdd fail and this method throw, even though the plugin has already made the
            // subscription.
            if (_subscriptionToPlugin.TryAdd(id, plugin!))
            {
                return id;
            }

            throw new DtpException($"Subscription Identifier {id} is already being used by another basicPlugin!");
        }

        async Task ICommodityManager.UnsubscribeAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item,
            CommodityEventSubscriptionId subscription, CancellationToken cancellationToken)
        {
            // The mapping is removed before the plugin is called, so a second unsubscribe with the
            // same id throws even if the plugin call below fails.
            if (!_subscriptionToPlugin.TryRemove(subscription, out var plugin))
            {
                throw new DtpException($"Invalid Commodity Even subscription {subscription}.");
            }

            var performance = new Performance();
            using var _ = new Disposable(() =>
                Log(performance, $"{GetPluginName(plugin)}'s {nameof(ICommodityManager.UnsubscribeAsync)} on {interfaceId}"));

            using var cts = _tokenSource.LinkToken(cancellationToken);

            await performance.MeasureExecutionAsync(async () => await plugin!.UnsubscribeAsync(interfaceId, item, subscription, cts.Token));
        }
        #endregion


        /// <summary>
        /// Gives an empty name for null or for a plugin that does not implement IAgentPlugin, so
        /// log messages never fail on a missing name.
        /// </summary>
        private string GetPluginName(ICommoditySupport? p) => (p as IAgentPlugin)?.GetAgentPluginInfo().PluginName ?? string.Empty;

        private void LogLoadedPlugins(string message, IEnumerable<IFrameworkPlugin> frameworkPlugins)
        {
            // Cast throws if any plugin passed in does not implement IAgentPlugin.
            foreach (var p in frameworkPlugins.Cast<IAgentPlugin>())
            {
                _log.Debug($"{message}: " + p.GetAgentPluginInfo().PluginName);
            }
        }

        internal static List<IFrameworkPlugin> LoadCommodityPlugins(IEnumerable<IFrameworkPlugin> newlyStarted)
        {
            // Asks the agent's plugin manager for plugins of type ICommoditySupport that are
            // already running.
            var loadedPlugins = ((IPluginManagerExposer)AgentInstance.Current).PluginManager.FindPluginsByType(typeof(ICommoditySupport), PluginResolution.FindRunning);
            // Newly started plugins come first. Distinct keeps the first of any duplicates, so a
            // newly started instance wins over a running one that PluginIdComparer treats as the
            // same.
            return GetUniqueCommodityPlugins(newlyStarted.Concat(loadedPlugins)
                .Cast<IAgentPlugin>()).Cast<IFrameworkPlugin>().ToList();
        }

        internal static IEnumerable<IAgentPlugin> GetUniqueCommodityPlugins(IEnumerable<IAgentPlugin> allPlugins)
        {
            return allPlugins.Distinct(new PluginIdComparer());
        }

        private async Task RegisterCommodityPluginsAsync(IEnumerable<ICommoditySupport> plugins, CancellationToken ct)
        {
            foreach (var plugin in plugins)
            {
                // Each plugin is registered as an extension plugin for every interface it reports,
                // with the placeholder as the basic plugin. Registration order sets priority in
                // GetCommoditySupportAsync. A plugin whose interface query fails registers
                // nothing.
                foreach (var commodityInterface in await GetCommodityInterfacesAsync(plugin, _tokenSource.Token))
                {
                    if (!_commodities.TryGetValue(commodityInterface, out var p))
                    {
                        _commodities[commodityInterface] =
                            new SupportingPlugins(_emptyCommoditySupport, new List<ICommoditySupport>() {plugin});
                    }
                    else
                    {
                        // The list was created here on first sight of the interface, so it is
                        // non-null when it is found again.
                        p.ExtensionPlugins!.Add(plugin);
                    }
                }
            }
        }

        private async Task<IEnumerable<CommodityInterfaceId>>
            GetCommodityInterfacesAsync(ICommoditySupport commoditySupport, CancellationToken ct)
        {
            try
            {
                // Errors are caught so that one failing plugin does not stop the others from
                // registering: the short message is logged as an error, the exception at debug
                // level, and an empty list is returned.
                return await commoditySupport.GetCommodityInterfacesAsync(ct);
            }
            catch (Exception e)
            {
                var message = $"Error in the {GetPluginName(commoditySupport)} basicPlugin when calling {nameof(ICommoditySupport.GetCommodityInterfacesAsync)}";
                _log.Error(message);
                _log.Debug(e, message);
                return Enumerable.Empty<CommodityInterfaceId>();
            }
        }
    }
}
