/*
 * A fallback ICommoditySupport. Its queries answer with nothing: empty lists and false. Each get,
 * set, subscribe or unsubscribe call throws a DtpException built by one shared helper. The message
 * names the operation, the member, the interface and the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Commodity
{
    /// <summary>
    ///     The basic support of every Commodity Interface: serves no interface or item and supports no operation
    /// </summary>
    internal sealed class EmptyCommoditySupport : ICommoditySupport
    {
        public Task<IEnumerable<CommodityInterfaceId>> GetCommodityInterfacesAsync(CancellationToken ct) =>
            Task.FromResult(Enumerable.Empty<CommodityInterfaceId>());

        public Task<IEnumerable<ItemId>> GetItemsAsync(CommodityInterfaceId interfaceId, CancellationToken ct) =>
            Task.FromResult(Enumerable.Empty<ItemId>());

        public Task<bool> IsOperationSupportedAsync(CommodityInterfaceId interfaceId, ItemId item, string member,
            CommodityOperation operation, CancellationToken ct) => Task.FromResult(false);

        /// <summary>
        /// The body is a throw expression in a method that is not async. The DtpException is
        /// therefore raised at the call itself rather than stored in a faulted task, and an
        /// awaiting caller still sees it.
        /// </summary>
        public Task<object?> GetPropertyAsync(CommodityInterfaceId interfaceId, ItemId item, string property, CancellationToken ct) =>
            throw NotSupported(nameof(CommodityOperation.GetProperty), property, interfaceId, item);

        public Task SetPropertyAsync(CommodityInterfaceId interfaceId, ItemId item, string property, object? value, CancellationToken ct) =>
            throw NotSupported(nameof(CommodityOperation.SetProperty), property, interfaceId, item);

        public Task<CommodityEventSubscriptionId> SubscribeAsync(CommodityInterfaceId interfaceId, ItemId item, string @event,
            IObserver<EventArgs> observer, CancellationToken ct) =>
            throw NotSupported(nameof(CommodityOperation.Subscribe), @event, interfaceId, item);

        /// <summary>
        /// CommodityOperation has no Unsubscribe member, so the operation name is a literal. The
        /// subscription id's text stands in the member slot.
        /// </summary>
        public Task UnsubscribeAsync(CommodityInterfaceId interfaceId, ItemId item, CommodityEventSubscriptionId subscription,
            CancellationToken ct) =>
            throw NotSupported("Unsubscribe", subscription.ToString(), interfaceId, item);

        /// <summary>
        /// Identifiers print as their Value. GetProperty of "Voltage" on "battery" for "battery-0"
        /// gives: No plugin supports the GetProperty operation on the Voltage member of the battery
        /// interface for the item battery-0.
        /// </summary>
        private static DtpException NotSupported(string operation, string member, CommodityInterfaceId interfaceId, ItemId item) =>
            new($"No plugin supports the {operation} operation on the {member} member of the {interfaceId} interface for the item {item}.");
    }
}
