using System.Net;
using System.Net.Sockets;
using Horizon.Recording.Common.Bootstrap;
using Horizon.Recording.WebAPI;
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI;

/// <summary>
/// One recording server for the whole test run, started in this process through
/// Program.CreateHostBuilder after the steps Program.Main takes first (settings file, keys,
/// connection string). It runs on SQLite in a temp folder that is also the working directory, on
/// a free HTTPS port, with the installer's bootstrap file holding the built-in passwords.
/// </summary>
public sealed class WebApiHost : IAsyncLifetime
{
    public const string AdminPassword = "Admin!Pass1";
    public const string ViewerPassword = "Viewer!Pass1";

    public string Folder { get; } = Directory.CreateTempSubdirectory("hrec-webapi-").FullName;
    public int Port { get; private set; }
    public IHost Host { get; private set; }
    public HttpClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        Directory.SetCurrentDirectory(Folder);
        // VersionController reads the file version of the dll in the working directory.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Horizon.Recording.WebAPI.dll"), Path.Combine(Folder, "Horizon.Recording.WebAPI.dll"));
        BootstrapCredentialPaths.ProductDataDirectoryPath = Path.Combine(Folder, "ProductData");
        BootstrapCredentialStore.WriteBootstrapCredentials(AdminPassword, ViewerPassword);

        ServiceConfiguration.LoadConfig();
        var config = ServiceConfiguration.GetConfig();
        Port = FreePort();
        config.AgentPort = Port;
        ServiceConfiguration.SaveConfig(config);
        EncryptionInitializer.Initialize();
        ServiceConfiguration.MigrateLegacyConnectionStringIfNeeded();
        await StartAsync();
    }

    private async Task StartAsync()
    {
        Host = Program.CreateHostBuilder(new[] { "--contentRoot", AppContext.BaseDirectory }).Build();
        SharedObjects.HostingService = Host;
        await Host.StartAsync();
        Client = NewClient();
    }

    /// <summary>
    /// What the service restart does once ServiceRestartJob has stopped the host: start again on
    /// the saved settings (keys, database, agent port).
    /// </summary>
    public async Task RestartAsync()
    {
        Host.Dispose();
        Client.Dispose();
        SharedObjects.RestartOnExit = false;
        Port = ServiceConfiguration.GetConfig().AgentPort;
        EncryptionInitializer.Initialize();
        await StartAsync();
    }

    public HttpClient NewClient() => new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
    {
        BaseAddress = new Uri($"https://localhost:{Port}")
    };

    public async Task DisposeAsync()
    {
        SharedObjects.ServiceStopping = true;
        await Host.StopAsync();
        Host.Dispose();
        Client.Dispose();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The server moves BootstrapCredentialPaths.ProductDataDirectoryPath, so the other tests that
/// move it join this collection too.
/// </summary>
[CollectionDefinition(Name)]
public class WebApiServerCollection : ICollectionFixture<WebApiHost>
{
    public const string Name = "WebAPI server";
}
