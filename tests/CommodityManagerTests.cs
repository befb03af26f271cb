/*
 * Tests the commodity manager on the stub agent and in-memory plugins. Each test builds an Agent,
 * which replaces the static AgentInstance.Current, and starts a manager on it. It waits for the
 * manager's initialization signal, then drives the manager through ICommodityManager. The checks
 * cover loading, merged listings, which plugin a call reaches, subscriptions, and the DtpException
 * and ObjectDisposedException the manager raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Stubs;
using Xunit;

// AgentInstance.Current is one static: the tests that set it run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TechHub.Commodity.Tests
{
    public sealed class CommodityManagerTests
    {
        private static readonly ClientAppId App = new("test-app");
        private static readonly CommodityInterfaceId Battery = new("battery");
        private static readonly CommodityInterfaceId Display = new("display");
        private static readonly ItemId Item = new("battery-0");
        private static readonly CancellationToken Ct = CancellationToken.None;

        /// <summary>
        /// The GUID is the name in braces, so "First" gets "{First}" and plugins with distinct
        /// names get distinct GUIDs. Each plugin holds one item with one property.
        /// </summary>
        private static MemoryCommodityPlugin Plugin(string name, CommodityInterfaceId interfaceId, string property, object value) =>
            new(name, $"{{{name}}}", interfaceId, new() { [Item] = new() { [property] = value } });

        /// <summary>
        /// WaitAsync turns a missing initialization signal into a TimeoutException after ten
        /// seconds instead of a hung test.
        /// </summary>
        private static async Task<CommodityManager> StartAsync(IFrameworkPlugin[] running, IFrameworkPlugin[] onDemand)
        {
            var manager = new CommodityManager(new Agent(running, onDemand));
            manager.OnStartPlugin();
            var initialized = new TaskCompletionSource();
            manager.InitializationStateNotification += (_, _) => initialized.TrySetResult();
            if (await manager.GetCurrentInitializationStateAsync() == InitializationState.Initialized) initialized.TrySetResult();
            await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return manager;
        }

        /// <summary>
        /// Both running plugins serve Battery with the same item and property. Charge is 80 in
        /// First and 70 in Second, so a returned value shows which plugin a call reached.
        /// </summary>
        private static async Task<ICommodityManager> StartBatteryAsync() =>
            await StartAsync([Plugin("First", Battery, "Charge", 80), Plugin("Second", Battery, "Charge", 70)], []);

        [Fact]
        public async Task Start_RegistersRunningAndOnDemandPlugins_BeforeSignallingInitialization()
        {
            var onDemand = Plugin("Display", Display, "Brightness", 50);
            ICommodityManager manager = await StartAsync([Plugin("Battery", Battery, "Charge", 80)], [onDemand]);

            // Only OnStartPlugin sets Started, and the stub agent calls it while loading on-demand
            // plugins. True therefore shows the plugin was loaded by the time initialization was
            // signalled.
            Assert.True(onDemand.Started);
            // The listing order is not asserted, so it is sorted first; "battery" comes before
            // "display".
            Assert.Equal([Battery, Display], (await manager.GetCommodityInterfacesAsync(App, Ct)).OrderBy(i => i.Value));
            // There is no assertion here: the test fails only if StartAsync times out or throws.
            await StartAsync([new MemoryCommodityPlugin("No GUID", null!, Display, new())], []); // loading throws, yet it signals
        }

        [Fact]
        public async Task Stop_RefusesLaterCalls()
        {
            var manager = await StartAsync([Plugin("Battery", Battery, "Charge", 80)], []);
            manager.OnStopPlugin();

            // A stopped manager is expected to throw ObjectDisposedException, not DtpException.
            await Assert.ThrowsAsync<ObjectDisposedException>(() =>
                ((ICommodityManager)manager).GetPropertyAsync(App, Battery, Item, "Charge", Ct));
        }

        [Fact]
        public async Task Items_AreListedOnce_AndAnUnknownInterfaceThrows()
        {
            var manager = await StartBatteryAsync();

            // Both plugins list battery-0, yet one entry is expected, so the merged listing must
            // drop duplicates.
            Assert.Equal([Item], await manager.GetItemsAsync(App, Battery, Ct));
            // Display is served by no plugin in this test.
            await Assert.ThrowsAsync<DtpException>(() => manager.GetItemsAsync(App, Display, Ct));
        }

        [Fact]
        public async Task IsOperationSupported_OnlyForAClaimedMember()
        {
            var manager = await StartBatteryAsync();

            // The stub's answer depends only on interface, item and member, ignoring the
            // operation. SetProperty on Charge is therefore true, and Voltage, held by neither
            // plugin, is false.
            Assert.True(await manager.IsOperationSupportedAsync(App, Battery, Item, "Charge", CommodityOperation.SetProperty, Ct));
            Assert.False(await manager.IsOperationSupportedAsync(App, Battery, Item, "Voltage", CommodityOperation.GetProperty, Ct));
        }

        [Fact]
        public async Task GetAndSet_AreRoutedToTheFirstRegisteredPlugin_AndAnUnclaimedMemberThrows()
        {
            var manager = await StartBatteryAsync();

            // 80 is First's value, not Second's 70.
            Assert.Equal(80, await manager.GetPropertyAsync(App, Battery, Item, "Charge", Ct));
            await manager.SetPropertyAsync(App, Battery, Item, "Charge", 64, Ct);
            // 64 shows the set reached the same plugin that the read reaches.
            Assert.Equal(64, await manager.GetPropertyAsync(App, Battery, Item, "Charge", Ct));
            // Neither plugin holds Voltage, so no plugin can serve the read.
            await Assert.ThrowsAsync<DtpException>(() => manager.GetPropertyAsync(App, Battery, Item, "Voltage", Ct));
        }

        [Fact]
        public async Task Subscription_TellsOfEachSet_UntilUnsubscribed()
        {
            var manager = await StartBatteryAsync();
            var observer = new Recorder();

            var subscription = await manager.SubscribeAsync(App, Battery, Item, "Charge", observer, Ct);
            await manager.SetPropertyAsync(App, Battery, Item, "Charge", 64, Ct);
            await manager.UnsubscribeAsync(App, Battery, Item, subscription, Ct);
            await manager.SetPropertyAsync(App, Battery, Item, "Charge", 63, Ct);

            // Only the set to 64 reached the observer; the set to 63, after unsubscribing, did
            // not.
            Assert.Single(observer);
            // Unsubscribing an id a second time is expected to throw DtpException.
            await Assert.ThrowsAsync<DtpException>(() => manager.UnsubscribeAsync(App, Battery, Item, subscription, Ct));
        }

        /// <summary>
        /// Recorder is itself the list of events it received, so Assert.Single can count them
        /// directly.
        /// </summary>
        private sealed class Recorder : List<EventArgs>, IObserver<EventArgs>
        {
            public void OnNext(EventArgs value) => Add(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
