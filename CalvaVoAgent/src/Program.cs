using CalvaVo.Agent;
using CalvaVo.Core.History;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

// CalvaVo Agent - runs as a Windows service and performs scheduled actions on time.
ActionHistory.Origin = "agent";

// Origin is set before the host is built so anything recorded to history from this process is
// marked as coming from the agent.
HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddHostedService<ScheduleWorker>();
// The service name here must match the name the service is registered under.
builder.Services.AddWindowsService(options => options.ServiceName = "CalvaVoAgent");

IHost host = builder.Build();
host.Run();
