/*
 * Builds the service container and the request pipeline for the recording Web API.
 * ConfigureServices picks the database context from the stored service configuration, runs
 * migrations and seeding, and reads the JWT signing key from the settings row. It also starts the
 * conversion thread manager and registers authentication, privilege policies, MVC, Swagger and, in
 * multi-port mode, the proxy services. Configure then orders the middleware: error handling,
 * rewriting of locale-prefixed API paths to /api, authentication, scheduled jobs, routing,
 * authorization, request counting, SPA and localization, endpoints and a JSON 404 fallback. The
 * static locale arrays and the lazily compiled regex are shared by both phases.
 */
using Horizon.Recording.Common;
using Horizon.Recording.MP4Parser;
using Horizon.Recording.WebAPI.Authorization;
using Horizon.Recording.WebAPI.Conversion;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.EventCounter;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Rbac;
using Horizon.Recording.WebAPI.Runtime;
using static Horizon.Recording.WebAPI.Scheduler.SchedulerCore;
using Horizon.Recording.WebAPI.Services;
using Horizon.Recording.WebAPI.Services.RBAC;
using Horizon.Recording.WebAPI.SpaExtensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using FluentScheduler;
using Microsoft.AspNetCore.SpaServices.AngularCli;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Orchestrator;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.Routing;
using System.Threading;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI
{
    /// <summary>
    /// The host builds this with its configuration and calls ConfigureServices before Configure, so
    /// database migration and key loading finish before the pipeline is built.
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Read only for the MVC collection-size limit and the form value-count limit, each falling
        /// back to 1024 when the key is absent.
        /// </summary>
        public IConfiguration Configuration { get; }

        // The addresses a ClusterPeer request may connect to, resolved and checked by its caller.
        public static readonly HttpRequestOptionsKey<System.Net.IPAddress[]> ClusterPeerAddresses = new("ClusterPeerAddresses");

        // SPA regex patterns for all the supported locales to strip them from the API requests when they occur. 
        // Two distinct sets: SpaLocales uses ISO 639-1 + script codes (zh-Hans / zh-Hant);
        // CultureLocales uses BCP 47 (zh-CN / zh-TW) for request localization.
        private static readonly string[] SpaLocales =
            new[] { "en", "de", "es", "fr", "ja", "ko", "zh-Hans", "zh-Hant" };

        /// <summary>
        /// The first entry, en, becomes the default request culture in production, so it must stay
        /// first.
        /// </summary>
        private static readonly string[] CultureLocales =
            new[] { "en", "de", "es", "fr", "ja", "ko", "zh-CN", "zh-TW" };

        /// <summary>
        /// Both spellings of the Chinese locales must be matched; Distinct drops the six codes the
        /// two arrays share, leaving 10 path segments.
        /// </summary>
        private static readonly string[] AllLocalePathSegments =
            SpaLocales.Concat(CultureLocales).Distinct().ToArray();

        /// <summary>
        /// Built on first use, with each code escaped before joining. It matches a path whose first
        /// segment is a locale code followed by /api, and captures whatever follows /api in rest.
        /// For example, /zh-Hant/api/users gives rest=/users and /EN/api gives no rest. /en/apix
        /// does not match, because rest must start with / or be absent.
        /// </summary>
        private static readonly Lazy<Regex> LocaleApiRegexLazy = new(() =>
            new Regex(
                $@"^/({string.Join("|", AllLocalePathSegments.Select(Regex.Escape))})/api(?<rest>/.*)?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));

        private static Regex LocaleApiRegex => LocaleApiRegexLazy.Value;

        /// <summary>
        /// Returns true when ex or any exception in its InnerException chain is a DbException, and
        /// false for null. The production error handler uses it to answer 503 instead of 500.
        /// </summary>
        internal static bool IsDatabaseException(Exception ex)
        {
            // Walk the InnerException chain and check if any exception is a DbException
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is DbException)
                    return true;
            }
            return false;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Enable Memory Cache
            services.AddMemoryCache();

            // Register HttpClient factory for ClusterPeer (cross-peer Cluster/Node API calls). It
            // connects only to the addresses the request carries in ClusterPeerAddresses, so a name
            // that resolves anew after the caller's check cannot lead it elsewhere, and it follows
            // no redirect; TLS still checks the certificate against the URL's host name.
            services.AddHttpClient("ClusterPeer").ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectCallback = async (context, cancellationToken) =>
                {
                    // The caller's checked address list replaces DNS resolution here; only the
                    // port is taken from the URL's endpoint.
                    context.InitialRequestMessage.Options.TryGetValue(ClusterPeerAddresses, out var addresses);
                    // NoDelay turns off Nagle batching so small API requests are sent at once.
                    var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // Given an address array, ConnectAsync tries the addresses in turn until
                        // one accepts the connection.
                        await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken);
                        // ownsSocket: true makes disposing the returned stream close the socket
                        // too.
                        return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        // A failed or cancelled connect disposes the socket here, because no
                        // stream has taken ownership of it yet.
                        socket.Dispose();
                        throw;
                    }
                }
            });

            // ProxyTargetActionFilter is added as a global filter, so it runs for every controller
            // action. JSON bodies use Newtonsoft with camelCase property names.
            services.AddControllersWithViews(options => options.Filters.Add<ProxyTargetActionFilter>())
                .AddNewtonsoftJson(opts =>
                {
                    opts.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                });

            // Register localized SPA static files; the user's language is read from the current
            // request.
            services.AddHttpContextAccessor();
            // The SPA build under dist is served per locale using the ISO script codes, not the
            // BCP 47 culture names.
            services.AddLocalizedSpaStaticFiles(SpaLocales, "dist");

            NLog.LogManager.GetCurrentClassLogger().Info("Instantiating Database.");
            // Database choice comes from the service's own configuration store, not from
            // IConfiguration.
            var serviceSettings = ServiceConfiguration.GetConfig();

            // Every branch registers the context under AppDBContext, so consumers always resolve
            // that type. SQLite and Local use the base class directly; a DBType matching no case
            // registers no context.
            switch (serviceSettings.DBType)
            {
                case Models.ServiceSettings.DatabaseType.SQLite:
                case Models.ServiceSettings.DatabaseType.Local:
                    services.AddDbContext<AppDBContext>();
                    break;
                case Models.ServiceSettings.DatabaseType.PostgreSQL:
                    services.AddDbContext<AppDBContext, PostGreSQLDBContext>();
                    break;
                case Models.ServiceSettings.DatabaseType.MSSQL:
                    services.AddDbContext<AppDBContext, MSSQLDBContext>();

                    // MSSQL default: append Encrypt=False to a connection string that sets no
                    // Encrypt of its own, so an administrator's setting stands. Stored encrypted.
                    var currentConStr = ConnectionStringProtection.GetPlainConnectionString(serviceSettings);
                    // Example: "Server=db;Database=rec" is saved as
                    // "Server=db;Database=rec;Encrypt=False".
                    const string encryptSuffix = ";Encrypt=False";
                    // The key check also keeps the append from repeating on every start. The
                    // config is re-encrypted and saved only when the suffix was actually added.
                    if (!new System.Data.Common.DbConnectionStringBuilder { ConnectionString = currentConStr }.ContainsKey("Encrypt"))
                    {
                        var updatedConStr = currentConStr + encryptSuffix;
                        ConnectionStringProtection.SetEncryptedConnectionString(serviceSettings, updatedConStr);
                        ServiceConfiguration.SaveConfig(serviceSettings);
                    }
                    break;
            }

            // Filled from the stored service settings below and captured by the JWT bearer options
            // lambda.
            var TokenKey = "";

            // Execute database migrations and seed the database
            using (var dbContext = DBHelpers.GetDBContext())
            {
                // Migrations run on a context created outside the DI container, because the
                // container is not built yet.
                NLog.LogManager.GetCurrentClassLogger().Info("Database Migrations returned: {0}", dbContext.DoDatabaseMigration());

                NLog.LogManager.GetCurrentClassLogger().Info("Seeding Database (if required)");
                // A seed failure is logged and rethrown, so startup stops instead of running
                // against a half-seeded database.
                try
                {
                    dbContext.SeedDatabase();
                }
                catch (Exception ex)
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex, "Database seed failed.");
                    throw;
                }
                // Persists whatever the seeding added before the settings row is read back.
                dbContext.SaveChanges();

                // The signing key comes from the first ServiceSettings row, so tokens are
                // validated against the key stored in the database.
                TokenKey = dbContext.ServiceSettings.FirstOrDefault().JWTTokenKey;

                NLog.LogManager.GetCurrentClassLogger().Info("Database connection prepared.");

                var dbConfig = new DBConfiguration(dbContext);

                NLog.LogManager.GetCurrentClassLogger().Info("Creating Conversion Thread Manager");
                // The thread count is stored in SharedObjects before the manager task starts.
                var conversionCount = dbConfig.GetDbConfigSync().ConversionThreadCount;
                SharedObjects.ConversionThreadCount = conversionCount;
                // Task.Run starts the manager on the thread pool without awaiting it; the task is
                // kept in SharedObjects.
                SharedObjects.ConversionManagerTask = Task.Run(() => ConversionThreadManager.Run());
            }

            // Authentication
            services.AddAuthentication(x =>
            {
                // JWT bearer is both the default authenticate and challenge scheme; the Cookies
                // scheme added below is used only when named.
                x.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                x.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            }).AddJwtBearer(x =>
            {
                // SaveToken keeps the raw token in the authentication properties after validation.
                x.SaveToken = true;
                // Issuer and audience must equal these exact strings. The key is the UTF-8 bytes
                // of TokenKey. A zero ClockSkew means a token is rejected as soon as its expiry
                // passes, with no grace period.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = "HorizonSessionRecording",
                    ValidAudience = "Everyone",
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(TokenKey)),
                    ClockSkew = TimeSpan.Zero
                };
            }).AddCookie("Cookies");

            // Registers the custom authorization policies:
            //   1. `MachineOnly` — the role-based policy used by the capture-machine endpoints.
            //   2. One policy per `PrivilegePolicy` in `PolicyDefinitions.All` — each builds a
            //      `PrivilegesRequirement` carrying the endpoint's required privileges.
            services.AddAuthorization(options =>
            {
                // MachineOnly succeeds only for principals carrying the Machine role claim.
                options.AddPolicy("MachineOnly", v => v.RequireRole("Machine"));

                // foreach gives each lambda its own policy variable, so every policy keeps its own
                // privilege set.
                foreach (PrivilegePolicy policy in PolicyDefinitions.All)
                {
                    options.AddPolicy(policy.Name, builder =>
                        builder.Requirements.Add(new PrivilegesRequirement(policy.Privileges)));
                }
            });

            // Registering it as IAuthorizationHandler lets the authorization service consult it
            // for each policy evaluation.
            services.AddTransient<IAuthorizationHandler, PrivilegeHandler>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IRbacService, RbacService>();
            services.AddMvc(options =>
                {
                    // Raises or lowers how many elements model binding accepts in one bound
                    // collection.
                    options.MaxModelBindingCollectionSize = Configuration.GetValue("MVCMaxModelBindingCollectionSize", 1024);
                }).AddDataAnnotationsLocalization(options =>
                {
                    // Validation messages for every model type come from the single shared
                    // Resource type.
                    options.DataAnnotationLocalizerProvider = (type, factory) => factory.Create(typeof(Resource));
                });

            // FormOptions (Request form) is a constant throughout the application and is used for parsing such as duraiton => Microsoft has this hard-limited to 1024. Ticket #530
            services.Configure<FormOptions>(x =>
            {
                // Caps how many form values a single request may carry.
                x.ValueCountLimit = Configuration.GetValue("FormOptionsFormValueCountLimit", 1024);
            });

            services.AddControllers();
            // Register the Swagger generator, defining one or more Swagger documents
            services.AddSwaggerGen(c =>
            {
                // One document, v1, which the development-only Swagger UI endpoint below points
                // at.
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "Horizon Recording API", Version = "v1" });
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = SecuritySchemeType.Http,
                    Scheme = "bearer",
                    BearerFormat = "JWT",
                    In = ParameterLocation.Header,
                    Description = "Enter your JWT token in the format: Bearer <token>"
                });
                // Applies the Bearer scheme to every operation; the empty array means no scopes
                // are required.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            }
                        },
                        Array.Empty<string>()
                    }
                });
                // Full type names are used, with the '+' of nested types turned into '.', so
                // same-named classes in different namespaces get distinct schema ids.
                c.CustomSchemaIds(type => type.FullName?.Replace('+', '.'));
            });

            // Read again from the configuration store, after any MSSQL connection-string save
            // above.
            var serviceConfiguration = ServiceConfiguration.GetConfig();
            if (serviceConfiguration.MultiPortEnabled)
            {
                NLog.LogManager.GetCurrentClassLogger().Info(
                    "Multi-port mode enabled — registering ProxyPathRegistry, ServerOrchestrator, and ProxyService. AgentPort={0}, AdminPort={1}, InternalPort={2}.",
                    serviceConfiguration.AgentPort, serviceConfiguration.AdminPort, serviceConfiguration.InternalPort);
                // These are registered only when multi-port mode is on, which is why Configure
                // resolves ProxyPathRegistry behind the same flag. ProxyService runs as a hosted
                // service started by the host.
                services.AddSingleton<ProxyPathRegistry>();
                services.AddSingleton<ServerOrchestrator>();
                services.AddHostedService<ProxyService>();
            }
            else
            {
                NLog.LogManager.GetCurrentClassLogger().Debug(
                    "Multi-port mode disabled — skipping ProxyService registration. Single-port AgentPort={0}.",
                    serviceConfiguration.AgentPort);
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The developer exception page and Swagger are enabled only in development.
            if (env.IsDevelopment())
            {
                NLog.LogManager.GetCurrentClassLogger().Info("==Development Mode Enabled.==");
                app.UseDeveloperExceptionPage();

                // Enable middleware to serve generated Swagger as a JSON endpoint.
                app.UseSwagger();
                // Enable middleware to serve swagger-ui.
                app.UseSwaggerUI(c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "Horizon Recording API V1");
                });
            }
            else
            {
                NLog.LogManager.GetCurrentClassLogger().Info("==Production Mode Enabled.==");
                // HSTS tells browsers to use HTTPS only; it is applied outside development.
                app.UseHsts();

                // Global exception handling middleware to catch unhandled exceptions in production
                app.Use(async (context, next) =>
                {
                    // Exceptions from all middleware and endpoints registered after this point are
                    // caught here and not rethrown.
                    try
                    {
                        await next();
                    }
                    catch (Exception ex)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Error(ex,
                            "Unhandled exception for {0}", context.Request.Path.Value);

                        // Once headers have gone out the status cannot change. The exception is
                        // then only logged and the partial response stands.
                        if (!context.Response.HasStarted)
                        {
                            // Clear drops any headers and buffered body set by the failed handler
                            // before the JSON error is written.
                            context.Response.Clear();
                            context.Response.ContentType = "application/json";
                            // A DbException wrapped inside another exception still yields 503,
                            // because the whole inner chain is searched.
                            int statusCode = IsDatabaseException(ex) ? 503 : 500;
                            context.Response.StatusCode = statusCode;

                            // The body carries the status, a fixed message, the path and the trace
                            // id, but no exception text.
                            var errorResponse = new
                            {
                                status = statusCode,
                                error = statusCode == 503 ? "ServiceUnavailable" : "InternalServerError",
                                message = "An error occurred processing your request.",
                                path = context.Request.Path.Value,
                                traceId = context.TraceIdentifier
                            };

                            var json = System.Text.Json.JsonSerializer.Serialize(errorResponse,
                                new System.Text.Json.JsonSerializerOptions
                                {
                                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                                });

                            await context.Response.WriteAsync(json);
                        }
                    }
                });
            }

            // Set the API routes to always use /api path
            app.Use(async (ctx, next) =>
            {
                // Runs before static files, routing and endpoints, so controllers only ever see
                // /api routes. Example: /de/api/users becomes /api/users and /fr/api becomes /api.
                // The query string is not part of Path and is left unchanged.
                var path = ctx.Request.Path.Value;
                if (!string.IsNullOrEmpty(path))
                {
                    var match = LocaleApiRegex.Match(path);

                    if (match.Success)
                    {
                        // rest is absent when the path ends at /api, giving the bare /api path.
                        var rest = match.Groups["rest"].Success ? match.Groups["rest"].Value : string.Empty;

                        ctx.Request.Path = "/api" + rest;
                    }
                }
                await next();
            });

            app.UseHttpsRedirection();
            app.UseStaticFiles();
            app.UseAuthentication();

            // Scheduled jobs get the scope factory so each job can create its own scope for scoped
            // services.
            var scopeFactory = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>();

            // Initialize FluentScheduler jobs
            JobManager.Initialize(new MyRegistry(scopeFactory));

            // Routing selects the endpoint that the authorization middleware then checks.
            app.UseRouting();

            // Must sit between UseRouting and UseEndpoints so it sees the selected endpoint's
            // policies.
            app.UseAuthorization();

            // Counts only requests that reach this point. Requests answered earlier, such as
            // served static files or failed authorization, are not counted.
            app.Use(async (context, next) =>
            {
                var requestPath = context.Request.Path.Value;
                NLog.LogManager.GetCurrentClassLogger().Trace(
                    "Incoming request for: {0}", requestPath);
                RecordingServerEventCounter.Log.AddRequest();
                await next();
            });

            var localizeOptions = app.ApplicationServices.GetService<IOptions<RequestLocalizationOptions>>().Value;

            if (env.IsDevelopment())
            {
                // In development every non-/api path is sent to the Angular CLI dev server,
                // started with the npm script start from ClientApp.
                app.MapWhen(x => !x.Request.Path.Value.StartsWith("/api"), builder =>
                {
                    builder.UseSpa(spa =>
                    {
                        spa.Options.SourcePath = "ClientApp";
                        spa.UseAngularCliServer("start");
                    });
                });
            }
            else
            {
                // Use localized SPA static files for production
                app.UseLocalizedSpaStaticFiles("index.html");

                // In production the request culture is taken from the Accept-Language header only,
                // limited to the supported cultures.
                var availableCultures = new RequestLocalizationOptions
                {
                    DefaultRequestCulture = new RequestCulture(CultureLocales[0])
                }
                .AddSupportedCultures(CultureLocales)
                .AddSupportedUICultures(CultureLocales);

                // Clear/disable all of the list of culture providers and insert 'AcceptLanguageHeaderRequestCultureProvider'
                availableCultures.RequestCultureProviders.Clear();
                // Example: Accept-Language zh-TW selects zh-TW, while an unsupported language such
                // as pt falls back to the default en.
                availableCultures.RequestCultureProviders.Add(new AcceptLanguageHeaderRequestCultureProvider());

                app.UseRequestLocalization(availableCultures);
            }

            app.UseEndpoints(endpoints =>
            {
                // Attribute-routed controllers are mapped first, then the conventional
                // controller/action/id route.
                endpoints.MapControllers();
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller}/{action=Index}/{id?}");
            });

            var multiPortConfig = ServiceConfiguration.GetConfig();

            // Startup diagnostic: only meaningful (and only queried) when multi-port mode is on.
            if (multiPortConfig.MultiPortEnabled)
            {
                // Guarded by the same flag as the registration, because GetRequiredService throws
                // when ProxyPathRegistry was never registered.
                var registry = app.ApplicationServices.GetRequiredService<ProxyPathRegistry>();
                // Force population now so the log line reflects the route set built above.
                registry.Populate(app.ApplicationServices.GetServices<EndpointDataSource>());
                var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>().CreateLogger("Orchestrator.ProxyPathRegistry");
                logger.LogInformation(
                    "ProxyPathRegistry populated with {RouteCount} ProxyTarget route pattern(s) (multi-port: AgentPort={AgentPort}, AdminPort={AdminPort}, InternalPort={InternalPort}).",
                    registry.Count,
                    multiPortConfig.AgentPort, multiPortConfig.AdminPort, multiPortConfig.InternalPort);
            }

            // Custom JSON 404 handler for unmatched routes
            app.Use(async (context, next) =>
            {
                // This is registered after UseEndpoints, so it is reached only when no endpoint
                // matched. next() then ends at the host's terminal middleware, which leaves a 404.
                await next();

                // Leaves any response that has already begun untouched.
                if (context.Response.HasStarted)
                    return;

                if (context.Response.StatusCode == StatusCodes.Status404NotFound)
                {
                    var requestPath = context.Request.Path.Value;

                    // Don't intercept Swagger UI or its static assets.
                    if (requestPath.StartsWith("/swagger", StringComparison.OrdinalIgnoreCase))
                        return;

                    context.Response.ContentType = "application/json";
                    var traceId = context.TraceIdentifier;
                    // The localizer is resolved per request. When it or the NotFound key is
                    // missing, the English text below is used.
                    var localizer = context.RequestServices.GetService(typeof(IStringLocalizer<Resource>)) as IStringLocalizer<Resource>;
                    var localizedMessage = localizer != null && !localizer["NotFound"].ResourceNotFound
                        ? localizer["NotFound"].Value
                        : "The requested resource was not found.";

                    var errorResponse = new
                    {
                        status = StatusCodes.Status404NotFound,
                        error = "NotFound",
                        message = localizedMessage,
                        path = requestPath,
                        traceId = traceId
                    };

                    // The same camelCase System.Text.Json shape as the production error handler,
                    // so clients parse both the same way.
                    var json = System.Text.Json.JsonSerializer.Serialize(errorResponse,
                        new System.Text.Json.JsonSerializerOptions
                        {
                            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                        });

                    await context.Response.WriteAsync(json);
                }
            });
        }
    }

}
