// The host's part: creates the module's startups, sets them going and schedules its jobs.
using System.Reflection;
using Cysano.Infrastructure;
using Cysano.NCube.Routing;
using Cysano.VirtualFileSystem;
using Microsoft.Extensions.FileProviders;
using NewLife.Cube.Jobs;
using NewLife.Log;
using NewLife.Model;
using NewLife.Threading;

// Trace output goes to the console from the first line on.
XTrace.UseConsole();

var builder = WebApplication.CreateBuilder(args);

var typeFinder = new AppTypeFinder();
// The same finder later finds the startups, the route providers and the jobs.
ObjectContainer.Current.AddSingleton<ITypeFinder>(typeFinder);
builder.Services.AddSingleton<ITracer>(DefaultTracer.Instance ?? new DefaultTracer());
builder.Services.AddControllers();
builder.Services.AddHealthChecks();

// Each startup is built through its parameterless constructor, and a startup without one makes
// Activator throw and stops start-up.
var startups = typeFinder.FindClassesOfType<ICysanoStartup>()
    .Select(type => (ICysanoStartup)Activator.CreateInstance(type)!)
    .ToList();
var fileSystemOptions = new DHVirtualFileSystemOptions();
// Services and file sets are gathered in StartupOrder before Build, because the service collection
// can no longer change afterwards.
foreach (var startup in startups.OrderBy(e => e.StartupOrder))
{
    startup.ConfigureServices(builder.Services, builder.Configuration, builder.Environment);
    startup.ConfigureVirtualFileSystem(fileSystemOptions);
}

var app = builder.Build();
// From here on, ObjectContainer resolves through the built app's services.
ObjectContainer.SetInnerProvider(app.Services);

// This one ConfigureOrder list drives every later pass, so all phases see the startups in the same
// order.
var ordered = startups.OrderBy(e => e.ConfigureOrder).ToList();
foreach (var startup in ordered)
{
    startup.Configure(app);
    startup.ConfigureMiddleware(app);
    startup.BeforeRouting(app);
}

// Files are served from the sets the startups added, and the first provider that holds a path
// answers it.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new CompositeFileProvider(fileSystemOptions.FileSets) });

app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
// AfterAuth runs after authentication and authorization, so what it adds sees the signed-in user.
foreach (var startup in ordered) startup.AfterAuth(app);

app.MapHealthChecks("/health");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
new RoutePublisher(typeFinder).RegisterRoutes(app);
foreach (var startup in ordered)
{
    startup.UseDHEndpoints(app);
    startup.ConfigureArea();
    startup.ChangeMenu();
    startup.Update();
    startup.ProcessData();
}

// Each enabled job runs on its cron, created through the app's services so it shares the trackers.
var timers = new List<TimerX>();
foreach (var type in typeFinder.FindClassesOfType<CubeJobBase>())
{
    // A class without the attribute gives null, which fails the pattern like Enable false and is
    // skipped.
    var cronJob = type.GetCustomAttribute<CronJobAttribute>();
    if (cronJob is not { Enable: true }) continue;

    timers.Add(new TimerX(async _ =>
    {
        // Each tick builds a new job from app.Services, and the empty argument becomes a new
        // TArgument in CubeJobBase<TArgument>.
        var job = (CubeJobBase)ActivatorUtilities.CreateInstance(app.Services, type);
        XTrace.WriteLine("作业 {0}: {1}", cronJob.Name, await job.Execute(String.Empty));
    }, null, cronJob.Cron) { Async = true });
}
// The timers are disposed when the host begins to stop.
app.Lifetime.ApplicationStopping.Register(() => timers.ForEach(e => e.Dispose()));

app.Run();

public partial class Program { }
