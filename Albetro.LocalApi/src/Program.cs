/*
 * Starts the local API process in one of three shapes: a Windows service, an interactive console
 * server, or a one-shot database job chosen by a single command-line argument. Main first works
 * out how it was launched. In service mode it runs the bootstrap checks and can park the process
 * in a stopped host before any web setup happens. It then builds the web host, registering Kestrel
 * listeners, the PostgreSQL-backed context with its interceptors, and many services and background
 * workers. Which of these are registered depends on cloud mode, the E2E environment and per-worker
 * configuration flags. After the build it runs migrations and then cloud or restore bootstrapping.
 * Database-only runs stop there; otherwise it installs middleware, health and system endpoints and
 * the feature endpoint groups, then serves until shutdown.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Services.Fiscal;
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting.WindowsServices;
using Npgsql;

public class Program
{
    private static async Task Main(string[] args)
    {
        // The result is computed once and drives several later decisions: console encoding,
        // service bootstrap, and whether migrations run at startup.
        var runningAsService = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService();
        // Applies only to non-service runs on Windows where stdout or stderr is redirected; an
        // interactive console keeps its own encoding.
        if (!runningAsService && OperatingSystem.IsWindows() && (Console.IsOutputRedirected || Console.IsErrorRedirected))
        {
            // Çıktı yönlendirildiğinde Türkçe karakterler bozulmasın diye UTF-8 zorla.
            try { Console.OutputEncoding = Encoding.UTF8; }
            catch (IOException) { /* no console attached during some aux contexts */ }
        }
        // A mode is recognised only when it is the sole argument and matches exactly, case
        // included. For example, ["database-migrate", "--verbose"] has two entries and so starts
        // the normal server. "database-after-restore" also implies migrate-only and adds the
        // replication restore step further down.
        var afterRestore = args.Length == 1 && string.Equals(args[0], "database-after-restore", StringComparison.Ordinal);
        var migrateOnly = afterRestore || (args.Length == 1 && string.Equals(args[0], "database-migrate", StringComparison.Ordinal));
        // Both stay null outside service mode, and later code tests their null-ness to mean
        // "running as a service".
        ServerFileLog? serviceLog = null;
        ServerServiceStartup? serviceStartup = null;
        if (runningAsService)
        {
            ServerServiceHosting.PrepareProcess();
            var servicePaths = ServerServicePaths.ForMachine();
            // The log is given a size value of 10 * 1024 * 1024 = 10,485,760 and a count of 5.
            var fileLog = new ServerFileLog(servicePaths.LogDirectory, 10L * 1024 * 1024, 5);
            serviceLog = fileLog;
            // Hooked before bootstrap so that a crash anywhere later in startup still reaches the
            // file log, since a service has no visible console.
            AppDomain.CurrentDomain.UnhandledException += (_, failure) => fileLog.Write(
                ServerFileLoggerProvider.Line(LogLevel.Critical, "Albetro.Service", $"Beklenmeyen hata: {failure.ExceptionObject}"));
            // Prepare receives the machine paths, the running version, a login callback and a
            // callback that writes its progress messages into the same file log.
            serviceStartup = ServerServiceBootstrap.Prepare(
                servicePaths,
                ServerServiceBootstrap.CurrentVersion(),
                ServerServiceBootstrap.TryLogin,
                message => fileLog.Write(ServerFileLoggerProvider.Line(LogLevel.Information, "Albetro.Service", message)));
            // When bootstrap is not ready, the reason is logged and a stopped host runs instead.
            // Main then returns, so the web host, database and workers are never built.
            if (!serviceStartup.Ready)
            {
                fileLog.Write(ServerFileLoggerProvider.Line(
                    LogLevel.Information,
                    "Albetro.Service",
                    $"Hizmet durdu: {serviceStartup.Problem}"));
                await ServerServiceHosting.RunStoppedAsync();
                return;
            }
        }
        // In migrate-only runs the arguments are withheld so the mode keyword is not parsed as
        // configuration. The content root is the executable's directory, so configuration files
        // resolve independently of the working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = migrateOnly ? [] : args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // Service lifetime integration and the extra service hosting setup are applied only when
        // the service bootstrap succeeded.
        if (serviceStartup is not null)
            builder.Host.UseWindowsService(options =>
            {
                options.ServiceName = "AlbetroServer";
            });
        if (serviceStartup is not null)
            ServerServiceHosting.Configure(builder, serviceStartup, serviceLog);

        // Console log lines get a timestamp prefix such as "2024-01-31 14:05:09 ".
        builder.Logging.AddSimpleConsole(options => options.TimestampFormat = "yyyy-MM-dd HH:mm:ss ");

        // cloudOptions is non-null exactly when cloud mode is on, and the code below tests it to
        // gate cloud-only registrations.
        var cloudMode = DeploymentMode.IsCloud(builder.Configuration);
        var cloudOptions = cloudMode ? CloudServerOptions.Read(builder.Configuration) : null;

        // Configuration problems with the relay are reported to stderr and, in service mode, to
        // the file log. A positive port adds a loopback-only listener for relayed traffic.
        var relayPort = RelayEndpoint.Configure(
            builder.Configuration,
            problem => { Console.Error.WriteLine(problem); serviceLog?.Write(ServerFileLoggerProvider.Line(LogLevel.Warning, "Albetro.Service", problem)); });
        builder.WebHost.ConfigureKestrel(options =>
        {
            if (relayPort > 0)
                options.Listen(IPAddress.Loopback, relayPort);
            // Setting the limit to null removes Kestrel's request body size cap entirely in cloud
            // mode.
            if (cloudMode)
                options.Limits.MaxRequestBodySize = null;

            // The plain HTTP port defaults to 5180. It binds to loopback in cloud mode or when
            // LoopbackOnly is set, and to every interface otherwise.
            var port = builder.Configuration.GetValue("LocalApi:HttpPort", 5180);
            if (cloudMode || builder.Configuration.GetValue("LocalApi:LoopbackOnly", false))
                options.ListenLocalhost(port);
            else
                options.ListenAnyIP(port);

            // The TLS listener is on by default but never used in cloud mode. A failure to get the
            // certificate or bind the port is logged, and the server continues with plain HTTP
            // only.
            if (!cloudMode && builder.Configuration.GetValue("Security:LocalApiTlsEnabled", true))
            {
                try
                {
                    // A short-lived logger factory is used because the DI container does not exist
                    // yet; it is disposed when the try block ends.
                    using var factory = LoggerFactory.Create(logging => logging.AddConsole());
                    var certificate = new LocalApiCertificateService(
                        builder.Configuration,
                        factory.CreateLogger<LocalApiCertificateService>()).GetOrCreate();
                    // The TLS port defaults to 5181 and follows the same LoopbackOnly choice as
                    // the plain port.
                    var tlsPort = builder.Configuration.GetValue("Security:LocalApiTlsPort", 5181);
                    if (builder.Configuration.GetValue("LocalApi:LoopbackOnly", false))
                        options.ListenLocalhost(tlsPort, listen => listen.UseHttps(certificate));
                    else
                        options.ListenAnyIP(tlsPort, listen =>
                            listen.UseHttps(certificate));
                }
                catch (Exception failure)
                {
                    var message = "Yerel API TLS dinleyicisi açılamadı, düz HTTP ile devam ediliyor: " + failure.Message;
                    Console.Error.WriteLine(message);
                    serviceLog?.Write(ServerFileLoggerProvider.Line(LogLevel.Warning, "Albetro.Service", message));
                }
            }
        });

        // The ALBETRO_DB_CONNECTION key takes precedence over ConnectionStrings:Albetro. If both
        // are missing or blank, startup stops with an exception before any service is registered.
        var connectionString = builder.Configuration["ALBETRO_DB_CONNECTION"]
            ?? builder.Configuration.GetConnectionString("Albetro");
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("ALBETRO_DB_CONNECTION ortam değişkeni veya ConnectionStrings:Albetro ayarı zorunludur.");
        if (cloudMode)
        {
            // The rewrite happens before any consumer captures the string, so the database context
            // and the backup service both receive the cloud-adjusted value.
            connectionString = CloudServerDatabase.WithoutGssEncryption(connectionString);
        }

        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // Enums are written and read as their names instead of numbers in minimal-API JSON.
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<AuditActorInterceptor>();
        builder.Services.AddSingleton<ChangeSignals>();
        builder.Services.AddSingleton<CloudModeState>();
        builder.Services.AddSingleton<CloudJobGate>();
        // Registered as a ready-made instance so that QueuesKitchen can be fixed per mode: on-site
        // it is true, in cloud mode false.
        builder.Services.AddSingleton<ReplicationApplier>(new ReplicationApplier { QueuesKitchen = !cloudMode });
        builder.Services.AddScoped<ReplicationClient>();
        builder.Services.AddSingleton<ReplicationFlush>();
        builder.Services.AddScoped<ReplicationInstaller>();
        builder.Services.AddSingleton<ReplicationInstallSnapshot>();
        builder.Services.AddSingleton<CloudInstallJob>();
        builder.Services.AddSingleton<UnroutedProductNotices>();
        builder.Services.AddSingleton<RoomGuestAttempts>();
        builder.Services.AddSingleton<WebPushQueue>();
        builder.Services.AddScoped<WebPushDispatcher>();
        // Web push delivery runs as a background worker only on-site; the queue and dispatcher are
        // registered in both modes.
        if (!cloudMode)
            builder.Services.AddHostedService<WebPushWorker>();
        builder.Services.AddSingleton<ChangeSignalInterceptor>();
        builder.Services.AddSingleton<ICheckConflictReader, DbCheckConflictReader>();
        if (cloudOptions is not null)
            builder.Services.AddSingleton(IdentitySeal.FromFile(cloudOptions.IdentityKeyFile));
        // The interceptors are singletons, so every context instance shares them. The same
        // ChangeSignalInterceptor also supplies its Transactions object as a third interceptor.
        // Commands time out after 5 seconds, and transient failures are retried at most twice with
        // delays capped at 250 ms. Options have scoped lifetime, so they are rebuilt per scope
        // together with the context.
        builder.Services.AddDbContext<AlbetroDbContext>((serviceProvider, options) =>
        {
            options.AddInterceptors(
                serviceProvider.GetRequiredService<AuditActorInterceptor>(),
                serviceProvider.GetRequiredService<ChangeSignalInterceptor>(),
                serviceProvider.GetRequiredService<ChangeSignalInterceptor>().Transactions);
            options.UseNpgsql(connectionString, npgsql => npgsql.CommandTimeout(5).EnableRetryOnFailure(2, TimeSpan.FromMilliseconds(250), null));
            if (cloudMode)
            {
                // Identity seal options are applied to the context only in cloud mode.
                IdentitySealOptions.UseIdentitySeal(options);
            }
        }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
        builder.Services.AddSingleton<IWindowsPrinterSpooler, WindowsRawPrinterSpooler>();
        builder.Services.AddSingleton<EscPosReceiptRenderer>();
        builder.Services.AddSingleton<TerminalPrinterRegistry>();
        builder.Services.AddSingleton<PrinterDiscoveryService>();
        builder.Services.AddSingleton<IPasswordHasher<AppUser>, PasswordHasher<AppUser>>();
        builder.Services.AddScoped<SessionAuthService>();
        builder.Services.AddScoped<RolePermissionService>();
        builder.Services.AddScoped<ActionApprovalService>();
        builder.Services.AddScoped<CashShiftService>();
        builder.Services.AddScoped<ChannelBookingService>();
        builder.Services.AddSingleton<ChannelSyncState>();
        builder.Services.AddScoped<ChannelSyncService>();
        builder.Services.AddSingleton<EDocumentSendGate>();
        builder.Services.AddScoped<EDocumentRequestService>();
        builder.Services.AddSingleton<MaintenanceModeCoordinator>();
        builder.Services.AddSingleton<CustomerDisplayStateStore>();
        builder.Services.AddSingleton<MenuPdfImportStore>();
        builder.Services.AddSingleton<DeviceHealthRegistry>();
        builder.Services.AddSingleton<IWindowsDeviceInventoryCollector, WindowsDeviceInventoryCollector>();
        builder.Services.AddScoped<DeviceInventoryReporter>();
        builder.Services.AddScoped<PosTerminalLogReporter>();
        builder.Services.AddScoped<SupportRepairService>();
        // Built through a factory because it needs the raw connection string, which is not itself
        // a registered service.
        builder.Services.AddSingleton(services => new PostgresBackupService(
            connectionString,
            builder.Configuration,
            services.GetRequiredService<IServiceScopeFactory>(),
            services.GetRequiredService<MaintenanceModeCoordinator>()));
        // Named client for update downloads, allowing up to 10 minutes per request.
        builder.Services.AddHttpClient("AlbetroUpdates", client => client.Timeout = TimeSpan.FromMinutes(10));
        // The central client has no timeout of its own, so each call depends on the cancellation
        // token it is given. The base address comes from Cloud:BaseUrl, with a built-in fallback.
        builder.Services.AddHttpClient<ICentralApiClient, CentralApiClient>(client =>
        {
            client.BaseAddress = new Uri(builder.Configuration["Cloud:BaseUrl"] ?? "https://api.pos-cloud.example");
            client.Timeout = Timeout.InfiniteTimeSpan;
        });
        // In cloud mode, credentials come from the cloud store and KBS passwords come from a store
        // that holds none. On-site, one DPAPI store instance is registered and both interfaces
        // forward to it, so they resolve to the same object.
        if (cloudOptions is not null)
        {
            builder.Services.AddSingleton(cloudOptions);
            builder.Services.AddSingleton<ITerminalCredentialStore, CloudServerCredentialStore>();
            builder.Services.AddSingleton<IKbsPasswordStore, NoKbsPasswordStore>();
        }
        else
        {
            builder.Services.AddSingleton<WindowsDpapiTerminalCredentialStore>();
            builder.Services.AddSingleton<ITerminalCredentialStore>(services => services.GetRequiredService<WindowsDpapiTerminalCredentialStore>());
            builder.Services.AddSingleton<IKbsPasswordStore>(services => services.GetRequiredService<WindowsDpapiTerminalCredentialStore>());
        }
        // Named client for the KBS transport: 30 s overall timeout, a 4 MiB (4,194,304-byte)
        // response buffer cap, a 10 s connect timeout, and no redirects or cookies.
        builder.Services.AddHttpClient("KbsJandarma", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.MaxResponseContentBufferSize = 4 * 1024 * 1024;
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        });
        builder.Services.AddSingleton<IKbsTransport, JandarmaKbsTransport>();
        builder.Services.AddSingleton<IInstallationIdentityService, InstallationIdentityService>();
        builder.Services.AddSingleton<CloudSyncGate>();
        builder.Services.AddSingleton<RepeatedFailureLog>();
        builder.Services.AddScoped<CloudSyncService>();
        builder.Services.AddSingleton<OwnerSummaryState>();
        builder.Services.AddScoped<OwnerSummaryService>();
        builder.Services.AddSingleton<MenuSnapshotState>();
        builder.Services.AddScoped<MenuSnapshotService>();
        builder.Services.AddSingleton<MenuChangeState>();
        // No timeout is set, so relayed requests can last as long as the caller keeps them open.
        builder.Services.AddHttpClient("AlbetroRelayLoopback", client =>
            client.Timeout = Timeout.InfiniteTimeSpan
        ).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            // Yerel .NET API'ye yalnız loopback sokete iner; Windows proxy ayarı bu
            // gövde aktarımını gereksiz yere orta kutuya çıkaramaz.
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(5)
        });
        builder.Services.AddSingleton<RelayForwarder>();
        builder.Services.AddSingleton<RelayStatus>();
        builder.Services.AddScoped<MenuChangeApplier>();
        builder.Services.AddScoped<CloudBackupService>();
        builder.Services.AddScoped<LicenseService>();
        builder.Services.AddSingleton<TerminalValidationThrottle>();
        builder.Services.AddScoped<TerminalActivationService>();
        builder.Services.AddSingleton<ILicenseSignatureVerifier, EcdsaLicenseSignatureVerifier>();
        if (!cloudMode)
            builder.Services.AddHostedService<LicenseClockWorker>();
        builder.Services.AddSingleton<UpdateSignatureVerifier>();
        builder.Services.AddSingleton<UpdateCoordinator>();
        builder.Services.AddSingleton<TerminalUpdateRelay>();
        // True only on-site outside the E2E environment. Most workers below need it; some also run
        // in cloud mode, and each can be turned off by its own flag.
        var runLegacyNicheWorkers = !cloudMode && !builder.Environment.IsEnvironment("E2E");
        // The concrete singleton is the single instance behind the interface and, when enabled,
        // behind the hosted service too, so callers and the background loop share its state. The
        // fiscal POS service below follows the same pattern.
        builder.Services.AddSingleton<BekoX30WiredService>();
        builder.Services.AddSingleton<IBekoX30Service>(services => services.GetRequiredService<BekoX30WiredService>());
        if (runLegacyNicheWorkers)
            builder.Services.AddHostedService(services => services.GetRequiredService<BekoX30WiredService>());
        builder.Services.AddSingleton<Gmp3FiscalPosService>();
        builder.Services.AddSingleton<IFiscalPosService>(services => services.GetRequiredService<Gmp3FiscalPosService>());
        if (runLegacyNicheWorkers)
            builder.Services.AddHostedService(services => services.GetRequiredService<Gmp3FiscalPosService>());

        // The print worker runs on-site whenever its flag allows, including under E2E, unlike the
        // legacy-gated workers.
        if (!cloudMode && builder.Configuration.GetValue("Printing:WorkerEnabled", true))
            builder.Services.AddHostedService<PrintQueueWorker>();
        if (runLegacyNicheWorkers)
            builder.Services.AddHostedService<SoldOutResetWorker>();
        // These workers run both on-site and in cloud mode; only E2E without cloud mode, or a
        // false flag, leaves them out.
        if ((runLegacyNicheWorkers || cloudMode) && builder.Configuration.GetValue("NightCharges:WorkerEnabled", true))
            builder.Services.AddHostedService<NightChargeWorker>();
        if ((runLegacyNicheWorkers || cloudMode) && builder.Configuration.GetValue("GuestIdentity:WorkerEnabled", true))
            builder.Services.AddHostedService<GuestIdentityWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Kbs:WorkerEnabled", true))
            builder.Services.AddHostedService<KbsNotificationWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Backup:WorkerEnabled", true))
            builder.Services.AddHostedService<AutomaticBackupWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Update:WorkerEnabled", true))
            builder.Services.AddHostedService<AutomaticUpdateCheckWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Cloud:WorkerEnabled", true))
            builder.Services.AddHostedService<CloudSyncWorker>();
        if ((runLegacyNicheWorkers || cloudMode) && builder.Configuration.GetValue("Cloud:OwnerSummaryWorkerEnabled", true))
            builder.Services.AddHostedService<OwnerSummaryWorker>();
        if ((runLegacyNicheWorkers || cloudMode) && builder.Configuration.GetValue("Cloud:MenuSyncWorkerEnabled", true))
            builder.Services.AddHostedService<MenuSyncWorker>();
        if ((runLegacyNicheWorkers || cloudMode) && builder.Configuration.GetValue("Cloud:ChannelSyncWorkerEnabled", true))
            builder.Services.AddHostedService<ChannelSyncWorker>();
        if ((runLegacyNicheWorkers || cloudMode) && builder.Configuration.GetValue("Cloud:EDocumentWorkerEnabled", true))
            builder.Services.AddHostedService<EDocumentRequestWorker>();
        // The relay worker ignores cloud mode and is skipped only under E2E or when its flag is
        // false.
        if (!builder.Environment.IsEnvironment("E2E")
            && builder.Configuration.GetValue("Relay:WorkerEnabled", true))
            builder.Services.AddHostedService<RelayConnectionWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Replication:WorkerEnabled", true))
            builder.Services.AddHostedService<ReplicationWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("DeviceInventory:WorkerEnabled", true))
            builder.Services.AddHostedService<DeviceInventoryWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Logs:WorkerEnabled", true))
            builder.Services.AddHostedService<PosTerminalLogWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("CloudBackup:WorkerEnabled", true))
            builder.Services.AddHostedService<AutomaticCloudBackupWorker>();
        if (runLegacyNicheWorkers && builder.Configuration.GetValue("Licensing:WorkerEnabled", true))
            builder.Services.AddHostedService<LicenseRefreshWorker>();

        // Created before Build so that the same buffer is both an injectable singleton and the
        // sink of a logging provider. Capacity defaults to 1000.
        var posLogBuffer = new PosLogBuffer(builder.Configuration.GetValue("Logs:BufferCapacity", 1000));
        builder.Services.AddSingleton(posLogBuffer);
        builder.Logging.AddProvider(new PosLogBufferProvider(posLogBuffer));

        var app = builder.Build();
        // Migrations never run automatically under the service host. In console runs they run when
        // a database-only mode was requested or when Database:AutoMigrate is true, which is the
        // default.
        if (!runningAsService && (migrateOnly || builder.Configuration.GetValue("Database:AutoMigrate", true)))
            await DatabaseStartup.RunAsync(app.Services, builder.Configuration, app.Logger);
        if (cloudOptions is not null)
        {
            // The guard receives the concrete type of every registered hosted service before the
            // cloud bootstrap runs against a scoped context and password hasher.
            CloudServerGuard.Check(app.Services.GetServices<IHostedService>().Select(service => service.GetType()));
            using var bootstrapScope = app.Services.CreateScope();
            await CloudServerBootstrap.RunAsync(
                bootstrapScope.ServiceProvider.GetRequiredService<AlbetroDbContext>(),
                cloudOptions,
                bootstrapScope.ServiceProvider.GetRequiredService<IPasswordHasher<AppUser>>(),
                CancellationToken.None);
        }
        if (afterRestore)
        {
            using var restoreScope = app.Services.CreateScope();
            var restored = restoreScope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            // The connection is opened explicitly so the cast below hands an open NpgsqlConnection
            // to the restore step; the cast holds because the context was configured with
            // UseNpgsql.
            await restored.Database.OpenConnectionAsync();
            await ReplicationStore.AfterRestoreAsync((NpgsqlConnection)restored.Database.GetDbConnection(), CancellationToken.None);
        }
        // Both database-only modes end here, after the database work, without building the request
        // pipeline or listening.
        if (migrateOnly)
            return;

        // Middleware runs in registration order for every request. Each component sees the context
        // as the earlier ones left it, so reordering changes which checks run before which.
        app.UseMiddleware<RelayClientAddressMiddleware>();
        app.UseMiddleware<PlainHttpLanGuardMiddleware>();
        app.UseMiddleware<MaintenanceModeMiddleware>();
        app.UseMiddleware<LocalApiAccessMiddleware>();
        app.UseMiddleware<ConcurrencyConflictMiddleware>();
        app.UseMiddleware<BadRequestMessageMiddleware>();

        app.MapGarsonWeb();
        // The root path redirects temporarily to the liveness probe.
        app.MapGet("/", () => Results.Redirect("/health/live", permanent: false));
        // Liveness answers 200 without touching the database, so it only shows that the process is
        // serving requests.
        app.MapGet("/health/live", () => Results.Ok(new { status = "ok" }));
        // Readiness returns 503 "maintenance" while maintenance mode is active. Otherwise it
        // returns 503 "not_ready" when the database is unreachable or the check throws, and 200
        // "ready" only after a successful connection.
        app.MapGet("/health/ready", async (AlbetroDbContext db, MaintenanceModeCoordinator maintenance, CancellationToken cancellationToken) =>
        {
            if (maintenance.IsActive)
                return Results.Json(new { status = "maintenance" }, statusCode: StatusCodes.Status503ServiceUnavailable);
            try
            {
                var ready = await db.Database.CanConnectAsync(cancellationToken);
                return ready ? Results.Ok(new { status = "ready" }) : Results.Json(new { status = "not_ready" }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch
            {
                return Results.Json(new { status = "not_ready" }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });
        // Always answers 200, even when the database is down, reporting databaseConnected as false
        // in that case.
        app.MapGet("/api/v1/system/info", async (AlbetroDbContext db, CancellationToken cancellationToken) =>
        {
            var databaseConnected = false;
            try { databaseConnected = await db.Database.CanConnectAsync(cancellationToken); }
            catch { /* health/ready aynı hata için 503 verir; sakin bilgi yine gösterilebilir */ }
            string? tlsFingerprint = null;
            int? tlsPort = null;
            // The TLS port and fingerprint stay null when TLS is disabled or the certificate
            // cannot be obtained. The certificate is disposed after its fingerprint is taken.
            if (app.Configuration.GetValue("Security:LocalApiTlsEnabled", true))
            {
                try
                {
                    using var certificate = new LocalApiCertificateService(
                        app.Configuration,
                        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<LocalApiCertificateService>()).GetOrCreate();
                    tlsFingerprint = LocalApiCertificateService.Fingerprint(certificate);
                    tlsPort = app.Configuration.GetValue("Security:LocalApiTlsPort", 5181);
                }
                catch
                {
                }
            }
            // The server name starts from configuration and is replaced by the database-resolved
            // name only when a connection succeeded and the lookup did not throw.
            var runtimeIdentity = ServerRuntimeIdentity.Read(app.Configuration);
            var serverName = runtimeIdentity.DisplayName;
            if (databaseConnected)
            {
                try { serverName = await runtimeIdentity.ResolveDisplayNameAsync(db, cancellationToken); }
                catch { }
            }
            return Results.Ok(new
            {
                product = "Albetro.LocalApi",
                version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown",
                databaseConnected,
                serverName,
                localApiTlsPort = tlsPort,
                localApiTlsFingerprint = tlsFingerprint
            });
        });
        // Always answers 200. Both fields are null when TLS is disabled or loading the certificate
        // fails, so clients must treat null as "no TLS available".
        app.MapGet("/api/v1/system/tls", (IConfiguration configuration) =>
        {
            if (!configuration.GetValue("Security:LocalApiTlsEnabled", true))
                return Results.Ok(new { localApiTlsPort = (int?)null, localApiTlsFingerprint = (string?)null });
            try
            {
                using var certificate = new LocalApiCertificateService(
                    configuration,
                    app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<LocalApiCertificateService>()).GetOrCreate();
                return Results.Ok(new
                {
                    localApiTlsPort = configuration.GetValue("Security:LocalApiTlsPort", 5181),
                    localApiTlsFingerprint = LocalApiCertificateService.Fingerprint(certificate)
                });
            }
            catch
            {
                return Results.Ok(new { localApiTlsPort = (int?)null, localApiTlsFingerprint = (string?)null });
            }
        });

        // An empty-prefix group that adds RoomAccountSyncFilter. Only the endpoint sets mapped
        // onto tableGroup (cafe, payment, adjustment and check management) run through the filter;
        // the others map directly on the app.
        var tableGroup = app.MapGroup(string.Empty).AddEndpointFilter<RoomAccountSyncFilter>();
        SetupEndpoints.MapSetupEndpoints(app);
        ActivationEndpoints.MapActivationEndpoints(app);
        TerminalActivationEndpoints.MapTerminalActivationEndpoints(app);
        BusinessEndpoints.MapBusinessEndpoints(app);
        AuthEndpoints.MapAuthEndpoints(app);
        CafeEndpoints.MapCafeEndpoints(tableGroup);
        KitchenEndpoints.MapKitchenEndpoints(app);
        WebPushEndpoints.MapWebPushEndpoints(app);
        PaymentEndpoints.MapPaymentEndpoints(tableGroup);
        AdjustmentEndpoints.MapAdjustmentEndpoints(tableGroup);
        SettingsAndTransferEndpoints.MapSettingsAndTransferEndpoints(app);
        CashManagementEndpoints.MapCashManagementEndpoints(app);
        CheckManagementEndpoints.MapCheckManagementEndpoints(tableGroup);
        AccommodationEndpoints.MapAccommodationEndpoints(app);
        BackupEndpoints.MapBackupEndpoints(app);
        PrinterEndpoints.MapPrinterEndpoints(app);
        TerminalPrintEndpoints.MapTerminalPrintEndpoints(app);
        PreparationGroupEndpoints.MapPreparationGroupEndpoints(app);
        UpdateEndpoints.MapUpdateEndpoints(app);
        TerminalUpdateEndpoints.MapTerminalUpdateEndpoints(app);
        CloudEndpoints.MapCloudEndpoints(app);
        CloudBackupEndpoints.MapCloudBackupEndpoints(app);
        SupportEndpoints.MapSupportEndpoints(app);
        LicenseEndpoints.MapLicenseEndpoints(app);
        PermissionEndpoints.MapPermissionEndpoints(app);
        AuditEndpoints.MapAuditEndpoints(app);
        StockEndpoints.MapStockEndpoints(app);
        ReportEmailEndpoints.MapReportEmailEndpoints(app);
        FiscalPosEndpoints.MapFiscalPosEndpoints(app);
        EDocumentEndpoints.MapEDocumentEndpoints(app);
        OnboardingRestoreEndpoints.MapOnboardingRestoreEndpoints(app);
        // Replication endpoints are exposed only by a cloud-mode server.
        if (cloudMode)
            ReplicationEndpoints.MapReplicationEndpoints(app);
        try
        {
            // Blocks until the host shuts down.
            app.Run();
        }
        catch (Exception failure) when (serviceLog is not null)
        {
            serviceLog.Write(ServerFileLoggerProvider.Line(
                LogLevel.Critical,
                "Albetro.Service",
                $"Hizmet durdu: {failure}"));
            Environment.Exit(1);
        }
    }
}
