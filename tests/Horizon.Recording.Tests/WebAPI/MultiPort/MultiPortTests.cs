using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Horizon.Recording.WebAPI;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI.MultiPort;

/// <summary>
/// Multi-port mode as Program and Startup join it: Kestrel on loopback at InternalPort, the YARP
/// proxies of ProxyService on AgentPort and AdminPort, ProxyTargetActionFilter behind them. The
/// server is built a second time in this process, beside the collection's single-port one, with
/// its settings, database and certificate; each test puts the single-port settings back.
/// </summary>
[Collection(WebApiServerCollection.Name)]
public sealed class MultiPortTests(WebApiHost fixture) : IDisposable
{
    private readonly HttpClient _client = fixture.NewClient();
    private IHost _host;
    private int _agentPort, _adminPort, _internalPort;

    [Fact]
    public async Task StartInMultiPortMode_ThreeListenersAnswer_AndRegistryLogsItsRoutes()
    {
        // The target and its rule are added before the host starts, so the registry's startup
        // lines are caught; ReconfigExistingLoggers makes loggers that already exist follow the
        // new rule.
        var log = new NLog.Targets.MemoryTarget { Layout = "${message}" };
        NLog.LogManager.Configuration.AddRuleForAllLevels(log, "Orchestrator.ProxyPathRegistry");
        NLog.LogManager.ReconfigExistingLoggers();

        await StartAsync(WebApiHost.FreePort(), WebApiHost.FreePort(), WebApiHost.FreePort());

        // Each perimeter is reached through its proxy only, so an OK here means both ProxyService
        // proxies were built.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, _agentPort, "api/CheckOnline")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, _adminPort, "api/CheckOnline")).StatusCode);
        // The internal port answers only with the proxy header set, as a proxy would send it;
        // without it the request is refused.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, _internalPort, "api/CheckOnline", proxySource: "Agent")).StatusCode);
        // Fails if the registry logged no count at all or logged a count of 0.
        Assert.Contains(log.Logs, line => line.StartsWith("ProxyPathRegistry populated with ") && !line.StartsWith("ProxyPathRegistry populated with 0 "));
    }

    [Fact]
    public async Task EachRouteAnswersOnlyOnItsPerimeter()
    {
        await StartAsync(WebApiHost.FreePort(), WebApiHost.FreePort(), WebApiHost.FreePort());
        // Logon is marked Both.
        await LogonAsync(_agentPort);
        string token = await LogonAsync(_adminPort);

        // Settings is a Frontend route.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, _adminPort, "api/Settings", token)).StatusCode);
        // Forbidden and not NotFound: the route exists, but the agent perimeter refuses it.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, _agentPort, "api/Settings", token)).StatusCode);

        // A path outside api (the browser client) passes only the admin proxy.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, _adminPort, "")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, _agentPort, "")).StatusCode);

        // Session is an Agent route, called with the machine token an agent gets.
        var machine = new { name = "MULTIPORT-AGENT", isTemplate = false, refreshToken = "" };
        var registered = JObject.Parse(await (await SendAsync(HttpMethod.Post, _agentPort, "api/RegisterMachine", token, machine)).Content.ReadAsStringAsync());
        // No bearer token is sent; the refresh token from the registration is what authorizes this
        // call.
        var refreshed = await SendAsync(HttpMethod.Post, _agentPort, "api/RefreshMachineToken", null, new { machine.name, machine.isTemplate, refreshToken = (string)registered["refreshToken"] });
        string machineToken = (string)JObject.Parse(await refreshed.Content.ReadAsStringAsync())["jwt"];
        var discovered = new
        {
            type = "Discovered",
            updateTime = DateTime.UtcNow,
            sessionDetails = new { userName = "multiport", machineName = "VM1", farmOrPoolName = "Pool1", launchID = "Desk1", brokerURL = "https://cs", clientIP = "10.0.0.5", clientName = "PC", clientType = "Windows", isExternal = false, sessionType = "Desktop" },
            rawDetails = "{}"
        };
        // The admin perimeter refuses an Agent route even with a valid machine token.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, _adminPort, "api/Session", machineToken, discovered)).StatusCode);
        var session = JObject.Parse(await (await SendAsync(HttpMethod.Post, _agentPort, "api/Session", machineToken, discovered)).Content.ReadAsStringAsync());
        Assert.True((bool)session["result"]);
        // Ended again, so that no open session holds back another test's agent-port change.
        var finished = new { type = "Finished", id = (int)session["itemID"], updateTime = DateTime.UtcNow, discovered.sessionDetails, discovered.rawDetails };
        Assert.True((bool)JObject.Parse(await (await SendAsync(HttpMethod.Post, _agentPort, "api/Session", machineToken, finished)).Content.ReadAsStringAsync())["result"]);
    }

    [Fact]
    public async Task InternalPortWithoutTheProxyHeaderIsRefused()
    {
        await StartAsync(WebApiHost.FreePort(), WebApiHost.FreePort(), WebApiHost.FreePort());

        var logon = await SendAsync(HttpMethod.Post, _internalPort, "api/Logon", null, new { username = "admin", password = WebApiHost.AdminPassword });

        Assert.Equal(HttpStatusCode.Forbidden, logon.StatusCode);
    }

    [Fact]
    public async Task PortsSavedBySetupAreUsedAtTheNextStart()
    {
        await StartAsync(WebApiHost.FreePort(), WebApiHost.FreePort(), WebApiHost.FreePort());
        string token = await LogonAsync(_adminPort);
        var settings = JObject.Parse(await (await SendAsync(HttpMethod.Get, _adminPort, "api/Settings", token)).Content.ReadAsStringAsync());
        // The agent port stays, so the checks for running sessions do not apply.
        int agent = _agentPort, admin = WebApiHost.FreePort(), @internal = WebApiHost.FreePort();
        var setup = new
        {
            dbType = ServiceConfiguration.GetConfig().DBType,
            connectionString = "",
            databaseRecoveryPassword = "",
            storageLocation = (string)settings["recordingFolder"],
            portSettings = new { multiPortEnabled = true, agentPort = agent, adminPort = admin, internalPort = @internal }
        };
        var response = JObject.Parse(await (await SendAsync(HttpMethod.Post, _adminPort, "api/Setup", token, setup)).Content.ReadAsStringAsync());
        // On failure the message shows the whole Setup response.
        Assert.True((bool)response["portAction"]["result"], response.ToString());

        // The ServiceRestartJob that Setup schedules stops the host (Program's Run then returns);
        // the next start reads the settings file.
        var lifetime = (IHostApplicationLifetime)_host.Services.GetService(typeof(IHostApplicationLifetime));
        // Bounded at 30 s, so the test fails instead of hanging if the restart job never stops the
        // host.
        Assert.True(lifetime.ApplicationStopping.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)));
        await _host.StopAsync();
        _host.Dispose();
        // The settings held in memory are older than the file Setup wrote, so they are read again.
        ServiceConfiguration.LoadConfig();
        // Null ports make StartAsync take them from the settings file.
        await StartAsync(null, null, null);

        Assert.Equal((agent, admin, @internal), (_agentPort, _adminPort, _internalPort));
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, agent, "api/CheckOnline")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, admin, "api/CheckOnline")).StatusCode);
    }

    /// <summary>Starts the server on the given ports, or on those of the settings file.</summary>
    private async Task StartAsync(int? agent, int? admin, int? @internal)
    {
        var config = ServiceConfiguration.GetConfig();
        if (agent.HasValue)
        {
            // Saved before the host is built, so Program reads multi-port mode and these ports
            // from the file.
            config.MultiPortEnabled = true;
            (config.AgentPort, config.AdminPort, config.InternalPort) = (agent.Value, admin.Value, @internal.Value);
            ServiceConfiguration.SaveConfig(config);
        }
        (_agentPort, _adminPort, _internalPort) = (config.AgentPort, config.AdminPort, config.InternalPort);
        _host = Program.CreateHostBuilder(new[] { "--contentRoot", AppContext.BaseDirectory }).Build();
        // Points at this host while it runs; Dispose points it back at the fixture's host.
        SharedObjects.HostingService = _host;
        await _host.StartAsync();
        // ProxyService builds the proxies once the host has started.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                // Any status code counts as up; only a connection failure, thrown as
                // HttpRequestException, is retried.
                await SendAsync(HttpMethod.Get, _agentPort, "api/CheckOnline");
                await SendAsync(HttpMethod.Get, _adminPort, "api/CheckOnline");
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200);
            }
        }
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, int port, string path, string token = null, object body = null, string proxySource = null)
    {
        var request = new HttpRequestMessage(method, $"https://127.0.0.1:{port}/{path}");
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (proxySource != null)
        {
            // This is the header that the internal port needs before it serves a request.
            request.Headers.Add("X-Proxy-Source", proxySource);
        }
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
        return _client.SendAsync(request);
    }

    private async Task<string> LogonAsync(int port)
    {
        var response = await SendAsync(HttpMethod.Post, port, "api/Logon", null, new { username = "admin", password = WebApiHost.AdminPassword });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"];
    }

    public void Dispose()
    {
        // _host is null when StartAsync threw before the host was built.
        _host?.StopAsync().GetAwaiter().GetResult();
        _host?.Dispose();
        _client.Dispose();
        // The collection's server runs on in single-port mode.
        var config = ServiceConfiguration.GetConfig();
        config.MultiPortEnabled = false;
        // Only the agent port goes back to the fixture's; the admin and internal ports keep the
        // values a test saved.
        config.AgentPort = fixture.Port;
        ServiceConfiguration.SaveConfig(config);
        SharedObjects.HostingService = fixture.Host;
        SharedObjects.RestartOnExit = false;
    }
}
