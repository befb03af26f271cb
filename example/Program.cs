// The start: does the agent's part (two commodity plug-ins, one running, one on demand), then calls the plug-in as a client app.
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Commodity;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Stubs;

// Both plugins serve this one interface and the same item. Charge is 80 in the running plugin and
// 79 in the on-demand one, so the printed value shows which plugin a call reached.
var battery = new CommodityInterfaceId("battery");
var item = new ItemId("battery-0");
// The Agent constructor stores itself in the static AgentInstance.Current, which the manager reads
// when loading plugins, so the agent must exist before OnStartPlugin. The first list holds running
// plugins; the second is started only when loaded.
var agent = new Agent(
    [new MemoryCommodityPlugin("Battery Plugin", "{5e0c1a2b-3d4f-4a6b-8c9d-0e1f2a3b4c01}", battery, new() { [item] = new() { ["Charge"] = 80 } })],
    [new MemoryCommodityPlugin("Battery Cell Plugin", "{5e0c1a2b-3d4f-4a6b-8c9d-0e1f2a3b4c02}", battery, new() { [item] = new() { ["Charge"] = 79 } })]);

var plugin = new CommodityManager(agent);
plugin.OnStartPlugin();
var initialized = new TaskCompletionSource();
// The handler is attached before the state is read, and both paths use TrySetResult. A signal
// raised before or after the check therefore completes the wait exactly once.
plugin.InitializationStateNotification += (_, _) => initialized.TrySetResult();
if (await plugin.GetCurrentInitializationStateAsync() == InitializationState.Initialized) initialized.TrySetResult();
await initialized.Task;
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginVersion}: {await plugin.GetCurrentInitializationStateAsync()}");

ICommodityManager manager = plugin;
var app = new ClientAppId("example-app");
var ct = CancellationToken.None;
Console.WriteLine("Interfaces: " + string.Join(", ", await manager.GetCommodityInterfacesAsync(app, ct)));
Console.WriteLine($"Items of {battery}: " + string.Join(", ", await manager.GetItemsAsync(app, battery, ct)));
Console.WriteLine("Charge supported: " + await manager.IsOperationSupportedAsync(app, battery, item, "Charge", CommodityOperation.GetProperty, ct));
Console.WriteLine("Voltage supported: " + await manager.IsOperationSupportedAsync(app, battery, item, "Voltage", CommodityOperation.GetProperty, ct));
Console.WriteLine("Charge: " + await manager.GetPropertyAsync(app, battery, item, "Charge", ct));
var subscription = await manager.SubscribeAsync(app, battery, item, "Charge", new Observer(), ct);
await manager.SetPropertyAsync(app, battery, item, "Charge", 64, ct);
Console.WriteLine("Charge: " + await manager.GetPropertyAsync(app, battery, item, "Charge", ct));
await manager.UnsubscribeAsync(app, battery, item, subscription, ct);
Console.WriteLine("Unsubscribed");
try
{
    // No plugin serves "display", so this throws DtpException and the catch below prints it.
    await manager.GetItemsAsync(app, new CommodityInterfaceId("display"), ct);
}
catch (DtpException e)
{
    Console.WriteLine("DtpException: " + e.Message);
}

plugin.OnStopPlugin();

internal sealed class Observer : IObserver<EventArgs>
{
    /// <summary>
    /// The cast assumes PropertyChangedEventArgs, which the stub plugins send; any other event type
    /// would throw InvalidCastException.
    /// </summary>
    public void OnNext(EventArgs value) => Console.WriteLine($"Event: {((PropertyChangedEventArgs)value).PropertyName} changed");
    public void OnError(Exception error) { }
    public void OnCompleted() { }
}
