/*
 * Builds the web host on the intercepting container and loads ExampleHostModule with its
 * dependencies. It then migrates the host database in its own scope before the modules initialize,
 * and serves requests.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Welrivel.Fingate.ModuleHost.Data;
using Welrivel.Fingate.ModuleHost.Example;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseAutofac();
await builder.AddApplicationAsync<ExampleHostModule>();
var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    await scope.ServiceProvider.GetRequiredService<ModuleHostDbMigrationService>().MigrateAsync();
}
await app.InitializeApplicationAsync();
await app.RunAsync();

public partial class Program;
