/*
 * Builds and starts the ASP.NET Core host. Serilog takes its settings from configuration and also
 * writes to the console, and AppSettings is bound from its configuration section. The query cache
 * store, its configuration service and the cache service are registered as singletons, so every
 * request shares one cache. The other services are scoped, with one instance per request. After
 * Build, the built container's logger factory is handed to the static ApplicationLogging, the
 * downloads folder is made sure to exist, and UseWelsavanRouting sets up the pipeline before Run
 * blocks.
 */
using Serilog;
using WELSAVAN.Core.API.DependencyInjection;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Services;
using WELSAVAN.Core.API.Services.Cache;
using WELSAVAN.Sample.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseSerilog((context, configuration) => configuration.ReadFrom.Configuration(context.Configuration).WriteTo.Console());

builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
builder.Services.AddMemoryCache();
// Because these three are singletons, none of them may take a scoped service such as
// SpInvalidationService in its constructor. ASP.NET Core rejects that when it validates scopes.
builder.Services.AddSingleton<IQueryCacheStore, InMemoryQueryCacheStore>();
builder.Services.AddSingleton<QueryCacheConfigurationService>();
builder.Services.AddSingleton<QueryCacheService>();
builder.Services.AddScoped<IExecutionService, ExecutionProcedureService>();
builder.Services.AddScoped<IExportService, ExportProcedureService>();
builder.Services.AddScoped<IImportService, ImportService>();
builder.Services.AddScoped<IUserService, UserService>();
builder.Services.AddScoped<FileStorageService>();
builder.Services.AddScoped<IAppReleaseService, AppReleaseService>();
builder.Services.AddScoped<IClientTelemetryService, ClientTelemetryService>();
builder.Services.AddScoped<SpInvalidationService>();
builder.Services.AddScoped<IGradesService, GradesService>();
builder.Services.AddHttpClient();
builder.Services.AddSignalR();
// Execute's and Import's answers hold ReturnValue and ErrorMessage as fields.
builder.Services.AddControllers(options => options.ModelBinderProviders.Insert(0, new FormTextModelBinder()))
    .AddJsonOptions(options => options.JsonSerializerOptions.IncludeFields = true)
    .AddApplicationPart(typeof(MES.Framework.API.Controllers.FormsPDFController).Assembly);
builder.Services.AddOpenApiDocument();
builder.Services.AddSpaStaticFiles(spa => spa.RootPath = "ClientApp/dist");
builder.Services.AddWindowsAuthenticationServices(builder.Configuration);

var app = builder.Build();

ApplicationLogging.LoggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
// ExportProcedureService writes its workbooks below the assembly folder; nothing else creates it.
Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, builder.Configuration["AppSettings:DownloadsFolder"] ?? "Downloads"));

// Pipeline and endpoint setup are left to UseWelsavanRouting, given the configuration and
// environment. It has to run after Build and before Run, which starts serving requests.
app.UseWelsavanRouting(builder.Configuration, app.Environment);

app.Run();

public partial class Program { }
