/*
 * Builds a generic host with systemd support and core services, then runs it.
 */
using Helix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
// Has effect only when the process runs as a systemd service.
builder.Services.AddSystemd();
builder.Services.AddCoreServices();

var app = builder.Build();
app.Run();

public partial class Program { }
