using Serilog;
using ZalsaTro.AS2.OnPremise.Services;
using ZalsaTro.AS2.OnPremise.Licensing;

// Parse command line arguments
var isConsoleMode = args.Length > 0 && args.Contains("--console");

// Only redirect console output for service mode (not console mode)
if (!isConsoleMode)
{
    // Redirect all Console output to null to prevent WebApplicationBuilder from trying
    // to access file descriptor 0 (STD_INPUT_HANDLE) which isn't available in services
    Console.SetOut(TextWriter.Null);
    Console.SetError(TextWriter.Null);
}

var builder = WebApplication.CreateBuilder(args);

// Add Windows Service support
builder.Host.UseWindowsService(options =>
{
    // This name is the one the service is registered and controlled under; the Logs folder sits
    // under StorageRootPath, or C:\AS2Data when that is unset.
    options.ServiceName = "AS2ZalsaTro";
});

// Configure Serilog with console and rolling file sinks
builder.Host.UseSerilog((context, services, configuration) => configuration
    .ReadFrom.Configuration(context.Configuration)
    .ReadFrom.Services(services)
    .Enrich.FromLogContext()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
        Path.Combine(builder.Configuration["AS2Configuration:StorageRootPath"] ?? @"C:\AS2Data", "Logs", "as2-service-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 30,
        fileSizeLimitBytes: 1024 * 1024 * 1024,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

// Configure Kestrel for AS2 HTTP endpoint
builder.WebHost.ConfigureKestrel(options =>
{
    // The port must stay in step with the URLs logged after startup, which name localhost even
    // though every interface is bound.
    options.ListenAnyIP(5000);
});

// CRITICAL: Tell ASP.NET Core we're running as a service and don't need console access
builder.WebHost.UseSetting(WebHostDefaults.SuppressStatusMessagesKey, "True");
builder.WebHost.CaptureStartupErrors(true);

// Additional configuration to prevent console writes completely
builder.WebHost.UseSetting("detailedErrors", "false");

// Add services
builder.Services.AddSingleton<ICertificateService, LocalCertificateService>();
builder.Services.AddSingleton<IStorageService, FileSystemStorageService>();

// Add licensing service
builder.Services.AddSingleton<LicenseValidator>();
builder.Services.AddSingleton<LicenseService>();

builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

var app = builder.Build();

// Log startup
var logger = app.Services.GetRequiredService<ILogger<Program>>();
logger.LogInformation("AS2 Integration MicroService (On-Premise) starting...");
logger.LogInformation("Environment: " + app.Environment.EnvironmentName);

// Validate license on startup (non-blocking - logs warnings if invalid)
var licenseService = app.Services.GetRequiredService<LicenseService>();
var licenseStatus = licenseService.GetLicenseStatus();

if (!licenseStatus.IsValid || licenseStatus.IsExpired)
{
    logger.LogWarning("===========================================");
    logger.LogWarning("LICENSE WARNING: {Message}", licenseStatus.ErrorMessage);
    logger.LogWarning("All outgoing messages will include license warning");
    logger.LogWarning("Contact: support@licensing.example");
    logger.LogWarning("===========================================");
}
else
{
    // This branch reads License without a null check; it is reached only when the status is valid
    // and not expired.
    logger.LogInformation("License validated for: {Company}", licenseStatus.License.CompanyName);
    logger.LogInformation("License expires: {ExpirationDate:yyyy-MM-dd}", licenseStatus.License.ExpirationDate);

    // TimeSpan.Days truncates, so 29 days and 23 hours left reports 29 and triggers the warning.
    var daysRemaining = (licenseStatus.License.ExpirationDate - DateTime.UtcNow).Days;
    if (daysRemaining < 30)
    {
        logger.LogWarning("License expires in {Days} days!", daysRemaining);
    }
}

// Configure pipeline
if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseHttpsRedirection();
app.MapControllers();

// Health check endpoint
app.MapGet("/health", (LicenseService licService) =>
{
    var licenseStatus = licService.GetLicenseStatus();

    var health = new
    {
        status = "healthy",
        timestamp = DateTime.UtcNow,
        version = "1.0.0-onpremise",
        license = new
        {
            isValid = licenseStatus.IsValid && !licenseStatus.IsExpired,
            company = licenseStatus.License?.CompanyName ?? "N/A",
            type = licenseStatus.License?.LicenseType ?? "N/A",
            expires = licenseStatus.License?.ExpirationDate.ToString("yyyy-MM-dd") ?? "N/A",
            daysRemaining = licenseStatus.License != null
                ? Math.Max(0, (licenseStatus.License.ExpirationDate - DateTime.UtcNow).Days)
                : 0,
            warning = licenseStatus.GetWarningMessage()
        }
    };

    return Results.Ok(health);
})
.WithName("HealthCheck");

logger.LogInformation("AS2 Service is ready to accept requests");
logger.LogInformation("HTTP endpoint: http://localhost:5000");
logger.LogInformation("Health check: http://localhost:5000/health");

// Register startup events AFTER app.Build() but BEFORE app.Run()
var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
// Runs once Kestrel is listening, so certificate logging never delays startup. Errors are caught
// here so a certificate failure is logged and the service keeps running.
lifetime.ApplicationStarted.Register(() =>
{
    // Service is fully started
    try
    {
        // Get certificate service and check for loaded certificates
        var certService = app.Services.GetRequiredService<ICertificateService>();
        // Only LocalCertificateService offers LogStartupEvents; any other ICertificateService
        // implementation yields null and the logging is skipped.
        var localCertService = certService as LocalCertificateService;

        if (localCertService != null)
        {
            localCertService.LogStartupEvents(logger);
        }

        logger.LogInformation("Certificate service initialized successfully");
    }
    catch (Exception ex)
    {
        logger.LogError(ex, "Failed to initialize certificate service - service will continue but may not process messages correctly");
    }
});

app.Run();
