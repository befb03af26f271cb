// Stand-in for the maker's TechHub SDK and common library (Torritix.TechHub.Common.*, Torritix.TechHub.Sdk.*):
// only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common.PluginInterfaces.Commodity;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Attributes
{
    public sealed class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string guid, string name, string description) { }
    }

    public sealed class DtpPublisherAttribute : Attribute;
}

namespace Torritix.TechHub.Common.PluginInformation.Commodity
{
    public static class CommodityManager
    {
        public const string Guid = "{f76b9737-7e3a-482d-9b95-4c6d517bb8b7}";
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Commodity
{
    public enum CommodityOperation
    {
        GetProperty,
        SetProperty,
        Subscribe
    }

    public interface ICommodityManager
    {
        ValueTask<IEnumerable<CommodityInterfaceId>> GetCommodityInterfacesAsync(ClientAppId clientApp, CancellationToken e);
        Task<IEnumerable<ItemId>> GetItemsAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, CancellationToken cancellationToken);
        ValueTask<bool> IsOperationSupportedAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string member,
            CommodityOperation operation, CancellationToken cancellationToken);
        Task<object?> GetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string property,
            CancellationToken cancellationToken);
        Task SetPropertyAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string property, object? value,
            CancellationToken cancellationToken);
        Task<CommodityEventSubscriptionId> SubscribeAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item, string @event,
            IObserver<EventArgs> observer, CancellationToken cancellationToken);
        Task UnsubscribeAsync(ClientAppId clientApp, CommodityInterfaceId interfaceId, ItemId item,
            CommodityEventSubscriptionId subscription, CancellationToken cancellationToken);
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    public static class EventHandlerExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T e) => handler?.Invoke(sender, e);
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface ICommoditySupport
    {
        Task<IEnumerable<CommodityInterfaceId>> GetCommodityInterfacesAsync(CancellationToken ct);
        Task<IEnumerable<ItemId>> GetItemsAsync(CommodityInterfaceId interfaceId, CancellationToken ct);
        Task<bool> IsOperationSupportedAsync(CommodityInterfaceId interfaceId, ItemId item, string member, CommodityOperation operation,
            CancellationToken ct);
        Task<object?> GetPropertyAsync(CommodityInterfaceId interfaceId, ItemId item, string property, CancellationToken ct);
        Task SetPropertyAsync(CommodityInterfaceId interfaceId, ItemId item, string property, object? value, CancellationToken ct);
        Task<CommodityEventSubscriptionId> SubscribeAsync(CommodityInterfaceId interfaceId, ItemId item, string @event,
            IObserver<EventArgs> observer, CancellationToken ct);
        Task UnsubscribeAsync(CommodityInterfaceId interfaceId, ItemId item, CommodityEventSubscriptionId subscription, CancellationToken ct);
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public abstract record Identifier(string Value)
    {
        public sealed override string ToString() => Value;
    }

    public sealed record ClientAppId(string Value) : Identifier(Value);

    public sealed record CommodityInterfaceId(string Value) : Identifier(Value);

    public sealed record ItemId(string Value) : Identifier(Value);

    public sealed record CommodityEventSubscriptionId(string Value) : Identifier(Value);
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);
}

namespace Torritix.TechHub.Sdk.Common
{
    public sealed class Performance
    {
        public TimeSpan ExecutionTimeSpan { get; private set; }

        public async Task<T> MeasureExecutionAsync<T>(Func<Task<T>> action)
        {
            var started = Stopwatch.GetTimestamp();
            try { return await action(); }
            finally { ExecutionTimeSpan += Stopwatch.GetElapsedTime(started); }
        }

        public Task MeasureExecutionAsync(Func<Task> action) => MeasureExecutionAsync(async () => { await action(); return true; });
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    public sealed class Disposable(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class CancellationTokenSourceExtensions
    {
        public static CancellationTokenSource LinkToken(this CancellationTokenSource source, CancellationToken token) =>
            CancellationTokenSource.CreateLinkedTokenSource(source.Token, token);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public sealed class DebugEx(IDtpLog log)
    {
        public IDisposable TraceEntryAndExit([CallerMemberName] string member = "")
        {
            log.Trace($"Entering {member}");
            return new Disposable(() => log.Trace($"Leaving {member}"));
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Trace(string message);
        void Debug(string message);
        void Debug(Exception exception, string message);
        void Warning(string message);
        void Error(string message);
    }

    public sealed class DtpLog(string id) : IDtpLog
    {
        public static IDtpLog Create(string id) => new DtpLog(id);

        public void Trace(string message) => Console.Error.WriteLine($"TRACE [{id}] {message}");
        public void Debug(string message) => Console.Error.WriteLine($"DEBUG [{id}] {message}");
        public void Debug(Exception exception, string message) => Debug($"{message}: {exception}");
        public void Warning(string message) => Console.Error.WriteLine($"WARN [{id}] {message}");
        public void Error(string message) => Console.Error.WriteLine($"ERROR [{id}] {message}");
    }
}
