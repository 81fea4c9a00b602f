/*
 * Starts CloudServer over https on a free loopback port, with a new self-signed certificate
 * trusted in the current user's root store until disposal. StartAsync creates the key and
 * certificate and writes them as PEM files for the server's certificate options. It then trusts
 * the certificate, starts the server, and reads back the address and the account key from the
 * server's CloudData. DisposeAsync stops the server first and then removes the certificate from
 * the store.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TorlaVo.CloudStub;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// The cloud stand-in over https on a loopback port, its self-signed certificate trusted in the
/// user's root store while it runs (the Companion session takes only trusted https). Each
/// certificate has a subject of its own, so another run's loopback certificate is never taken for it.
/// </summary>
internal sealed class HttpsCloud : IAsyncDisposable
{
    private readonly X509Store _roots = new(StoreName.Root, StoreLocation.CurrentUser);
    private readonly X509Certificate2 _authority;
    private readonly WebApplication _cloud;

    private HttpsCloud(X509Certificate2 authority, WebApplication cloud)
    {
        _authority = authority;
        _cloud = cloud;
    }

    public string Url { get; private set; } = "";
    public string Key { get; private set; } = "";

    public static async Task<HttpsCloud> StartAsync(string root)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN=127.0.0.1, O=torlavo-test-{Guid.NewGuid():N}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        // The loopback address goes into the subject alternative name, which is where an https
        // client matches an IP host.
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Marked as a critical certificate-authority certificate, so the self-signed certificate
        // serves as its own trusted root.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Valid from a day back to a day ahead, so a small clock difference cannot make it not yet
        // valid.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(root, "server.pem"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(root, "server.key"), key.ExportPkcs8PrivateKeyPem());
        // The authority is reloaded from the exported certificate alone. The store therefore gets
        // a copy without the private key, and that copy outlives the disposed certificate.
        var cloud = new HttpsCloud(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)),
            CloudServer.Build(["--data", Path.Combine(root, "data"), "--urls", "https://127.0.0.1:0",
                "--certificate", Path.Combine(root, "server.pem"), "--certificate-key", Path.Combine(root, "server.key")]));
        // Trust is added before the server starts.
        cloud._roots.Open(OpenFlags.ReadWrite);
        cloud._roots.Add(cloud._authority);
        await cloud._cloud.StartAsync();
        cloud.Url = cloud._cloud.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The account key is read straight from the server's data, so no sign-in is needed.
        cloud.Key = Account.Key(cloud._cloud.Services.GetRequiredService<CloudData>());
        return cloud;
    }

    public async ValueTask DisposeAsync()
    {
        await _cloud.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);
        await _cloud.DisposeAsync();
        // The certificate is removed after the server stops, leaving the user's root store as it
        // was.
        _roots.Remove(_authority);
        _roots.Dispose();
    }
}
