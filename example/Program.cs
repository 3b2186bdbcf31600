/*
 * Builds the host with optional Loki logging, the shared Telvenor services, JWT, caching and the
 * background database writer, then creates the example's tables from schema.sql before the
 * pipeline starts.
 */
using GalbeLor.Data;
using GalbeLor.Example;
using GalbeLor.Helper.Configurations;
using GalbeLor.Helper.LogManagement;
using GalbeLor.Helper.Services.Database;

var builder = WebApplication.CreateBuilder(args);

// Loki logging is used only when the setting parses as true; a missing or unparsable value leaves
// it off.
if (bool.TryParse(builder.Configuration["TelvenorLogging:UseGrafanaLoki"], out var useGrafanaLoki) && useGrafanaLoki)
    builder.Host.ConfigureLoggingGrafanaLoki();

builder.Services.AddTelvenorBase<ExampleDbContext>(builder.Configuration, "GalbeLor.Example", "GalbeLor.Model.General", "Example", grpcEnable: true);
builder.Services.AddJWT(builder.Configuration);
builder.Services.AddCaching();
// Worker for the operations queued through DataBaseOperationCache, such as the webhook's inserts.
builder.Services.AddHostedService<DatabaseOperationServices>();

var app = builder.Build();

// The SQLite stand-in of GalbeLor.Data gets the example's tables.
await new TSqlContext(app.Configuration).ExecuteAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));

app.UseTelvenorBase<GreeterService>(app.Environment, app.Configuration, "Example", app.Services.GetRequiredService<ILoggerFactory>(), grpcEnable: true);

app.Run();

public partial class Program;
