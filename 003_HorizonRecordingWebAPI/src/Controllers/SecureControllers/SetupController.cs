using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Npgsql;
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels;
using Horizon.Recording.WebAPI.Runtime;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Localize;
using Microsoft.Extensions.Localization;
using Orchestrator;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Horizon.Recording.WebAPI.ViewModels.Authentication;
using ServiceSettings = Horizon.Recording.WebAPI.Models.ServiceSettings;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    /// <summary>
    /// Reports back information about the services setting up 
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class SetupController : ControllerBase
    {
        // Ceiling on how long we'll wait on a sibling frontend when fetching its
        // ServiceSettings for ImportRemoteConfig. If the sibling isn't answering
        // within this window, we return 502 and let the user try again.
        private const int ClusterPeerTimeoutSeconds = 30;

        // Media type of the body posted to the sibling frontend.
        private const string JsonMediaType = "application/json";

        // Path the sibling endpoint lives at.
        private const string AnonServiceConfigPath = "api/AnonServiceConfiguration";

        private AppDBContext _context;

        private IStringLocalizer<Resource> _localize;
        private readonly IHttpClientFactory _httpClientFactory;

        public SetupController(AppDBContext context,
            IStringLocalizer<Resource> localize,
            IHttpClientFactory httpClientFactory
            )
        {
            this._context = context;
            _localize = localize;
            this._httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Forwards a read-only ServiceSettings request from this frontend to a
        /// sibling frontend over its /api/AnonServiceConfiguration endpoint, posting
        /// the credentials supplied by the caller.
        ///
        /// This endpoint is already [Authorize]d to SERVICE_SETTINGS users, and we
        /// additionally refuse URLs that aren't https or that resolve to loopback
        /// or link-local addresses.
        /// </summary>
        [HttpPost("ImportRemoteConfig")]
        public async Task<ActionResult<ServiceSettingsViewModel>> ImportRemoteConfig([FromBody] RemoteServerConfigurationRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.ServerUrl))
            {
                return BadRequest();
            }

            // Only the host and port of the supplied URL are used; the endpoint path is
            // fixed here. https is the only scheme we'll forward to.
            if (!Uri.TryCreate(request.ServerUrl.Trim(), UriKind.Absolute, out Uri? peerUri)
                || !string.Equals(peerUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn("ImportRemoteConfig rejected invalid or disallowed server URL: {0}", request.ServerUrl);
                return BadRequest(_localize["ImportRemoteConfigInvalidUrl"].Value);
            }

            // SSRF guard: an authenticated admin crafting `https://127.0.0.1:<adminPort>`
            // would otherwise make this host POST credentials to its own admin API.
            // Resolve the peer and reject any address that's loopback (IPv4 127.0.0.0/8
            // or IPv6 ::1) or link-local (IPv4 169.254.0.0/16 — which includes the
            // cloud-metadata IP 169.254.169.254 — and IPv6 fe80::/10). LAN
            // addresses are intentionally allowed.
            IPAddress[] peerAddresses;
            try
            {
                peerAddresses = await Dns.GetHostAddressesAsync(peerUri.Host);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "ImportRemoteConfig rejected: DNS resolution failed for {0}", peerUri.Host);
                return BadRequest(_localize["ImportRemoteConfigInvalidUrl"].Value);
            }

            // An empty address list is treated as a rejection too. One disallowed address among
            // several is enough to refuse the host, since the HTTP client may connect to any of
            // them.
            if (peerAddresses.Length == 0
                || peerAddresses.Any(ip => IPAddress.IsLoopback(ip) || IsLinkLocal(ip)))
            {
                Log.Warn("ImportRemoteConfig rejected: {0} resolves to a disallowed address.", peerUri.Host);
                return BadRequest(_localize["ImportRemoteConfigInvalidUrl"].Value);
            }

            // The outgoing URL is rebuilt from host and port alone, so any path, query or
            // user-info in ServerUrl is dropped and the sibling endpoint path is always the fixed
            // one appended below.
            var remoteBase = $"https://{peerUri.Host}:{peerUri.Port}";

            var body = JsonConvert.SerializeObject(new LoginViewModel
            {
                username = request.Username,
                password = request.Password
            });

            var client = _httpClientFactory.CreateClient("ClusterPeer");
            // Timeout is set on every client the factory creates, so each request gets the 30
            // second ceiling whatever the named client's registration says.
            client.Timeout = TimeSpan.FromSeconds(ClusterPeerTimeoutSeconds);

            using var content = new StringContent(body, Encoding.UTF8, JsonMediaType);
            // The ClusterPeer client connects only to the addresses checked above and follows no
            // redirect, so the credentials go to a checked address alone.
            using var peerRequest = new HttpRequestMessage(HttpMethod.Post, remoteBase + "/" + AnonServiceConfigPath) { Content = content };
            peerRequest.Options.Set(Startup.ClusterPeerAddresses, peerAddresses);

            try
            {
                using var response = await client.SendAsync(peerRequest);
                var json = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    Log.Warn("Remote config import from {0} returned HTTP {1}: {2}", remoteBase, (int)response.StatusCode, json);
                    // The sibling's status code and body are relayed to the caller as they are, so
                    // a 401 from bad credentials reaches the admin console as a 401.
                    return StatusCode((int)response.StatusCode, json);
                }

                // An empty or null body from the sibling is passed through to the caller
                // unchanged rather than inventing a default here.
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
                {
                    return Ok(null);
                }

                // The sibling's JSON is parsed into the view model before it is returned, so
                // unknown fields are dropped. Malformed JSON throws and lands in the catch below
                // as a 502.
                return Ok(JsonConvert.DeserializeObject<ServiceSettingsViewModel>(json));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Remote config import from {0} failed", remoteBase);
                return StatusCode(StatusCodes.Status502BadGateway);
            }
        }

        /// <summary>
        /// Runs the setup tasks with the configuration given
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SetupTaskResponse> Post([FromBody] SetupConfiguration value)
        {
            // The audit row is saved before any validation, so every attempt is recorded,
            // including ones rejected by the port checks.
            string? auditUser = User.FindFirstValue(ClaimTypes.NameIdentifier);

            // Log the start of the Audit trail for this activity
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.SettingsMigration,
                AuditType = "AuditSetupMigration",
                UserName = auditUser
            });

            await _context.SaveChangesAsync();

            ServiceSettings CurrentConfig = ServiceConfiguration.GetConfig();
            DBConfiguration CurrentDB = new DBConfiguration(_context);
            DBServiceSettings CurrentDBConfig = await CurrentDB.GetDbConfig();

            SetupTaskResponse SetupResponse = new SetupTaskResponse();

            bool portNeedsApply = false;
            if (value.PortSettings != null)
            {
                // Port validation runs first. A failure returns before storage, database or
                // cluster-key work starts, and every other action is marked not attempted.
                var (portFailure, redirectPort, needsApply) = await ValidatePortSettings(value.PortSettings);
                SetupResponse.RedirectPort = redirectPort;
                portNeedsApply = needsApply;
                if (portFailure != null && !portFailure.Result)
                {
                    SetupResponse.PortAction = portFailure;
                    SetupResponse.Result = false;
                    SetupResponse.StorageAction = new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"].Value
                    };
                    SetupResponse.DatabaseAction = new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"].Value
                    };
                    SetupResponse.ClusterKeyAction = new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"].Value
                    };
                    return SetupResponse;
                }

                // Here PortAction is either null, which means apply later, or the no-change
                // success. The later port step runs only while it is still null.
                SetupResponse.PortAction = portFailure;
            }

            try
            {
                // The folder comparison ignores case, so changing only the capitalisation counts
                // as no change and nothing is moved.
                if (CurrentDBConfig.RecordingsFolder.ToLower() != value.StorageLocation.ToLower())
                {
                    // We are changing folders, check if there are any active sessions
                    int OpenSessions = await _context.Sessions.Where(x => x.ObjectState != SessionState.Finished).CountAsync();
                    int OpenRecordings = await _context.Recordings.Where(x => x.ObjectState != RecordingState.Finalised).CountAsync();

                    // A folder move is refused while any session is not Finished or any recording
                    // is not Finalised, because those may still be writing to the old folder.
                    if (OpenSessions + OpenRecordings > 0)
                    {
                        SetupResponse.StorageAction = new ActionResponse { Result = false, ErrorReason = String.Format(_localize["MigrationFailureActiveRecordings"], OpenSessions, OpenRecordings) };
                    }
                    else
                    {
                        // Trailing newlines are stripped one at a time before the path is tested
                        // and saved. A carriage return or trailing spaces are left as they are.
                        while (value.StorageLocation.EndsWith("\n"))
                        {
                            value.StorageLocation = value.StorageLocation.Remove(value.StorageLocation.Length - 1);
                        }

                        // Folder change required, test the provided directory
                        bool test_destination = ControllerHelpers.TestRecordingDirectoryPath(value.StorageLocation);
                        if (test_destination)
                        {
                            SetupResponse.StorageAction = new ActionResponse { Result = true, ErrorReason = _localize["MigrationSuccess"] };
                            CurrentDBConfig.RecordingsFolder = value.StorageLocation;
                            // The new folder is saved to the current database straight away. If
                            // the database is also migrating, it is written again into the target
                            // further down.
                            await CurrentDB.SaveDbConfig(CurrentDBConfig);

                        }
                        else
                        {
                            SetupResponse.StorageAction = new ActionResponse { Result = false, ErrorReason = _localize["MigrationPathError"] };
                        }
                    }

                }
                else
                {
                    SetupResponse.StorageAction = new ActionResponse { Result = true, ErrorReason = _localize["MigrationSuccessNoChanges"] };
                }
            }
            catch ( Exception ex )
            {
                // Any exception in the storage step replaces the whole response. The earlier port
                // outcome and redirect port are carried over so the caller still sees them.
                SetupResponse = new SetupTaskResponse
                {
                    Result = false,
                    DatabaseAction = new ActionResponse 
                    { 
                        Result = false, 
                        ErrorReason = _localize["MigrationFailureNotAttempted"]
                    },
                    StorageAction = new ActionResponse
                    {
                        Result = false, 
                        ErrorReason = ex.Message
                    },
                    ClusterKeyAction = new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"]
                    },
                    PortAction = SetupResponse.PortAction ?? new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"]
                    },
                    RedirectPort = SetupResponse.RedirectPort
                };
                return SetupResponse;
            }

            // If our storage migration has failed we should stop at this point
            if (!SetupResponse.StorageAction.Result)
            {
                SetupResponse.DatabaseAction = new ActionResponse
                {
                    ErrorReason = _localize["MigrationFailureNotAttempted"],
                    Result = false
                };
                SetupResponse.ClusterKeyAction = new ActionResponse
                {
                    Result = false,
                    ErrorReason = _localize["MigrationFailureNotAttempted"]
                };
                if (SetupResponse.PortAction == null)
                {
                    SetupResponse.PortAction = new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"]
                    };
                }
                return SetupResponse;
            }

            // Work out if this is an existing installation by checking if there is an existing database connection string
            string currentConnectionString = ConnectionStringProtection.GetPlainConnectionString(CurrentConfig);
            // An empty connection string means "keep the current database", so the stored type
            // applies rather than the posted dbType.
            ServiceSettings.DatabaseType effectiveDbType = string.IsNullOrEmpty(value.ConnectionString)
                ? CurrentConfig.DBType
                : value.dbType;

            // A migration is needed only when a connection string is supplied and either it or the
            // type differs from what is stored. Posting back the current values is a no-op.
            bool databaseMigrationNeeded = !string.IsNullOrEmpty(value.ConnectionString)
                && (value.ConnectionString != currentConnectionString || value.dbType != CurrentConfig.DBType);

            // Without a database change, keep reporting the stored non-local database type.
            if (!databaseMigrationNeeded && effectiveDbType == ServiceSettings.DatabaseType.Local && CurrentConfig.DBType != ServiceSettings.DatabaseType.Local)
            {
                effectiveDbType = CurrentConfig.DBType;
            }

            bool databaseMigrationStarted = false;
            // The cluster key targets the new type when migrating and the effective current type
            // otherwise.
            var clusterTargetDbType = databaseMigrationNeeded ? value.dbType : effectiveDbType;
            bool clusterMetadataSupplied = SetupClusterKeyHelper.RequiresSharedDatabaseSetupFields(value, clusterTargetDbType, databaseMigrationNeeded);
            bool clusterPreflightPassed = true;

            if (clusterMetadataSupplied)
            {
                var missingMetadataResponse = SetupClusterKeyHelper.ValidateSharedDatabaseSetupMetadata(value, _localize);
                // A non-null result from the metadata check means fields are missing. The cluster
                // step fails and a pending migration is marked not attempted, before anything has
                // started.
                if (missingMetadataResponse != null)
                {
                    clusterPreflightPassed = false;
                    SetupResponse.ClusterKeyAction = missingMetadataResponse;

                    if (databaseMigrationNeeded)
                    {
                        SetupResponse.DatabaseAction = new ActionResponse
                        {
                            Result = false,
                            ErrorReason = _localize["MigrationFailureNotAttempted"]
                        };
                    }
                }
            }

            // For a shared database with a chosen mode, the migration flag has to be raised before
            // the preflight, because the preflight may need the new connection.
            if (clusterPreflightPassed && clusterTargetDbType != ServiceSettings.DatabaseType.Local && value.DatabaseMode.HasValue)
            {
                if (databaseMigrationNeeded)
                {
                    // Trailing newlines are stripped from the connection string before the
                    // migration starts with it.
                    while (value.ConnectionString.EndsWith("\n"))
                    {
                        value.ConnectionString = value.ConnectionString.Remove(value.ConnectionString.Length - 1);
                    }
                    SharedObjects.StartDatabaseMigration(value.ConnectionString);
                    databaseMigrationStarted = true;
                }

                // The preflight result replaces the earlier pass flag. A failure blocks the
                // database copy below, but a migration already started is still stopped further
                // down.
                var clusterPreflight = SetupClusterKeyHelper.PreflightSharedDatabaseClusterKey(value, clusterTargetDbType, _localize, databaseMigrationNeeded);
                clusterPreflightPassed = clusterPreflight.Result;

                if (!clusterPreflightPassed)
                {
                    SetupResponse.ClusterKeyAction = clusterPreflight;

                    if (databaseMigrationNeeded)
                    {
                        SetupResponse.DatabaseAction = new ActionResponse
                        {
                            Result = false,
                            ErrorReason = _localize["MigrationFailureNotAttempted"]
                        };
                    }
                }
            }
            if (!databaseMigrationNeeded)
            {
                SetupResponse.DatabaseAction = new ActionResponse
                {
                    Result = true,
                    ErrorReason = _localize["MigrationSuccessNoChanges"]
                };
            }
            // This is a new database migration
            else if (clusterPreflightPassed)
            {
                // The migration is started here only if the shared-database branch above did not
                // already start it, for example for a Local target or when no DatabaseMode was
                // posted.
                if (!databaseMigrationStarted)
                {
                    while (value.ConnectionString.EndsWith("\n"))
                    {
                        value.ConnectionString = value.ConnectionString.Remove(value.ConnectionString.Length - 1);
                    }
                    SharedObjects.StartDatabaseMigration(value.ConnectionString);
                    databaseMigrationStarted = true;
                }

                try
                {
                    using (AppDBContext targetContext = DBHelpers.GetMigrationDBContext(value.dbType))
                    {
                        // The target schema is brought up to date before any rows are copied into
                        // it.
                        NLog.LogManager.GetCurrentClassLogger().Info("Performing Migrations in target context: {0}", targetContext.DoDatabaseMigration());

                        // Copy the ServiceSettings to the target database if there is none
                        if (targetContext.ServiceSettings.Count() <= 0)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Info("Migrating local db configuration as the context is empty");
                            // First() throws if the current database has no settings row. The
                            // outer catch then reports it as a database failure.
                            var originalConfig = _context.ServiceSettings.First();
                            var migratedConfig = new DB.ServiceSettings
                            {
                                platformVersion = originalConfig.platformVersion,
                                ServiceConfigJson = originalConfig.ServiceConfigJson,
                                version = originalConfig.version,
                                ConfigGuid = originalConfig.ConfigGuid,
                                JWTTokenKey = originalConfig.JWTTokenKey,
                                RecordingKey = originalConfig.RecordingKey
                            };

                            // Restoring Keys must retain the recovery setup in the newly migrated database,
                            // otherwise the new instance will advertise an active recovery key after adoption.
                            if (value.DatabaseMode != DatabaseSetupMode.NewDatabase)
                            {
                                migratedConfig.KeyRecoveryKdfSalt = originalConfig.KeyRecoveryKdfSalt;
                                migratedConfig.KeyRecoveryWrappedSalt = originalConfig.KeyRecoveryWrappedSalt;
                                migratedConfig.KeyRecoveryVersion = originalConfig.KeyRecoveryVersion;
                            }

                            targetContext.ServiceSettings.Add(migratedConfig);
                            targetContext.SaveChanges();
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Info("Existing configuration in the target database is being retained");
                        }

                        // Copy users to the target database if and only if there are no users currently on the system
                        if (targetContext.LocalUsers.Count() <= 0)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Info("Migrating local db users as the context is empty");
                            foreach (var user in _context.LocalUsers)
                            {
                                // New User objects are built with only the listed fields, so
                                // identifiers are assigned by the target rather than copied.
                                DB.User NewUser = new ();
                                NewUser.UserName = user.UserName;
                                NewUser.Password = user.Password;
                                NewUser.BuiltIn = user.BuiltIn;
                                NewUser.Description = user.Description;
                                NewUser.IsAdmin = user.IsAdmin;
                                targetContext.LocalUsers.Add(NewUser);
                            }
                            targetContext.SaveChanges();
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Info("Existing configuration in the target database is being retained");
                        }

                        // Copy token objects to the target database if and only if there are no tokens currently on the system
                        if (targetContext.AuthTokens.Count() <= 0)
                        {
                            foreach (var token in _context.AuthTokens)
                            {
                                // Tokens are saved one at a time so a single failing row is logged
                                // and skipped without aborting the rest. The failed Add is let go
                                // of, so it does not fail later saves too.
                                try
                                {
                                    targetContext.AuthTokens.Add(new TokenObject { LogonType = token.LogonType, Name = token.Name, RefreshToken = token.RefreshToken, Registered = token.Registered, UserJWT = token.UserJWT });
                                    targetContext.SaveChanges();
                                }
                                catch (Exception ex)
                                {
                                    targetContext.ChangeTracker.Clear();
                                    NLog.LogManager.GetCurrentClassLogger().Error("Failed to migrate token to destination database: {0}", ex.ToString());
                                }
                            }
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Warn("Existing auth tokens exist, no migration will take place");
                        }

                        // Copy machines to the target database if and only if there are no machines currently on the system
                        if (targetContext.Machines.Count() <= 0)
                        {
                            // Machines are copied row by row with per-row error logging, the same
                            // way as tokens.
                            foreach (var machine in _context.Machines)
                            {
                                try
                                {
                                    targetContext.Machines.Add(new Machine { IsTemplate = machine.IsTemplate, LastSeen = machine.LastSeen, Name = machine.Name, RefreshToken = machine.RefreshToken, HorizonVersion = machine.HorizonVersion, Version = machine.Version });
                                    targetContext.SaveChanges();
                                }
                                catch (Exception ex)
                                {
                                    targetContext.ChangeTracker.Clear();
                                    NLog.LogManager.GetCurrentClassLogger().Error("Failed to migrate machines to destination database: {0}", ex.ToString());
                                }
                            }
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Warn("Existing auth tokens exist, no migration will take place");
                        }


                        // Copy the recordings folder last as we may overwrite it
                        DBConfiguration dbSettings = new DBConfiguration(targetContext);
                        var dbConfig = await dbSettings.GetDbConfig();
                        dbConfig.RecordingsFolder = value.StorageLocation;
                        await dbSettings.SaveDbConfig(dbConfig);

                        NLog.LogManager.GetCurrentClassLogger().Info("Migrated storage location to new database: {0}", value.StorageLocation);

                        int UserCount = targetContext.LocalUsers.Count();
                        int ConfigCount = targetContext.ServiceSettings.Count();

                        NLog.LogManager.GetCurrentClassLogger().Info("New Target count {0} - {1}", UserCount, ConfigCount);

                        SetupResponse.DatabaseAction = new ActionResponse { Result = true, ErrorReason = _localize["MigrationSuccess"] };
                    }
                }
                catch(Exception ex)
                {
                    SetupResponse.DatabaseAction = new ActionResponse { Result = false, ErrorReason = ex.Message };
                }
            }

            if (!clusterPreflightPassed)
            {
                SetupResponse.ClusterKeyAction ??= new ActionResponse
                {
                    Result = false,
                    ErrorReason = _localize["MigrationFailureNotAttempted"]
                };
            }
            else if (!databaseMigrationNeeded)
            {
                SetupResponse.ClusterKeyAction = new ActionResponse
                {
                    Result = true,
                    ErrorReason = _localize["MigrationSuccessNoChanges"]
                };
            }
            else if (SetupResponse.DatabaseAction.Result)
            {
                var effectiveClusterDbType = databaseMigrationNeeded ? value.dbType : effectiveDbType;

                // Local migration is a special case: no shared cluster key is persisted for shared connectivity.
                if (databaseMigrationNeeded && value.dbType == ServiceSettings.DatabaseType.Local)
                {
                    // The connection string is encrypted after the revert, with the local key the
                    // next start reads it with; it is saved only when the revert succeeded.
                    SetupResponse.ClusterKeyAction = SetupClusterKeyHelper.RevertToLocalClusterKey(_localize);
                    if (SetupResponse.ClusterKeyAction.Result)
                    {
                        CurrentConfig.DBType = value.dbType;
                        ConnectionStringProtection.SetEncryptedConnectionString(CurrentConfig, value.ConnectionString);
                        ServiceConfiguration.SaveConfig(CurrentConfig);
                    }
                }
                else
                {
                    SetupResponse.ClusterKeyAction = SetupClusterKeyHelper.ApplySharedDatabaseClusterKey(value, effectiveClusterDbType, _localize, databaseMigrationNeeded, out bool requiresRestart);

                    // The connection settings are only saved when the database changed.
                    if (SetupResponse.ClusterKeyAction.Result && databaseMigrationNeeded)
                    {
                        CurrentConfig.DBType = value.dbType;
                        ConnectionStringProtection.SetEncryptedConnectionString(CurrentConfig, value.ConnectionString);
                        ServiceConfiguration.SaveConfig(CurrentConfig);
                    }
                }
            }
            else
            {
                SetupResponse.ClusterKeyAction = new ActionResponse
                {
                    Result = false,
                    ErrorReason = _localize["MigrationFailureNotAttempted"]
                };
            }

            // A database copy that succeeded is still reported as failed when the cluster key did
            // not apply, because the service would not switch to the new database.
            if (databaseMigrationNeeded
                && SetupResponse.DatabaseAction.Result
                && SetupResponse.ClusterKeyAction != null
                && !SetupResponse.ClusterKeyAction.Result)
            {
                SetupResponse.DatabaseAction = new ActionResponse
                {
                    Result = false,
                    ErrorReason = _localize["MigrationFailureClusterKeySetup"]
                };
            }

            // The migration flag is cleared whenever it was raised, including after preflight or
            // copy failures.
            if (databaseMigrationStarted)
            {
                SharedObjects.StopDatabaseMigration();
            }

            SetupResponse.Result = SetupResponse.StorageAction.Result && SetupResponse.DatabaseAction.Result && SetupResponse.ClusterKeyAction.Result;

            // A restart is requested only for a successful database switch. A successful port
            // apply below adds its own reason for one.
            SetupResponse.RequiresRestart = databaseMigrationNeeded && SetupResponse.Result;

            // Port settings are only persisted when the rest of the setup succeeded - otherwise
            // we would risk committing ports while operator actions remained unfinished.
            if (value.PortSettings != null && SetupResponse.PortAction == null)
            {
                if (!SetupResponse.Result)
                {
                    SetupResponse.PortAction = new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["MigrationFailureNotAttempted"]
                    };
                }
                else if (portNeedsApply)
                {
                    SetupResponse.PortAction = ApplyPortSettings(value.PortSettings);
                    SetupResponse.Result = SetupResponse.Result && SetupResponse.PortAction.Result;
                    SetupResponse.RequiresRestart = SetupResponse.RequiresRestart || SetupResponse.PortAction.Result;
                }
            }

            if (SetupResponse.Result && SetupResponse.RequiresRestart)
            {
                // The restart is scheduled five seconds out so this response can reach the client
                // before the service goes down.
                FluentScheduler.JobManager.AddJob(
                    new Scheduler.SchedulerCore.ServiceRestartJob(),
                    (s) => s.ToRunNow().DelayFor(5).Seconds());
            }

            return SetupResponse;
        }

        /// <summary>
        /// Guards user-initiated port changes: agent-port changes require an acknowledgement and are
        /// rejected while any session or recording is in flight. Returns a failing action response,
        /// a successful one when nothing changes, or <c>null</c> when the proposed values are safe to
        /// apply, plus the redirect port and whether the values need to be applied.
        /// </summary>
        private async Task<(ActionResponse? Failure, int RedirectPort, bool NeedsApply)> ValidatePortSettings(PortSettingsViewModel proposed)
        {
            // The agent port is checked in every mode. Admin and internal ports are only checked
            // in multi-port mode.
            if (proposed.AgentPort < 1 || proposed.AgentPort > 65535)
            {
                return (new ActionResponse { Result = false, ErrorReason = string.Format(_localize["PortOutOfRangeError"], "Agent port") }, 0, false);
            }

            var currentConfig = ServiceConfiguration.GetConfig();

            // In single-port mode the admin/internal values are unused - mirror the current stored
            // values so they don't change on save.
            if (!proposed.MultiPortEnabled)
            {
                // This writes into the caller's object, so ApplyPortSettings later saves these
                // mirrored values back unchanged.
                proposed.AdminPort = currentConfig.AdminPort;
                proposed.InternalPort = currentConfig.InternalPort;
            }
            else
            {
                if (proposed.AdminPort < 1 || proposed.AdminPort > 65535)
                {
                    return (new ActionResponse { Result = false, ErrorReason = string.Format(_localize["PortOutOfRangeError"], "Admin port") }, 0, false);
                }
                if (proposed.InternalPort < 1 || proposed.InternalPort > 65535)
                {
                    return (new ActionResponse { Result = false, ErrorReason = string.Format(_localize["PortOutOfRangeError"], "Internal port") }, 0, false);
                }

                // In multi-port mode all three ports must be distinct, for example agent 443 with
                // admin 443 is rejected.
                if (proposed.AgentPort == proposed.AdminPort
                    || proposed.AgentPort == proposed.InternalPort
                    || proposed.AdminPort == proposed.InternalPort)
                {
                    return (new ActionResponse { Result = false, ErrorReason = _localize["PortValuesMustBeUniqueError"] }, 0, false);
                }
            }

            // The UI should reconnect on the admin port in multi-port mode and on the agent port
            // otherwise.
            int redirectPort = proposed.MultiPortEnabled ? proposed.AdminPort : proposed.AgentPort;

            // A no-op save (all four values match what's currently stored) never needs the agent-port
            // acknowledgement or session/recording guards — just succeed. `needsApply: false` mirrors
            // that: nothing's actually changing, so `ApplyPortSettings` should not run.
            bool unchanged = currentConfig.MultiPortEnabled == proposed.MultiPortEnabled
                && currentConfig.AgentPort == proposed.AgentPort
                && currentConfig.AdminPort == proposed.AdminPort
                && currentConfig.InternalPort == proposed.InternalPort;
            // When nothing changes, a success result is returned. The caller stores it as
            // PortAction, which stops the apply step.
            if (unchanged)
            {
                return (new ActionResponse { Result = true, ErrorReason = _localize["MigrationSuccessNoChanges"] }, redirectPort, false);
            }

            // Agent-port change is the only path that guards against destroying in-flight sessions;
            // admin/internal changes simply require a restart.
            if (currentConfig.AgentPort != proposed.AgentPort)
            {
                int activeSessions = await _context.Sessions.Where(x => x.ObjectState != SessionState.Finished).CountAsync();
                int activeRecordings = await _context.Recordings.Where(x => x.ObjectState != RecordingState.Finalised).CountAsync();

                if (activeSessions + activeRecordings > 0)
                {
                    Log.Info("Rejected port save: AgentPort change {0}→{1} denied — {2} active session(s), {3} active recording(s) in progress.",
                        currentConfig.AgentPort, proposed.AgentPort, activeSessions, activeRecordings);
                    return (new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["AgentPortChangeActiveRecordingsError"].Value
                    }, redirectPort, false);
                }

                // The active-work check comes before the acknowledgement check, so acknowledging
                // cannot override in-flight sessions or recordings.
                if (!proposed.Acknowledge)
                {
                    Log.Info("Rejected port save: AgentPort change {0}→{1} requires Acknowledge.",
                        currentConfig.AgentPort, proposed.AgentPort);
                    return (new ActionResponse
                    {
                        Result = false,
                        ErrorReason = _localize["AgentPortChangeRequiresAcknowledgement"].Value
                    }, redirectPort, false);
                }
            }

            // Catch ports that are being listened on by something else before we commit.
            string? portError = PortAvailabilityHelper.ValidateProposedPortSettings(proposed, currentConfig);
            if (portError != null)
            {
                return (new ActionResponse { Result = false, ErrorReason = portError }, redirectPort, false);
            }

            return (null, redirectPort, needsApply: true);
        }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private static bool IsLinkLocal(IPAddress ip)
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                return b[0] == 169 && b[1] == 254;
            }
            // Any other address family, including IPv4-mapped IPv6, is not treated as link-local
            // here.
            return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ip.IsIPv6LinkLocal;
        }

        /// <summary>
        /// Persists the port + multi-port settings the user entered through the setup wizard. Reads the
        /// existing configuration first so only the four port-related fields are changed.
        /// </summary>
        private ActionResponse ApplyPortSettings(PortSettingsViewModel proposed)
        {
            // The config is read fresh so other settings saved earlier in this request, such as
            // the database connection, are kept.
            var current = ServiceConfiguration.GetConfig();

            Log.Info("Persisting port configuration via setup. MultiPortEnabled {0}→{1}, AgentPort {2}→{3}, AdminPort {4}→{5}, InternalPort {6}→{7}",
                current.MultiPortEnabled, proposed.MultiPortEnabled,
                current.AgentPort, proposed.AgentPort,
                current.AdminPort, proposed.AdminPort,
                current.InternalPort, proposed.InternalPort);

            current.MultiPortEnabled = proposed.MultiPortEnabled;
            current.AgentPort = proposed.AgentPort;
            current.AdminPort = proposed.AdminPort;
            current.InternalPort = proposed.InternalPort;

            ServiceConfiguration.SaveConfig(current);

            return new ActionResponse { Result = true, ErrorReason = _localize["MigrationSuccess"] };
        }
    }
}
