using Serilog;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.AppSettingsMigrator;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Mediator;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Security.Claims;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Authentication;
using System;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using Obratia.Stanza.TimedTextSpeech;
using Microsoft.IdentityModel.Tokens;
using Obratia.Stanza.Settings.Managers;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.UndoRedo;
using Microsoft.AspNetCore.Builder.Extensions;
using Microsoft.AspNetCore.StaticFiles;
using Swashbuckle.AspNetCore.Swagger;
using Obratia.Stanza.Migrations;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Backups;
using Obratia.Stanza.Domain;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Telemetry;
using Obratia.Glimpse;
using Obratia.Glimpse.Auth;
using Obratia.Glimpse.Caching;
using Obratia.Glimpse.Common;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.Settings;
using Obratia.Glimpse.Locations;
using Obratia.Glimpse.Locations.Aliases;
using Obratia.Glimpse.SignalR;
using Obratia.Stanza.AppSettings.ExportLocationsBroadcasting;
using Obratia.Stanza.Avid;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Fonts;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Sessions;
using Obratia.Stanza.TtmlWrapperProvisioning;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using OpenTelemetry.Metrics;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Obratia.Stanza.Licensing;

namespace Obratia.Stanza;

public class Startup
{
    private bool _isWorkerNode;
    
    private bool _isChildProcess;
    
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
        // Plain-text import reads code pages such as 1252 on every path, not only through ProjectHub
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        
        var logCfg = new LoggerConfiguration()
            .ReadFrom.Configuration(Configuration)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("App Name", "Obratia Stanza")
            .Enrich.WithProperty("ProcessId", Environment.ProcessId);
        
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            logCfg = logCfg.WriteTo.File("/var/log/net.obratia.stanza.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * (long)1024, 
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31);
        }
        
        Log.Logger = logCfg.CreateLogger();
        
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        var platform = RuntimeInformation.RuntimeIdentifier;
#if DEBUG
        const string config = "Debug";
#else
        const string config = "Release";
#endif
        
        Log.Logger.Information("========================================");
        Log.Logger.Information("Starting Obratia Stanza v{Version} ({Platform} {config})...",
            version, platform, config);
        Log.Logger.Information("OS Version: {version}", Environment.OSVersion.VersionString);
        Log.Logger.Debug("CLI args: {@Arguments}", Environment.GetCommandLineArgs());
        Log.Logger.Debug("StanzaData.IsDebug: {IsDebug}", StanzaData.IsDebug);
    }

    public IConfiguration Configuration { get; }
    
    private static readonly string DatabasePath;

    static Startup()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (StanzaData.Path == "/opt/Obratia/Stanza/StanzaService.app/Contents/MacOS")
            {
                var path = "/Library/Application Support/net.obratia.stanza";
                Log.Logger.Warning(
                    "Unexpected Mac data path: {dataPath}; changing to: {correctPath}", 
                    StanzaData.Path,
                    path);
                StanzaData.Path = path;
            }
        }
        Directory.CreateDirectory(StanzaData.Path);
        DatabasePath = Path.Combine(StanzaData.Path, "stanza.db");
    }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
        var authenticationSettings = Configuration.GetSection("Authentication").Get<AuthenticationSettings>()!;
        services.AddSingleton(authenticationSettings);

        Log.Logger.Information("Authentication settings loaded: Type={Type}", authenticationSettings.Type);

        if (authenticationSettings.Type != AuthenticationType.None)
        {
            var authBuilder = services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = "JWT_OR_COOKIE";
                    options.DefaultSignInScheme = "JWT_OR_COOKIE";
                    if (authenticationSettings.Type == AuthenticationType.OpenIdConnect)
                    {
                        options.DefaultChallengeScheme = "OpenIdConnect";
                    }
                    else
                    {
                        options.DefaultChallengeScheme = "JWT_OR_COOKIE";
                    }
                })
                .AddJwtBearer(options =>
                {
                    var jwtSettings = Configuration.GetSection("Jwt").Get<JwtSettings>()!;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = jwtSettings.Issuer,
                        ValidateAudience = true,
                        ValidAudience = jwtSettings.Issuer,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings.Key))
                    };
                })
                .AddCookie(options =>
                {
                    // Configure login and logout paths
                    options.LoginPath = "/user/login";
                    options.LogoutPath = "/user/logout";

                    // Set the cookie to expire
                    options.ExpireTimeSpan = TimeSpan.FromDays(2);

                    // Set sliding expiration (optional)
                    options.SlidingExpiration = true;
                    
                    options.Events.OnRedirectToAccessDenied = context =>
                    {
                        context.Response.StatusCode = 401;
                        return Task.CompletedTask;
                    };
                })
                .AddPolicyScheme("JWT_OR_COOKIE", "JWT_OR_COOKIE", options => {
                    // Runs on each request
                    options.ForwardDefaultSelector = context =>
                    {
                        string authorization = context.Request.Headers[HeaderNames.Authorization];
                        // If the HTTP_AUTHORIZATION header exists and contains a Bearer token,
                        // use the Bearer authentication scheme. Otherwise use cookie.
                        if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                        {
                            return "Bearer";
                        }

                        return "Cookies";
                    };
                });
            
            if (authenticationSettings.Type == AuthenticationType.OpenIdConnect)
            {
                var openIdConnectSettings = Configuration.GetSection("OpenIdConnect").Get<OpenIdConnectSettings>();

                Log.Logger.Information("OpenID Connect settings: Authority={Authority}, ClientId={ClientId}", 
                    openIdConnectSettings!.Authority, openIdConnectSettings.ClientId);

                authBuilder.AddOpenIdConnect(options =>
                {
                    options.SignInScheme = "JWT_OR_COOKIE";
                    options.Authority = openIdConnectSettings.Authority;
                    options.ClientId = openIdConnectSettings.ClientId;
                    options.ClientSecret = openIdConnectSettings.ClientSecret;
                    options.ResponseType = "code";
                    options.GetClaimsFromUserInfoEndpoint = true;
                    options.Scope.Add("openid");
                    options.Scope.Add("profile");
                    options.Scope.Add("email");
                    options.RequireHttpsMetadata = true;
                    options.SaveTokens = true;
                    options.NonceCookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.None;
                    options.NonceCookie.SecurePolicy = CookieSecurePolicy.Always;
                    options.CorrelationCookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.None;
                    options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.Always;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        NameClaimTypeRetriever = (securityToken, _) =>
                        {
                            if (securityToken is not JwtSecurityToken jwtToken)
                            {
                                return "name";
                            }

                            if (jwtToken.Claims.Any(claim => claim.Type == "name"))
                            {
                                return "name";
                            }

                            if (jwtToken.Claims.Any(claim => claim.Type == "preferred_username"))
                            {
                                return "preferred_username";
                            }
                            
                            if (jwtToken.Claims.Any(claim => claim.Type == "email"))
                            {
                                return "email";
                            }

                            return "name";
                        },
                        ValidateIssuer = true,
                        RoleClaimType = "role",
                    };
                    
                    options.MapInboundClaims = false;
                    
                    options.Events.OnTokenValidated = async context =>
                    {
                        var accessToken = context.TokenEndpointResponse.AccessToken;
                        var handler = new JwtSecurityTokenHandler();
                        var jsonToken = handler.CanReadToken(accessToken) ? handler.ReadJwtToken(accessToken) : null;
                        var userInfo = context.Principal;
                        foreach (var claim in userInfo!.Claims)
                        {
                            Log.Debug($"OnTokenValidated claim type: {claim.Type} value: {claim.Value}");
                        }
                        await Task.Yield();
                    };

                    options.Events.OnTicketReceived = async context =>
                    {
                        var userInfo = context.Principal;
                        foreach (var claim in userInfo!.Claims)
                        {
                            Log.Debug($"OnTicketReceived claim type: {claim.Type} value: {claim.Value}");
                        }
                        context.ReturnUri = "/user/oidc-finish-login";
                        
                        await Task.Yield();
                    };
                });
            }
        }

        var loadBalanceSettingsConf = Configuration.GetSection("LoadBalance");
        var loadBalanceSettings = loadBalanceSettingsConf.Get<LoadBalanceSettings>()!;
        
        var mainUri = Configuration.GetValue<string>("mainUri");
        var workerUri = Configuration.GetValue<string>("workerUri");
        Log.Debug("mainUri: {mainUri} workerUri: {workerUri}", mainUri, workerUri);
        
        _isChildProcess = false;
        if (!string.IsNullOrEmpty(mainUri) && !string.IsNullOrEmpty(workerUri))
        {
            Uri mainNodeUri = new(mainUri);
            loadBalanceSettings = new LoadBalanceSettings()
            {
                Enabled = true,
                Role = LoadBalanceSettings.RoleType.Worker,
                MainNode = new LoadBalanceSettings.Node(mainNodeUri.Host, mainNodeUri.Port, mainUri),
                RedirectUri = workerUri
            };
            _isChildProcess = true;
            authenticationSettings.Type = AuthenticationType.None;
        }
        
        services.AddSingleton(loadBalanceSettings is {Enabled: true} ? loadBalanceSettings : new LoadBalanceSettings());
        _isWorkerNode = loadBalanceSettings is {
                // auth applies only to the main node
                Enabled: true, 
                Role: LoadBalanceSettings.RoleType.Worker, 
                MainNode: not null
            } 
            && authenticationSettings.Type == AuthenticationType.None;
        
        if (!_isWorkerNode)
        {
            services.AddHostedService<MigrationService>();
            
            var allowedAddresses = new List<string>();
            // Main node
            if (authenticationSettings.Type == AuthenticationType.OpenIdConnect)
            {
                var openIdConnectConf = Configuration.GetSection("OpenIdConnect");
                var openIdConnectSettings = openIdConnectConf.Get<OpenIdConnectSettings>();
                if (!string.IsNullOrEmpty(openIdConnectSettings?.Authority))
                {
                    Uri uri = new(openIdConnectSettings.Authority);
                    allowedAddresses.Add($"{uri.Scheme}://{uri.Host}:{uri.Port}");
                }
            }
            Log.Debug("main node CORS addresses: {@allowedAddresses}", allowedAddresses);
            services.AddCors(options =>
            {
                options.AddPolicy("WorkerCorsPolicy", policy =>
                {
                    policy
                        .WithMethods("GET")
                        .SetIsOriginAllowed(origin => origin is null
                            || (Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
                            || allowedAddresses.Contains(origin))
                        .AllowAnyHeader()
                        .AllowCredentials();
                });
            });
        }
        else if (loadBalanceSettings is {MainNode: not null})
        {
            var allowedMainHostsAddresses = AllowedMainAddresses(loadBalanceSettings);

            services.AddCors(options =>
            {
                options.AddPolicy("WorkerCorsPolicy", policy =>
                {
                    policy
                        .WithMethods("GET")
                        .SetIsOriginAllowed(origin =>
                            (Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
                            || allowedMainHostsAddresses.Contains(origin)
                        );
                });
            });
        }
        
        if (_isWorkerNode)
        {
            services.AddSignalR(hubOptions =>
                {
                    hubOptions.MaximumParallelInvocationsPerClient = 10;
                    hubOptions.MaximumReceiveMessageSize = 262144; // 256Kb
                })
                .AddHubOptions<ProjectHub>(options =>
                {
                    options.MaximumReceiveMessageSize = 8388608; // 8Mb
                })
                .AddNewtonsoftJsonProtocol(opt =>
                {
                    foreach (var jsonConverter in NewtonsoftConverters.AllConverters)
                    {
                        opt.PayloadSerializerSettings.Converters.Add(jsonConverter);
                    }

                    opt.PayloadSerializerSettings.Converters.Add(new AliasConverter());
                    opt.PayloadSerializerSettings.Converters.Add(new AliasDtoConverter());
                }).AddJsonProtocol(opt =>
                {
                    opt.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                });
        }
        else
        {
            services.AddSignalR(hubOptions =>
                {
                    hubOptions.MaximumParallelInvocationsPerClient = 10;
                    hubOptions.MaximumReceiveMessageSize = 262144; // 256Kb
                })    
                .AddHubOptions<ProjectHub>(options =>
                {
                    options.MaximumReceiveMessageSize = 8388608; // 8Mb
                })
                .AddNewtonsoftJsonProtocol(opt =>
                {
                    foreach (var jsonConverter in NewtonsoftConverters.AllConverters)
                    {
                        opt.PayloadSerializerSettings.Converters.Add(jsonConverter);
                    }

                    opt.PayloadSerializerSettings.Converters.Add(new AliasConverter());
                    opt.PayloadSerializerSettings.Converters.Add(new AliasDtoConverter());
                }).AddJsonProtocol(opt =>
                {
                    opt.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                });
        }
        
        services.AddControllers()
            .AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });

        services.AddIndexerProgressNotifications();

        services.ConfigureLocations(Configuration);
        
        services.AddDataAccessFacade();
        
        services.AddSingleton<IAppsettingsWriter, AppSettingsWriter>();
        services.AddSingleton<IStanzaSettingsWriter, StanzaSettingsWriter>();
        services.AddSingleton<IAuthenticationSettingsManager, AuthenticationSettingsManager>();
        
        if (!_isWorkerNode)
        {
            Log.Logger.Debug("dbPath: {DatabasePath}", DatabasePath);
            services.AddDbContext<StanzaDbContext>(options =>
                    options.UseSqlite($"Data Source={DatabasePath}"),
                ServiceLifetime.Scoped);
            services.AddScoped<TtmlImporter>();
            services.AddScoped<IUserManager, UserManager>();
            services.AddScoped<IUserAuthenticator, UserAuthenticator>();
            services.AddSingleton<ILoadBalanceSettingsManager, LoadBalanceMainNodeSettingsManager>();
            services.AddSingleton<IAliasSettingsManager, AliasSettingsManager>();
            services.AddSingleton<IExportLocationsSettingsManager, ExportLocationsSettingsManager>();
            services.AddSingleton<IFontSettingsManager, FontSettingsManager>();
            services.AddSingleton<ISpellingSettingsManager, SpellingSettingsManager>();
            services.AddSingleton<ITtsSettingsManager, TtsSettingsManager>();
            services.AddSingleton<IUserPreferencesSettingsManager, UserPreferencesSettingsManager>();
            services.AddSingleton<IAdminPasswordState, AdminPasswordState>();
            
            services.AddScoped<IOriginContext, OriginContext>();
            
            services.AddMediator(options => 
                options.ServiceLifetime = ServiceLifetime.Scoped);
            
            services.AddSingleton<ITimedTextSpeechOperations, TimedTextSpeechOperations>();
            services.AddSingleton<SpellCheck>();
            services.AddSingleton<IFontManager, FontManager>();
            
            services.AddScoped<IUndoRedoProvider, UndoRedoProvider>();
            
            services.AddSingleton<IVantageWorkflowSubmit, VantageWorkflowSubmit>();
            services.AddSingleton<IDirectoryIndexerService, DirectoryIndexerService>();
        }
        else
        {
            services.AddSingleton<ILoadBalanceSettingsManager, LoadBalanceWorkerNodeSettingsManager>();
        }
        
        // In production, the React files will be served from this directory
        services.AddSpaStaticFiles(configuration => { configuration.RootPath = "wwwroot"; });
        
        services.Configure<TtsSettings>(Configuration.GetSection("TtsCredentials"));
        services.Configure<SpeechmaticsSettings>(Configuration.GetSection("Speechmatics"));
        services.Configure<AvidSettings>(Configuration.GetSection("Avid"));
        services.Configure<UserPreferences>(Configuration.GetSection("UserPreferences"));

        services.AddSingleton<IBackupProjects, BackupProjects>();
        services.AddSingleton<ITtmlWrapperProvider, TtmlWrapperProvider>();
        
        services.Configure<List<ExportLocation>>(Configuration.GetSection("Export"));
        
        services.Configure<LongRunningOperationsSettings>(Configuration.GetSection("LongRunningOperations"));
        services.Configure<ContainerSettings>(Configuration.GetSection("Container"));
        services.Configure<EncodeSettings>(Configuration.GetSection("Encode"));
        services.Configure<OverlaySettings>(Configuration.GetSection("Overlay"));
        
        services.Configure<CacheSettings>(Configuration.GetSection("Cache"));
        services.Configure<List<string>>(Configuration.GetSection("Fonts"));

        services.Configure<JwtSettings>(Configuration.GetSection("Jwt"));
        services.Configure<LoadBalanceSettings>(Configuration.GetSection("LoadBalance"));
        
        services.Configure<Dictionary<string, SurroundChannelMapping>>(Configuration.GetSection("SurroundChannelMappings"));
        services.AddSingleton<SurroundChannelMapper>();

        services.AddSingleton<ILongRunningOperationsNotificator, LongRunningOperationsNotificator>();
        services.AddSingleton<ILongRunningOperationLocalQueue, LongRunningOperationLocalQueue>();
        services.AddSingleton<ILongRunningOperationsScheduler, LongRunningOperationsScheduler>(x =>
            ActivatorUtilities.CreateInstance<LongRunningOperationsScheduler>(x, new object[] { _isChildProcess }));
        services.AddSingleton<ILongRunningOperationsGateway, LongRunningOperationsGateway>();
        services.AddSingleton<ILongRunningOperationsReCreator, LongRunningOperationsReCreator>();
        services.AddSingleton<ManagerModelProvider>();
        services.AddSingleton<IManagerModelProviderWithLoadBalancing>(sp =>
            sp.GetRequiredService<ManagerModelProvider>());
        services.AddSingleton<IManagerModelProvider>(sp => sp.GetRequiredService<ManagerModelProvider>());
        services.AddSingleton<ILoadBalanceNodes, LoadBalanceNodes>();
        services.AddSingleton<ILoadBalancingConnector, LoadBalancingConnector>();
        services.AddSingleton<DibProperties>();

        var workersSettings = new WorkersSettings();
        var workersSettingsConf = Configuration.GetSection("Workers");
        workersSettingsConf.Bind(workersSettings);
        services.AddSingleton(workersSettings);

        var speechToTextSettings = new SpeechToTextSettings();
        var speechToTextSettingsConf = Configuration.GetSection("SpeechToText");
        speechToTextSettingsConf.Bind(speechToTextSettings);
        services.AddSingleton(speechToTextSettings);

        if (_isChildProcess)
        {
            services.AddSingleton<IProcessIsolationManager, WorkerProcessManager>();
        }
        else
        {
            services.AddSingleton<IProcessIsolationManager, NodeProcessManager>();
        }
        
        services.AddSingleton<NvidiaGpuTelemetryProvider>();

        services.AddSingleton<LongRunningOperationsWorker>();
        services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<LongRunningOperationsWorker>());
        
        services.AddSingleton<ILocationAliasesBroadcaster, LocationAliasesBroadcaster>();
        services.AddSingleton<IExportLocationsBroadcaster, ExportLocationsBroadcaster>();

        services.AddSingleton<IUserAuthorizer, UserAuthorizer>();
        
        services.AddSingleton<IIpAuthentication, IpAuthentication>();
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddHostedService<SessionWatchersNotifications>();
        
        services.AddSingleton<ILicenseProvider, LicenseProvider>();
        
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

        services.AddSingleton<ISettingsRestartState, SettingsRestartState>();

        services.AddControllersWithViews()
            .AddNewtonsoftJson(options =>
            {
                foreach (var jsonConverter in NewtonsoftConverters.AllConverters)
                {
                    options.SerializerSettings.Converters.Add(jsonConverter);
                }
            });
        
        // Register the Swagger generator, defining 1 or more Swagger documents
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new() { Title = "Stanza API", Version = "v1" });
            c.OperationFilter<SwaggerFileOperationFilter>();
        });

        if (Configuration.GetValue<bool>("EnableOpenTelemetry"))
        {
            services.AddOpenTelemetry().WithMetrics(metrics =>
            {
                metrics.AddProcessInstrumentation(); // provides metrics from the standard .NET memory manager
                metrics.AddMeter("Microsoft.AspNetCore.Hosting");
                metrics.AddMeter("Microsoft.AspNetCore.Server.Kestrel");
                metrics.AddView("http.server.request.duration",
                    new ExplicitBucketHistogramConfiguration
                    {
                        Boundaries = new[]
                            { 0, 0.005, 0.01, 0.025, 0.05, 0.075, 0.1, 0.25, 0.5, 0.75, 1, 2.5, 5, 7.5, 10 }
                    });
            
                metrics.AddPrometheusExporter();
            });
        }

        services.AddSingleton<Func<List<Alias>>>(sp =>
        {
            var aliasesMonitor = sp.GetRequiredService<IOptionsMonitor<List<AliasWrapper>>>();

            return () =>
            {
                var aliases = aliasesMonitor.CurrentValue.ConvertAll(AliasWrapper.Unwrap);
                
                aliases.Add(new PhysicalAlias { Name = "builtin", Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Hidden = true });
                aliases.Add(new PhysicalAlias { Name = "builtin2", Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Hidden = true });

                return aliases;
            };
        });
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(
        IApplicationBuilder app, 
        IWebHostEnvironment env,
        ILogger<Startup> logger,
        ILogger<DibLogger> dibLogger,
        IServiceProvider serviceProvider,
        ILicenseProvider licenseProvider,
        IOptionsMonitor<List<ExportLocation>> exportSettings,
        IHostApplicationLifetime lifetime,
        // Including the ILoadBalancingConnector in Configure is necessary for construction, which we don't otherwise need.
        ILoadBalancingConnector loadBalancingConnector,
        LoadBalanceSettings? loadBalanceSettings, 
        AuthenticationSettings authenticationSettings)
    {
#pragma warning disable CS0618
        licenseProvider.WaitForLicenseLoad(TimeSpan.FromSeconds(1));
#pragma warning restore CS0618

        logger.LogInformation(_isWorkerNode
            ? "This node works as Worker. Some Stanza features will be disabled."
            : "This node works as full Stanza instance. All features available.");
        
        if (Configuration.GetValue<bool>("EnableOpenTelemetry"))
        {
            app.UseOpenTelemetryPrometheusScrapingEndpoint();
        }
        
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        
        if (Configuration.GetValue<bool>("RequireHttps"))
        {
            app.UseHsts();
            app.UseHttpsRedirection();
        }
        
        app.UseRouting();

        app.UseCookiePolicy(new CookiePolicyOptions
        {
            MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None
        });
        
        app.UseCors("WorkerCorsPolicy");
        
        var authentication = authenticationSettings.Type;
        
        logger.LogInformation("Authentication: {AuthenticationType}", authentication);
        if (authentication != AuthenticationType.None)
        {
            app.UseAuthentication();
            app.UseAuthorization();

            if (!_isWorkerNode && !_isChildProcess)
            {
                app.Use(async (ctx, next) =>
                {
                    var userAuthenticator = ctx.RequestServices.GetRequiredService<IUserAuthenticator>();
                    if ((ctx.User.Identity?.IsAuthenticated) ?? false)
                    {
                        // An OpenID Connect user is added to Users by oidc-finish-login.
                        if (ctx.Request.Path != "/user/oidc-finish-login" && !userAuthenticator.BuiltInUserExists(ctx.User.Identity.Name))
                        {
                            try
                            {
                                await ctx.SignOutAsync();
                            }
                            catch (Exception)
                            {
                                // This is important to catch since the framework depends on exceptions from sign out to work correctly.
                                //
                                // Otherwise, UseAuthentication appears to never be finished in this iteration of the call chain preventing
                                //  the request from being finished. As a result other requests will 404
                                //  even though they are configured correctly.
                            }
                        }
                    }

                    await next();
                });
            }
        }
        
        #pragma warning disable
        if (loadBalanceSettings is { Enabled: true })
        {
            _ = Task.Run(async () =>
            {
                var startedSource = new TaskCompletionSource();
                lifetime.ApplicationStarted.Register(() => startedSource.SetResult());
                await startedSource.Task.WaitAsync(CancellationToken.None);

                if (_isWorkerNode)
                {
                    var redirectUri = loadBalanceSettings.RedirectUri;
                    if (!_isChildProcess && string.IsNullOrEmpty(redirectUri))
                    {
                        var serverAddressesFeature = app.ServerFeatures.Get<IServerAddressesFeature>()!;
                        redirectUri = serverAddressesFeature.Addresses.First();
                        Log.Debug("Assuming worker URI: {uri}", redirectUri);
                    }
                    
                    try
                    {
                        loadBalancingConnector.ConnectWithMainNode(_isChildProcess, redirectUri); 
                    }
                    catch (ArgumentNullException)
                    {
                        Log.Error("Cannot find main node. Startup aborted.");
                        lifetime.StopApplication();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("{0} - Startup aborted.", ex.Message);
                        lifetime.StopApplication();
                        throw;
                    }
                }
                else
                {
                    loadBalancingConnector.ConnectWithWorkers();
                }
            });
        }
        #pragma warning restore
        
        if (!_isWorkerNode)
        {
            using var scope = serviceProvider.CreateScope();
            var exportLocation = exportSettings.CurrentValue.FirstOrDefault(exportLocation => exportLocation.Name == "Default");
            if (exportLocation is {Path: {} exportPath} && !string.IsNullOrWhiteSpace(exportPath))
            {
                if (!exportPath.StartsWith("\\\\"))
                {
                    try
                    {
                        Directory.CreateDirectory(exportPath);
                    }
                    catch (Exception e)
                    {
                        Log.Logger.Error(e, "Couldn't create export location path {path}: {msg} {trace}",
                            exportPath, e.Message, e.StackTrace);
                    }
                }
            }
            else
            {
                var updater = scope.ServiceProvider.GetService<IExportLocationsSettingsManager>();
                updater?.AddOrUpdateDefaultExportLocation(
                    Path.Combine(StanzaData.Path, "export"), 50, "{ProjectName}_export");    
            }

            using var dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
            
            dbContext.Database.EnsureCreated();
            var conn = dbContext.Database.GetDbConnection();
            conn.Open();   
            using var cmd = conn.CreateCommand();
            
            // enable Write Ahead Logging and synchronous mode
            cmd.CommandText = "PRAGMA journal_mode;";
            var journalMode = cmd.ExecuteScalar();
            if (journalMode?.ToString() != "wal")
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }
            cmd.CommandText = "PRAGMA synchronous;";
            var synchronous = cmd.ExecuteScalar();
            if (synchronous?.ToString() != "1")
            {
                cmd.CommandText = "PRAGMA synchronous=1;";
                cmd.ExecuteNonQuery();
            }

            //Migration **testing** purposes
            //to turn it on just add on command: -migrate-db down.
            var migrateDb = Configuration.GetValue<string>("migrate-db");
            if (!string.IsNullOrEmpty(migrateDb))
            {
                if (migrateDb == "down")
                {
                    MigrationService.MigrateDown(logger, dbContext);
                    Environment.Exit(0);
                }
            }
        }
        
        app.UseDefaultFiles();
        app.UseSpaStaticFiles();
        
        if (_isChildProcess)
        {
            StartupExtensions.InitDib();
            Logger.Initialize(dibLogger);
            DibLogger.SetupDibLogging();
        }

        if (!_isChildProcess)
        {
            var workersSettingsConf = Configuration.GetSection("Workers");
            var workersSettings = workersSettingsConf.Get<WorkersSettings>()!;
            if (workersSettings.UseReverseProxy)
            {
                var route = _isWorkerNode ? "/link" : "/play";
                app.MapWhen(httpContext => httpContext.Request.Path.Value!.StartsWith(route), builder =>
                {
                    builder.UseMiddleware<ReverseProxyMiddleware>();
                });
            }
        }

        app.UseEndpoints(endpoints =>
        {
            if (_isChildProcess)
            {
                endpoints.MapControllerRoute(
                    "Play",
                    "/play/{controller=Play}");
                endpoints.MapControllerRoute(
                    "Link",
                    "/api/{controller=Link}");
                endpoints.MapControllerRoute(
                    "Operations",
                    "/api/{controller=Operations}");
                endpoints.MapHub<ManagerHub>("/hubs/manager");
                endpoints.MapHub<ExportHub>("/hubs/export");
            }
            else if (_isWorkerNode)
            {
                endpoints.MapControllerRoute(
                    "Play",
                    "/api/{controller=Play}");
                endpoints.MapControllerRoute(
                    "Link",
                    "/api/{controller=Link}");
                endpoints.MapControllerRoute(
                    "Operations",
                    "/api/{controller=Operations}");
                endpoints.MapHub<ManagerHub>("/hubs/manager");
                endpoints.MapHub<ExportHub>("/hubs/export");
                endpoints.MapHub<WorkerSettingsHub>("/hubs/settings");
                
                var mainNode = loadBalanceSettings!.MainNode!.RedirectUri;
                endpoints.MapGet("/index.html", () =>
                {
                    return Results.Redirect(mainNode);
                });
            }
            else
            {
                if (authentication != AuthenticationType.None)
                {
                    endpoints.MapControllers().RequireAuthorization();
                    endpoints.MapHub<ProjectHub>("/hubs/projects").RequireAuthorization();
                    endpoints.MapHub<FileBrowserHub>("/hubs/file-browser").RequireAuthorization();
                    endpoints.MapHub<LanguageHub>("/hubs/language").RequireAuthorization();    
                    endpoints.MapHub<LicenseHub>("/hubs/license").RequireAuthorization();
                    endpoints.MapHub<SessionsHub>("/hubs/sessions").RequireAuthorization();
                    endpoints.MapHub<SettingsHub>("hubs/settings").RequireAuthorization();
                    endpoints.MapHub<ManagerHub>("/hubs/manager").RequireAuthorization();
                    endpoints.MapHub<UserHub>("/hubs/users").RequireAuthorization();
                    endpoints.MapHub<ExportHub>("/hubs/export").RequireAuthorization();
                }
                else
                {
                    endpoints.MapControllers();
                    endpoints.MapHub<ProjectHub>("/hubs/projects");
                    endpoints.MapHub<FileBrowserHub>("/hubs/file-browser");
                    endpoints.MapHub<LanguageHub>("/hubs/language");
                    endpoints.MapHub<LicenseHub>("/hubs/license");
                    endpoints.MapHub<SessionsHub>("/hubs/sessions");
                    endpoints.MapHub<SettingsHub>("/hubs/settings");
                    endpoints.MapHub<ManagerHub>("/hubs/manager");
                    endpoints.MapHub<UserHub>("/hubs/users");
                    endpoints.MapHub<ExportHub>("/hubs/export");
                }
            }
        });
        
        app.Use(async (context, next) =>
        {
            if (authentication != AuthenticationType.None && context.User.Identity is { IsAuthenticated: false })
            {
                await context.ChallengeAsync();
                return;
            }
            
            await next();
        });
        
        app.UseSwagger();

        app.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/swagger/v1/swagger.json", "Stanza API V1");
            c.EnableTryItOutByDefault();
        });

        app.UseSpa(spa =>
        {
            spa.Options.DefaultPageStaticFileOptions = new StaticFileOptions
            {
                OnPrepareResponse = context =>
                {
                    if (context.File.Name == "index.html")
                    {
                        context.Context.Response.Headers.Append("Cache-Control", "no-cache, no-store");
                        context.Context.Response.Headers.Append("Expires", "-1");
                    }
                }
            };
            // To learn more about options for serving an Angular SPA from ASP.NET Core,
            // see https://go.microsoft.com/fwlink/?linkid=864501
            // In development mode, requests are proxied to the dev server.

            if (env.IsDevelopment())
            {
                spa.UseProxyToSpaDevelopmentServer("http://localhost:8190");
            }
        });
    }

    internal static string[] AllowedMainAddresses(LoadBalanceSettings settings)
    {
        var allowedMainHostsAddresses = new List<string>
        {
            settings.MainNode!.RedirectUri!.TrimEnd('/'),
            settings.MainNode!.RedirectUri!.Replace("http", "https").TrimEnd('/') // reverse proxy could use https
        };
        foreach (var worker in settings.WorkersNodes)
        {
            allowedMainHostsAddresses.Add(worker.RedirectUri!.TrimEnd('/'));
            allowedMainHostsAddresses.Add(worker.RedirectUri!.Replace("http", "https").TrimEnd('/')); // reverse proxy could use https
        }

        return allowedMainHostsAddresses.Distinct().ToArray();
    }
}
