using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Horizon.Recording.Common.Bootstrap;
using Horizon.Recording.WebAPI;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.Runtime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Horizon.Recording.Tests.WebAPI;

[Collection(WebApiServerCollection.Name)]
public class StartTests(WebApiHost server)
{
    [Fact]
    public async Task PlainStartOnSqliteServesTheApi()
    {
        // Settings file, keys, schema, seed and the built-in accounts from the bootstrap file.
        Assert.True(File.Exists(Path.Combine(server.Folder, "ServiceSettings.JSON")));
        Assert.True(File.Exists(EncryptionKeysPaths.KeysFilePath));
        // The bootstrap file is expected to be gone once the server has started.
        Assert.False(File.Exists(BootstrapCredentialPaths.BootstrapFilePath));
        using (var db = DBHelpers.GetDBContext())
        {
            Assert.Equal(PrivilegeList.All.Length, db.Privileges.Count());
            Assert.Equal(new[] { "admin", "viewer" }, db.LocalUsers.OrderBy(u => u.UserName).Select(u => u.UserName).ToArray());
        }
        // The conversion worker runs until the service stops.
        Assert.False(SharedObjects.ConversionManagerTask.IsCompleted);

        Assert.Equal(Environment.MachineName, await server.Client.GetStringAsync("/api/CheckOnline"));
        // The same endpoint is also reached under a language prefix.
        Assert.Equal(Environment.MachineName, await server.Client.GetStringAsync("/de/api/CheckOnline"));

        var missing = await server.Client.GetAsync("/api/NoSuchThing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        var body = JObject.Parse(await missing.Content.ReadAsStringAsync());
        Assert.Equal("NotFound", (string)body["error"]);
        Assert.Equal("/api/NoSuchThing", (string)body["path"]);
    }

    [Fact]
    public void AnExpiredCertificateIsReplaced()
    {
        string pfx = Path.Combine(server.Folder, "HorizonSessionRecordingServer.pfx");
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest($"CN={Environment.MachineName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate was valid from 800 days ago until 70 days ago, so it is already
            // expired. It is exported with an empty password.
            File.WriteAllBytes(pfx, request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-800), DateTimeOffset.UtcNow.AddDays(-70)).Export(X509ContentType.Pfx, ""));
        }
        // Validation must return a current certificate and also write it to the same pfx file.
        Assert.True(Program.ValidateCertificatePath().NotAfter > DateTime.Now);
        Assert.True(X509CertificateLoader.LoadPkcs12FromFile(pfx, "").NotAfter > DateTime.Now);
    }

    /// <summary>
    /// A value written with the local key before the cluster key existed, one of those (about one in
    /// 256) whose decryption under the cluster key happens to pass the padding check.
    /// </summary>
    [Fact]
    public void ValueFromBeforeTheClusterKeyOpensWithTheLocalKey()
    {
        byte[] legacy = RandomNumberGenerator.GetBytes(32), cluster = RandomNumberGenerator.GetBytes(32), local = RandomNumberGenerator.GetBytes(32);
        const string secret = "Host=db.example.org;Username=horizon;Password=Secret!Pass1";
        using var aes = Aes.Create();
        aes.Key = cluster;
        string stored;
        bool paddingPasses;
        do
        {
            stored = new EncryptionService(legacy, local).EncryptStringToBase64String(secret);
            byte[] bytes = Convert.FromBase64String(stored);
            try
            {
                // Byte 0 is skipped, bytes 1 to 16 are taken as the IV and the rest as ciphertext.
                // The loop repeats until decryption under the cluster key raises no padding error.
                aes.DecryptCbc(bytes.AsSpan(17), bytes.AsSpan(1, 16));
                paddingPasses = true;
            }
            catch (CryptographicException)
            {
                paddingPasses = false;
            }
        } while (!paddingPasses);
        // Although the cluster key does not throw on this value, the service must still recover
        // the text written with the local key.
        Assert.Equal(secret, new EncryptionService(legacy, cluster, local).DecryptStringFromBase64String(stored));
    }

    [Fact]
    public async Task VersionIsTheServerFileVersion()
    {
        var logon = await server.Client.PostAsJsonAsync("/api/Logon", new { username = "admin", password = WebApiHost.AdminPassword });
        logon.EnsureSuccessStatusCode();
        string token = (string)JObject.Parse(await logon.Content.ReadAsStringAsync())["token"];
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/Version");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await server.Client.SendAsync(request);

        string expected = FileVersionInfo.GetVersionInfo(Path.Combine(server.Folder, "Horizon.Recording.WebAPI.dll")).FileVersion;
        // The version comes back as a JSON string, so it is quoted.
        Assert.Equal("\"" + expected + "\"", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("de", "lang=\"de\"")]
    [InlineData("pt-BR", "lang=\"en\"")]
    public async Task BrowserClientFileFollowsTheLanguage(string language, string expected)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/");
        request.Headers.AcceptLanguage.ParseAdd(language);
        var response = await server.Client.SendAsync(request);
        Assert.Contains(expected, await response.Content.ReadAsStringAsync());
    }
}
