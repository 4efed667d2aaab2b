/*
 * Starts the recording web API, either as a Windows service or as a console process, after
 * preparing its configuration and encryption. Main logs host details and, outside a debugger,
 * moves to the working directory set by the directory helper. It then loads the configuration,
 * runs encryption setup and, for databases other than SQLite, bootstrap provisioning and a secret
 * migration. Any command-line arguments go to handleArgs, which can change settings, test the
 * database, reset users or write diagnostics, and most of its commands end the process. Otherwise
 * Main builds a generic host whose Kestrel server uses HTTPS with a self-signed certificate from
 * ValidateCertificatePath, runs it until shutdown, and then waits for background conversion work.
 * State shared with the rest of the service (the host, the stopping flag and the restart flag)
 * lives in SharedObjects.
 */
using Horizon.Recording.WebAPI.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using NLog.Web;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Runtime;

namespace Horizon.Recording.WebAPI
{
    public class Program
    {
        /// <summary>
        /// Returns the folder of the running executable with a trailing separator. For example, an
        /// executable at C:\App\svc.exe gives "C:\App\", so callers can append a file name
        /// directly.
        /// </summary>
        public static string GetWorkingDirectory()
        {
            return System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Counts processes that share this process's name, so a count above one means another copy
        /// is running, such as the installed service. In that case it exits with -1 before any
        /// configuration-changing command can run.
        /// </summary>
        private static void IsSingular()
        {
            string ProcessString = Process.GetCurrentProcess().ProcessName;
            if (Process.GetProcessesByName(ProcessString).Count() > 1)
            {
                Console.WriteLine("Another instance of this process is running, ensure you have stopped and disabled the service before attempting to make changes");
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Returns true only if the provider reports it can connect and the ServiceSettings table
        /// has at least one row. Every failure, including a thrown connection error, is printed and
        /// turned into false. An audit entry is written only when one of the flags is set.
        /// SetDBConnection takes precedence if both are set.
        /// </summary>
        private static bool TestDB(bool SetDBConnection = false, bool TestDBConnection = false)
        {
            try
            {
                Models.ServiceSettings Settings = ServiceConfiguration.GetConfig();
                Console.WriteLine($"DbType: {Settings.DBType.ToString()}");
                using (AppDBContext DbContext = DBHelpers.GetDBContext())
                {
                    if (!DbContext.Database.CanConnect())
                    {
                        throw new Exception("Could not validate database connection via CanConnect()");
                    }

                    // An empty settings table counts as a failure, so a reachable but
                    // uninitialised database does not pass the test.
                    if (DbContext.ServiceSettings.Count() > 0)
                    {
                        Console.WriteLine($"Success: Connected to database with provider: {DbContext.Database.ProviderName}");
                        if (SetDBConnection)
                        {
                            DbContext.AuditTrail.Add(new DB.AuditItem { Time = DateTime.UtcNow, EventType = DB.AuditType.Download, AuditType = "AuditCMDSetDBConnection", AffectedObject = Environment.MachineName, UserName = Environment.UserName }); DbContext.SaveChanges();
                        }
                        else if (TestDBConnection)
                        {
                            DbContext.AuditTrail.Add(new DB.AuditItem { Time = DateTime.UtcNow, EventType = DB.AuditType.Download, AuditType = "AuditCMDTestDBConnection", AffectedObject = Environment.MachineName, UserName = Environment.UserName }); DbContext.SaveChanges();
                        }
                    }
                    else
                    {
                        throw new Exception("Failed: Could not enumerate database settings");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An Exception occurred while validating database configuration: {ex.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Walks the arguments in order, and several commands can appear in one call. Value-taking
        /// commands consume the next argument by advancing i. Each command that changes something
        /// sets ConfigModified, and the process then exits after the loop instead of starting the
        /// host. Exit codes: 0 for help, unsupported arguments and completed changes; -1 for a
        /// failed test or another running instance; -2 for an exception inside a command.
        /// </summary>
        private static void handleArgs(string[] args)
        {
            bool ConfigModified = false;
            Models.ServiceSettings CurrentConfig = ServiceConfiguration.GetConfig();
            // A separate object built from the current values, so edits from several arguments
            // accumulate here. CurrentConfig keeps the loaded values for the revert in
            // --setdbstring. For example, "--SetDBType PostgreSQL --SetDBString x" saves the type
            // first, then saves both together.
            Models.ServiceSettings Settings = new Models.ServiceSettings
            {
                ConnectionStringIsEncrypted = CurrentConfig.ConnectionStringIsEncrypted,
                ConnectionStringUsesDpapi = CurrentConfig.ConnectionStringUsesDpapi,
                DBConnectionString = CurrentConfig.DBConnectionString,
                DBType = CurrentConfig.DBType,
                DeadSessionTimeoutMinutes = CurrentConfig.DeadSessionTimeoutMinutes,
                AgentPort = CurrentConfig.AgentPort,
                MultiPortEnabled = CurrentConfig.MultiPortEnabled,
                AdminPort = CurrentConfig.AdminPort,
                InternalPort = CurrentConfig.InternalPort,
            };
            for (int i = 0; i <= args.Length - 1; i++)
            {
                NLog.LogManager.GetCurrentClassLogger().Info("Parsing Argument: {0} - Requested by {1}", args[i], Environment.UserName);
                // --console stops argument processing but does not exit. Commands placed before it
                // still run, and if any of them set ConfigModified the exit after the loop still
                // happens.
                if (args[i].ToLower() == "--console")
                {
                    break;
                }
                else if (args[i].ToLower() == "--?" || args[i].ToLower() == "/?")
                {
                    Console.WriteLine("Usage:");
                    Console.WriteLine("");
                    Console.WriteLine("Set Database Type with ONE of the following:");
                    Console.WriteLine("--SetDBType MSSQL");
                    Console.WriteLine("--SetDBType PostgreSQL");
                    Console.WriteLine("--SetDBType SQLite");
                    Console.WriteLine("");
                    Console.WriteLine("Set database connection string:");
                    Console.WriteLine("--SetDBString \"Data Source=Local.db\"");
                    Console.WriteLine("");
                    Console.WriteLine("Test database connection:");
                    Console.WriteLine("--TestDB");
                    Console.WriteLine("");
                    Console.WriteLine("Reset Local User Accounts and Passwords:");
                    Console.WriteLine("--ResetUsers");
                    Console.WriteLine("");
                    Console.WriteLine("Output diagnostics file:");
                    Console.WriteLine("--Output");
                    Console.WriteLine("");
                    Environment.Exit(0);
                }
                else if (args[i].ToLower().StartsWith("--setdbtype"))
                {
                    try
                    {
                        IsSingular();
                        i++;
                        string TypeString = args[i];
                        // Parsing ignores case, so "postgresql" maps to PostgreSQL. Names outside
                        // the enum fail and exit with -1 after listing the three valid types.
                        bool successfulParse = Enum.TryParse<Horizon.Recording.WebAPI.Models.ServiceSettings.DatabaseType>(TypeString, true, out var result);
                        if (!successfulParse)
                        {
                            Console.WriteLine($"Could not parse database type: {TypeString}. Valid Types are: {Horizon.Recording.WebAPI.Models.ServiceSettings.DatabaseType.MSSQL.ToString()},{Horizon.Recording.WebAPI.Models.ServiceSettings.DatabaseType.PostgreSQL.ToString()},{Horizon.Recording.WebAPI.Models.ServiceSettings.DatabaseType.SQLite.ToString()}");
                            Environment.Exit(-1);
                        }
                        else
                        {
                            Settings.DBType = result;
                            ServiceConfiguration.SaveConfig(Settings);
                            Console.WriteLine($"Committed DBType: {result.ToString()} to configuration");
                            ConfigModified = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to parse SETDBType: {ex.ToString()}");
                        Environment.Exit(-2);
                    }
                }
                else if (args[i].ToLower().StartsWith("--testdb"))
                {
                    IsSingular();
                    Environment.Exit(TestDB(false, true) ? 0 : -1);
                }
                else if (args[i].ToLower().StartsWith("--setdbstring"))
                {
                    try
                    {
                        IsSingular();
                        i++;
                        string connStr = args[i];
                        // An empty value such as --SetDBString "" is printed and ends the process
                        // with exit code 0, without saving anything.
                        if (connStr.Length <= 0)
                        {
                            Console.WriteLine($"Connection string is not valid: {connStr}");
                            Environment.Exit(0);
                        }
                        // The new string goes into Settings through the protection helper and is
                        // saved before TestDB runs, so the test exercises the stored
                        // configuration.
                        Horizon.Recording.WebAPI.Helpers.ConnectionStringProtection.SetEncryptedConnectionString(Settings, connStr);
                        ServiceConfiguration.SaveConfig(Settings);
                        // A failed test saves the previous configuration again and exits with -1.
                        if (!TestDB(true, false))
                        {
                            Console.WriteLine($"Reverting Changes");
                            ServiceConfiguration.SaveConfig(CurrentConfig);
                            Environment.Exit(-1);
                        }
                        ConfigModified = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to parse setDBString: {ex.ToString()}");
                        Environment.Exit(-2);
                    }
                }
                else if (args[i].ToLower().StartsWith("--resetusers"))
                {
                    try
                    {
                        using (AppDBContext DbContext = DBHelpers.GetDBContext())
                        {
                            DbContext.LocalUsers.RemoveRange(DbContext.LocalUsers);
                            DbContext.AuditTrail.Add(new DB.AuditItem { Time = DateTime.UtcNow, EventType = DB.AuditType.Download, AuditType = "AuditCMDResetUsers", AffectedObject = Environment.MachineName, UserName = Environment.UserName });
                            DbContext.SaveChanges();
                            Console.WriteLine("All users reset");
                            ConfigModified = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to reset passwords: {ex.ToString()}");
                        Environment.Exit(-2);
                    }
                }
                else if (args[i].ToLower().StartsWith("--output"))
                {
                    try
                    {
                        using (AppDBContext DbContext = DBHelpers.GetDBContext())
                        {
                            DbContext.AuditTrail.Add(new DB.AuditItem { Time = DateTime.UtcNow, EventType = DB.AuditType.Download, AuditType = "AuditCMDDiag", AffectedObject = Environment.MachineName, UserName = Environment.UserName });
                            var diagOutput = new DiagnosticOutput
                            {
                                AuditList = DbContext.AuditTrail.ToList(),
                                MachineList = DbContext.Machines.ToList(),
                                RecordingGroups = DbContext.RecordingGroups.ToList(),
                                SegmentList = DbContext.Segments.ToList(),
                                ServiceSettings = DbContext.ServiceSettings.FirstOrDefault(),
                                SessionList = DbContext.Sessions.ToList(),
                            };
                            var outputString = JsonConvert.SerializeObject(diagOutput, Formatting.Indented); string TempPath = System.IO.Path.GetTempPath();
                            string FileName = "HorizonRecordingDiagnostics.Json";
                            string FullPath = $"{TempPath}{FileName}";
                            // The audit entry is saved only after the file is written. If the
                            // write throws, the catch exits with -2 and no audit entry is stored.
                            System.IO.File.WriteAllText(FullPath, outputString); DbContext.SaveChanges();
                            Console.WriteLine($"Diagnostics created and written to: {FullPath}. Ensure to delete it manually after you have retrieved it.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to output diagnostic info: {ex.ToString()}");
                        Environment.Exit(-2);
                    }
                }
                else
                {
                    Console.WriteLine($"Unsupported argument: {args[i]}");
                    Environment.Exit(0);
                }
            }
            // Reached only when no command exited earlier. Any completed change ends the process
            // with 0, so the service must be started separately to pick the change up.
            if (ConfigModified)
            {
                Console.WriteLine("Configuration has changed, the service needs to be started to reflect the changes");
                Environment.Exit(0);
            }
        }

        public static void Main(string[] args)
        {
            // True when neither a debugger is attached nor --console is passed.
            bool isService = !(Debugger.IsAttached || args.Contains("--console"));
            bool isDebug = Debugger.IsAttached;
            NLog.LogManager.GetCurrentClassLogger().Info("<=================== Service Starting ====================>");
            NLog.LogManager.GetCurrentClassLogger().Info("Machine Name: {0}", Environment.MachineName);
            NLog.LogManager.GetCurrentClassLogger().Info("Environment is x64: {0}", Environment.Is64BitOperatingSystem);
            NLog.LogManager.GetCurrentClassLogger().Info("Process is X64: {0}", Environment.Is64BitProcess);
            NLog.LogManager.GetCurrentClassLogger().Info("Processor Count: {0}", Environment.ProcessorCount);
            NLog.LogManager.GetCurrentClassLogger().Info("<=======================================================>");
            NLog.LogManager.GetCurrentClassLogger().Info("Working directory is: {0}", GetWorkingDirectory());
            NLog.LogManager.GetCurrentClassLogger().Info("Current directory is: {0}", System.IO.Directory.GetCurrentDirectory());
            // Under a debugger the current directory is left as it is. Otherwise the helper sets
            // it, and the directory before and after is logged.
            if (!isDebug)
            {
                NLog.LogManager.GetCurrentClassLogger().Info("Assumed working directory: " + System.IO.Directory.GetCurrentDirectory());
                Horizon.Recording.WebAPI.Helpers.DirectoryHelpers.SetWorkingDirectory();
                NLog.LogManager.GetCurrentClassLogger().Info("Current working directory: " + System.IO.Directory.GetCurrentDirectory());
            }
            // Must run before GetConfig below. If GetConfig returns null, the database type falls
            // back to SQLite.
            ServiceConfiguration.LoadConfig();

            string MachineCryptoFile = Horizon.Recording.WebAPI.Helpers.Crypto.EncryptionKeyPaths.WindowsProtectedKeysFilePath;
            bool DidExistBeforeLoad = System.IO.File.Exists(MachineCryptoFile);
            var DatabaseType = ServiceConfiguration.GetConfig()?.DBType ?? Models.ServiceSettings.DatabaseType.SQLite;

            // Initialize runs in every branch. TryProvisionFromBootstrap runs whenever the type is
            // not SQLite, whether or not the protected key file existed before loading. SQLite
            // only initialises.
            if (DidExistBeforeLoad)
            {
                Horizon.Recording.WebAPI.Helpers.Crypto.EncryptionInitializer.Initialize();
                if (DatabaseType != Models.ServiceSettings.DatabaseType.SQLite)
                {
                    Horizon.Recording.WebAPI.Helpers.Crypto.StartupProvisioner.TryProvisionFromBootstrap();
                }
            }
            else if (DatabaseType != Models.ServiceSettings.DatabaseType.SQLite)
            {
                Horizon.Recording.WebAPI.Helpers.Crypto.EncryptionInitializer.Initialize();
                Horizon.Recording.WebAPI.Helpers.Crypto.StartupProvisioner.TryProvisionFromBootstrap();
            }
            else
            {
                Horizon.Recording.WebAPI.Helpers.Crypto.EncryptionInitializer.Initialize();
            }

            // Runs after encryption initialisation, so the legacy connection string is handled
            // with keys already set up.
            ServiceConfiguration.MigrateLegacyConnectionStringIfNeeded();

            // Moves stored secrets to the cluster key only for non-SQLite databases that have one.
            // A failure is logged as a warning and startup carries on.
            if (Models.ServiceSettings.DatabaseType.SQLite != DatabaseType
                && Horizon.Recording.WebAPI.Helpers.Crypto.EncryptionInitializer.HasClusterKey)
            {
                try
                {
                    using (AppDBContext MigrationContext = DBHelpers.GetDBContext())
                    {
                        Horizon.Recording.WebAPI.Helpers.Crypto.V1SecretMigrationHelper.MigrateLocalSaltCiphertextToClusterKey(MigrationContext);
                    }
                }
                catch (Exception MigrationException)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn(MigrationException, "V1 secret migration at startup failed.");
                }
            }

            NLog.LogManager.GetCurrentClassLogger().Info("Service Settings: " + JsonConvert.SerializeObject(ServiceConfiguration.GetConfig(), Formatting.None));

            // handleArgs runs only after the configuration and encryption setup above. Most of its
            // commands end the process here, before any host is built.
            if (args.Count() > 0)
            {
                NLog.LogManager.GetCurrentClassLogger().Info("Parsing Command Line Arguments");
                handleArgs(args);
            }

            // Saves the current colour so the console's colour returns to normal after the red
            // notice.
            var currentColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("If you can read this, you are running the service as a console application, this application will need admin rights to bind to the port");
            Console.ForegroundColor = currentColor;

            // Registered before the host runs, so ProcessExitHandler also fires when the process
            // ends after a service stop.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => ProcessExitHandler();
            // The built host is stored in SharedObjects so other code can reach it. Run blocks
            // until the host shuts down.
            IHostBuilder hostBuilder = CreateHostBuilder(args); SharedObjects.HostingService = hostBuilder.Build();
            SharedObjects.HostingService.Run();
            // Set after Run returns so background work can see that the service is stopping. The
            // conversion task then gets up to 30000 ms (30 seconds); on timeout an error is logged
            // and shutdown continues.
            SharedObjects.ServiceStopping = true;
            SharedObjects.HostingService.Dispose();
            bool WaitSuccess = SharedObjects.ConversionManagerTask.Wait(30000);
            if (!WaitSuccess)
            {
                LogManager.GetCurrentClassLogger().Error("Thread Manager timed out");
            }
            GC.Collect();
            NLog.LogManager.GetCurrentClassLogger().Info("<=================== Service Stopping ====================>");
        }

        /// <summary>
        /// Acts only when RestartOnExit is set. It clears the flag first so the restart is
        /// requested once, then asks the Windows service controller to start the service named
        /// below.
        /// </summary>
        public static void ProcessExitHandler()
        {
            if (!SharedObjects.RestartOnExit)
            {
                return;
            }
            SharedObjects.RestartOnExit = false;
            ServiceController sc = new ServiceController("Horizon.Recording.WebAPI.exe");
            sc.Start();
        }

        private static X509Certificate2 BuildSelfSignedServerCertificate(X509Store machineStore)
        {
            machineStore?.Close();
            machineStore?.Open(OpenFlags.ReadWrite);
            SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddIpAddress(IPAddress.Loopback);
            sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
            sanBuilder.AddDnsName("localhost");
            sanBuilder.AddDnsName(Environment.MachineName);

            X500DistinguishedName distinguishedName = new X500DistinguishedName($"CN={Environment.MachineName}");

            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                request.CertificateExtensions.Add(
                    new X509KeyUsageExtension(X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));

                // The enhanced key usage OID marks the certificate for TLS server authentication.
                request.CertificateExtensions.Add(
                   new X509EnhancedKeyUsageExtension(
                       new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

                request.CertificateExtensions.Add(sanBuilder.Build());

                // Validity starts one day in the past so clients with a slightly behind clock
                // still accept it, and runs 730 days, about two years; after that it is replaced
                // by a new one at the next start.
                var certificate = request.CreateSelfSigned(new DateTimeOffset(DateTime.UtcNow.AddDays(-1)), new DateTimeOffset(DateTime.UtcNow.AddDays(730)));
                if (OperatingSystem.IsWindows())
                {
                    certificate.FriendlyName = "HorizonSessionRecordingServer";
                }

                // Round-trips through a PFX export with an empty password and PersistKeySet, so
                // the private key is kept with the certificate added to the store rather than only
                // in memory.
                X509Certificate2 sslCertificate = new X509Certificate2(certificate.Export(X509ContentType.Pfx), "", X509KeyStorageFlags.PersistKeySet);
                machineStore?.Add(sslCertificate);
                return sslCertificate;
            }
        }

        /// <summary>
        /// Returns a certificate that expires in the future, reusing a stored one when it can and
        /// creating and storing a new one otherwise. On Windows it uses the LocalMachine personal
        /// store, which usually needs administrator rights; elsewhere it uses a PFX file.
        /// </summary>
        public static X509Certificate2 ValidateCertificatePath()
        {
            X509Certificate2 sslCertificate = null;
            if (!OperatingSystem.IsWindows())
            {
                // LocalMachine\My and FriendlyName exist only on Windows: here the same
                // self-signed certificate is kept as an owner-only PFX file in the working directory.
                string pfxPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "HorizonSessionRecordingServer.pfx");
                if (System.IO.File.Exists(pfxPath))
                {
                    sslCertificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, "");
                    // An expired certificate, which HTTPS clients refuse, is replaced below.
                    if (sslCertificate.NotAfter > DateTime.Now)
                    {
                        return sslCertificate;
                    }
                }
                LogManager.GetCurrentClassLogger().Warn("No ssl Certificate found, creating a new one.");
                sslCertificate = BuildSelfSignedServerCertificate(null);
                System.IO.File.WriteAllBytes(pfxPath, sslCertificate.Export(X509ContentType.Pfx, ""));
                // Limits the PFX file to read and write for the owning user only.
                System.IO.File.SetUnixFileMode(pfxPath, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
                return sslCertificate;
            }
            using (X509Store machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                machineStore.Open(OpenFlags.ReadOnly);
                try
                {
                    X509Certificate2Collection certificates = machineStore.Certificates;
                    // Certificates are found only by this friendly name, so it must match the name
                    // set in BuildSelfSignedServerCertificate or a new certificate is created at
                    // every start. An expired one, which HTTPS clients refuse, is passed over.
                    List<X509Certificate2> originalList = certificates.Cast<X509Certificate2>().Where(x => x.FriendlyName == "HorizonSessionRecordingServer" && x.NotAfter > DateTime.Now).ToList();
                    // Several valid matches (for example, an older certificate and a renewed one)
                    // use the first one found. No match creates a new certificate. A single match
                    // is used as it is.
                    if (originalList.Count > 1)
                    {
                        LogManager.GetCurrentClassLogger().Warn("Multiple Certificates have been found that are applicable for this instance, the first will be used.");
                        sslCertificate = originalList[0];
                    }
                    else if (originalList.Count == 0)
                    {
                        LogManager.GetCurrentClassLogger().Warn("No ssl Certificate found, creating a new one.");
                        sslCertificate = BuildSelfSignedServerCertificate(machineStore);
                    }
                    else
                    {
                        sslCertificate = originalList[0];
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Warn("Failed to search for certificates by friendly name: {0}, creating a new cert", ex.ToString());
                    sslCertificate = BuildSelfSignedServerCertificate(machineStore);
                }
                machineStore.Close();
                return sslCertificate;
            }
        }

        /// <summary>
        /// 262144000 bytes is 250 MiB, used both as the largest request body and as the request
        /// buffer limit. After a 30-second grace period, a request body arriving slower than 50
        /// bytes per second is cut off.
        /// </summary>
        public static void ConfigureKestrelLimits(KestrelServerOptions options)
        {
            options.Limits.MaxRequestBodySize = 262144000L;
            options.Limits.MinRequestBodyDataRate = new MinDataRate(50, TimeSpan.FromSeconds(30));
            options.Limits.MaxRequestBufferSize = 262144000L;
        }

        /// <summary>
        /// Trace is set as the minimum so every level reaches NLog, which then filters by its own
        /// rules. UseWindowsService lets the same host run under the service manager or as a
        /// console process.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
               Host.CreateDefaultBuilder(args)
                   .ConfigureLogging(logging =>
                   {
                       logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                   })
                   .UseNLog()
                   .UseWindowsService()
                   .ConfigureWebHostDefaults(webBuilder =>
                   {
                       webBuilder.UseKestrel(options =>
                      {
                          // The certificate lookup and the settings read happen inside the Kestrel
                          // options callback, when the host is built.
                          var Cert = ValidateCertificatePath();
                          ConfigureKestrelLimits(options);
                          var config = ServiceConfiguration.GetConfig();
                          var logger = NLog.LogManager.GetCurrentClassLogger();
                          // In multi-port mode Kestrel listens only on loopback at InternalPort.
                          // AgentPort and AdminPort are only logged here, and the log text names
                          // YARP as the front for external traffic.
                          if (config.MultiPortEnabled)
                          {
                              logger.Info(
                                  "Kestrel binding multi-port mode: loopback HTTPS on InternalPort={0}. External traffic expected via YARP AgentPort={1} and AdminPort={2}.",
                                  config.InternalPort,
                                  config.AgentPort,
                                  config.AdminPort);
                              logger.Debug(
                                  "Multi-port listen detail: https://127.0.0.1:{0} (main), agent proxy :{1}, admin proxy :{2}.",
                                  config.InternalPort,
                                  config.AgentPort,
                                  config.AdminPort);
                              options.Listen(IPAddress.Loopback, config.InternalPort, listenOptions =>
                              {
                                  listenOptions.UseHttps(Cert);
                              });
                          }
                          else
                          {
                              logger.Info(
                                  "Kestrel binding single-port mode: HTTPS on all interfaces, AgentPort={0}.",
                                  config.AgentPort);
                              // Single-port mode listens on every IPv4 interface at AgentPort,
                              // with HTTPS using the same certificate.
                              options.Listen(IPAddress.Any, config.AgentPort, listenOptions =>
                              {
                                  listenOptions.UseHttps(Cert);
                              });
                          }
                      }).UseStartup<Startup>();
                   });
    }
}
