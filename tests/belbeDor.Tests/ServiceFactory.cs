/*
 * Starts the web application in memory for tests, after setting up a SoftHSM2 token in a temporary
 * folder. The constructor runs before any host is created: it points SOFTHSM2_CONF at a private
 * config, initialises a token, and loads an RSA key and a self-signed certificate into it.
 * ConfigureWebHost selects Development and SQLite, Post sends JSON and returns status and parsed
 * body, and the collection definition lets one instance serve every test in "service".
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace belbeDor.Tests;

/// <summary>
/// The service as its users start it in Development, with SQLite in the ERP database's place and a
/// SoftHSM2 token of its own (its own SOFTHSM2_CONF) holding an RSA key and its certificate.
/// </summary>
public class ServiceFactory : WebApplicationFactory<Program>
{
    public const string TokenPin = "1234";
    public const string TokenTaxNumber = "9876543210";
    /// <summary>
    /// Created once per factory and used for the token store, key files and the tests' SQLite
    /// databases.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("belbeDor").FullName;
    public ulong TokenSlotId { get; }

    /// <summary>
    /// SetEnvironmentVariable alone does not change the C runtime environment on Linux, which
    /// native libraries loaded into the process read; calling setenv as well sets both.
    /// </summary>
    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    public ServiceFactory()
    {
        var config = Path.Combine(Folder, "softhsm2.conf");
        Directory.CreateDirectory(Path.Combine(Folder, "tokens"));
        File.WriteAllText(config, $"directories.tokendir = {Folder}/tokens\nobjectstore.backend = file\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", config);
        setenv("SOFTHSM2_CONF", config, 1);
        // --free takes the first free slot; the slot number is read as the last space-separated
        // word of the tool's combined output.
        var init = Run("softhsm2-util", $"--init-token --free --label card --pin {TokenPin} --so-pin 5678");
        TokenSlotId = ulong.Parse(init.Split(' ').Last().Trim());

        using var rsa = RSA.Create(2048);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName("Kart Sahibi");
        name.Add("2.5.4.5", TokenTaxNumber, UniversalTagNumber.PrintableString);
        var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity starts a day back so the certificate is already valid under any clock skew, and
        // it runs for a year.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(Path.Combine(Folder, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllBytes(Path.Combine(Folder, "cert.der"), certificate.RawData);
        // The key and the certificate both get id 01, which pairs them on the token; the
        // certificate is written through the SoftHSM PKCS#11 module after login with the same PIN.
        Run("softhsm2-util", $"--import {Folder}/key.pem --token card --label key --id 01 --pin {TokenPin}");
        Run("pkcs11-tool", $"--module /usr/lib/softhsm/libsofthsm2.so --token-label card --login --pin {TokenPin} --write-object {Folder}/cert.der --type cert --id 01 --label cert");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ASPNETCORE_ENVIRONMENT", "Development");
        // The tests' connection strings are SQLite ones, so the ERP database setting must match.
        builder.UseSetting("ErpDatabase", "Sqlite");
    }

    public async Task<(int Status, JsonElement Body)> Post(string route, object body)
    {
        var response = await CreateClient().PostAsJsonAsync(route, body);
        // The body is always parsed as JSON, so a route answering with an empty or non-JSON body
        // would throw here.
        return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    private static string Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // stdout and stderr are joined so a failing tool's messages appear in the assertion text.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }
}

/// <summary>
/// Ties the "service" collection name to a shared ServiceFactory that xUnit creates once and
/// disposes after the collection.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFactory>
{
}
