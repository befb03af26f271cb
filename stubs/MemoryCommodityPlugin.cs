// Stand-in for the agent's commodity plug-ins (ICommoditySupport), not this project's: serves one commodity interface
// and keeps its items' properties in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Stubs
{
    public sealed class MemoryCommodityPlugin(string name, string guid, CommodityInterfaceId interfaceId,
        Dictionary<ItemId, Dictionary<string, object?>> items) : IAgentPlugin, IFrameworkPlugin, ICommoditySupport
    {
        private readonly ConcurrentDictionary<CommodityEventSubscriptionId, (ItemId, string, IObserver<EventArgs>)>
            _subscriptions = new();

        public bool Started { get; private set; }

        public AgentPluginInfo GetAgentPluginInfo() => new() { PluginName = name, PluginGuid = guid };

        public void OnStartPlugin() => Started = true;

        public void OnStopPlugin() => Started = false;

        public async Task<IEnumerable<CommodityInterfaceId>> GetCommodityInterfacesAsync(CancellationToken ct)
        {
            await Task.Delay(10, ct); // answers later, as a plug-in that asks its device does
            return [interfaceId];
        }

        public Task<IEnumerable<ItemId>> GetItemsAsync(CommodityInterfaceId id, CancellationToken ct) =>
            Task.FromResult<IEnumerable<ItemId>>(id == interfaceId ? items.Keys.ToList() : []);

        public Task<bool> IsOperationSupportedAsync(CommodityInterfaceId id, ItemId item, string member, CommodityOperation operation,
            CancellationToken ct) =>
            Task.FromResult(id == interfaceId && items.TryGetValue(item, out var properties) && properties.ContainsKey(member));

        public Task<object?> GetPropertyAsync(CommodityInterfaceId id, ItemId item, string property, CancellationToken ct) =>
            Task.FromResult(items[item][property]);

        public Task SetPropertyAsync(CommodityInterfaceId id, ItemId item, string property, object? value, CancellationToken ct)
        {
            items[item][property] = value;
            foreach (var (subscribedItem, member, observer) in _subscriptions.Values)
            {
                if (subscribedItem == item && member == property) observer.OnNext(new PropertyChangedEventArgs(property));
            }

            return Task.CompletedTask;
        }

        public Task<CommodityEventSubscriptionId> SubscribeAsync(CommodityInterfaceId id, ItemId item, string @event,
            IObserver<EventArgs> observer, CancellationToken ct)
        {
            var subscription = new CommodityEventSubscriptionId(Guid.NewGuid().ToString());
            _subscriptions[subscription] = (item, @event, observer);
            return Task.FromResult(subscription);
        }

        public Task UnsubscribeAsync(CommodityInterfaceId id, ItemId item, CommodityEventSubscriptionId subscription, CancellationToken ct)
        {
            _subscriptions.TryRemove(subscription, out _);
            return Task.CompletedTask;
        }
    }
}
