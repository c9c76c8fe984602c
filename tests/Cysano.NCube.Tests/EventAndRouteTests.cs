/*
 * Verifies that the event consumers found at start receive published events in ascending Sort
 * order, that route providers register by descending Priority, and that the type finder matches
 * open generic interfaces. The recording bases log each call into static lists, which the tests
 * read once the shared host has started.
 */
using Cysano.Events;
using Cysano.Infrastructure;
using Cysano.NCube.Routing;
using Cysano.NCubeUI.Events;
using Microsoft.AspNetCore.Routing;
using NewLife.Model;
using Xunit;

namespace Cysano.NCube.Tests;

public abstract class RecordingConsumer(String name, Int32 sort) : IConsumer<InstallEvent>
{
    /// <summary>
    /// Every subclass writes to this one list, and each add takes its lock.
    /// </summary>
    public static readonly List<String> Calls = [];

    public Int32 Sort => sort;

    public virtual Task HandleEventAsync(InstallEvent eventMessage)
    {
        lock (Calls) Calls.Add(name);
        return Task.CompletedTask;
    }
}

public class EarlyConsumer() : RecordingConsumer("early", 1);

/// <summary>
/// With Sort 0 it runs first, records its call and then throws.
/// </summary>
public class FailingConsumer() : RecordingConsumer("failing", 0)
{
    public override async Task HandleEventAsync(InstallEvent eventMessage)
    {
        await base.HandleEventAsync(eventMessage);
        throw new InvalidOperationException("consumer failed");
    }
}

public class LateConsumer() : RecordingConsumer("late", 2);

public abstract class RecordingRouteProvider(String name, Int32 priority) : IRouteProvider
{
    public static readonly List<String> Calls = [];

    public Int32 Priority => priority;

    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder) => Calls.Add(name);
}

public class LowRouteProvider() : RecordingRouteProvider("low", -5);

public class HighRouteProvider() : RecordingRouteProvider("high", 10);

[Collection("Host")]
public class EventAndRouteTests(HostFixture host)
{
    [Fact]
    public async Task Consumers_registered_at_start_get_published_events()
    {
        Assert.NotNull(host.Services);
        var publisher = ObjectContainer.Provider.GetCysanoService<IEventPublisher>()!;
        RecordingConsumer.Calls.Clear();

        await publisher.PublishAsync(new InstallEvent());
        // Order follows Sort: failing (0), early (1), late (2); the later consumers still run and
        // neither publish call throws.
        Assert.Equal(["failing", "early", "late"], RecordingConsumer.Calls);

        RecordingConsumer.Calls.Clear();
        publisher.Publish(new InstallEvent());
        Assert.Equal(["failing", "early", "late"], RecordingConsumer.Calls);
    }

    [Fact]
    public void Route_providers_register_by_descending_priority()
    {
        // Reading Services makes sure the host is built; the route list was filled once at start
        // and is never cleared.
        Assert.NotNull(host.Services);

        // Priority 10 registers before -5.
        Assert.Equal(["high", "low"], RecordingRouteProvider.Calls);
    }

    [Fact]
    public void Type_finder_matches_open_generics_and_skips_abstract_classes()
    {
        var finder = new AppTypeFinder();

        var concrete = finder.FindClassesOfType(typeof(IConsumer<>)).ToList();
        Assert.Contains(typeof(EarlyConsumer), concrete);
        // The abstract base is left out when only concrete classes are asked for, and included
        // when false is passed.
        Assert.DoesNotContain(typeof(RecordingConsumer), concrete);

        Assert.Contains(typeof(RecordingConsumer), finder.FindClassesOfType(typeof(IConsumer<>), false));
    }
}
