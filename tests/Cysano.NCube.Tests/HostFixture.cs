using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NewLife.Log;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cysano.NCube.Tests;

/// <summary>The host example on Kestrel at 127.0.0.1, shared by every test: the module keeps process-wide state.</summary>
public sealed class HostFixture : WebApplicationFactory<Program>
{
    public HostFixture()
    {
        // Port 0 lets the OS pick a free loopback port; Address reads back the one actually bound.
        UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
        StartServer();
    }

    /// <summary>
    /// Valid only once the server has started, which the constructor guarantees by calling
    /// StartServer.
    /// </summary>
    public String Address => Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(HostFixture).Assembly));
}

[CollectionDefinition("Host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>Collects what XTrace logs while it is in use.</summary>
public sealed class CaptureLog : Logger, IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the logger in place before
    /// this capture replaces it. Nested captures must be disposed in reverse order.
    /// </summary>
    private readonly ILog _previous = XTrace.Log;
    /// <summary>
    /// Jobs may log from other threads, so lines go into a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<String> _lines = new();

    public CaptureLog() => XTrace.Log = this;

    public String Text => String.Join("\n", _lines);

    protected override void OnWrite(LogLevel level, String format, params Object?[] args) => _lines.Enqueue(Format(format, args));

    public void Dispose() => XTrace.Log = _previous;
}
