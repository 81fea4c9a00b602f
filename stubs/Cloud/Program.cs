// Stands in for the TorlaVo cloud API and website (api_url, web_url in settings.json), whose server
// can't be had here: an ASP.NET minimal API on 127.0.0.1 with only the routes the compiled program
// calls (../shared/CLOUD.md), storing what it is sent under its data folder and answering from it.
// Each area keeps its routes in its own file: Account.cs (sign-in, access probes, web pages),
// Projects.cs, GitHosting.cs, AddInReleases.cs, Models.cs (the OpenAI-compatible model route),
// Library.cs (the /v1 and /v2 library routes of the Components page).
//
//   dotnet run --project stubs/Cloud -- --data DIR [--releases DIR] [--urls https://127.0.0.1:7443]
//       [--certificate server.pem --certificate-key server.key]   (make-cert.sh makes and trusts them)
using System.Security.Cryptography.X509Certificates;

namespace TorlaVo.CloudStub;

public static class CloudServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The stand-in with its routes; configuration keys data, releases, certificate,
    /// certificate-key and urls come from the command line or the environment.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var data = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Environment.CurrentDirectory, "cloud-data"));
        Directory.CreateDirectory(data);
        var store = new CloudData(data, builder.Configuration["releases"] is { Length: > 0 } releases ? Path.GetFullPath(releases) : Path.Combine(data, "releases"))
        {
            KicadLibrary = builder.Configuration["kicad-library"] ?? "/usr/share/kicad"
        };
        builder.Services.AddSingleton(store);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("https://127.0.0.1:7443");
        if (builder.Configuration["certificate"] is { Length: > 0 } certificate)
        {
            var key = builder.Configuration["certificate-key"];
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
                https.ServerCertificate = X509CertificateLoader.LoadPkcs12(
                    X509Certificate2.CreateFromPemFile(certificate, key).Export(X509ContentType.Pkcs12), null)));
        }

        var app = builder.Build();
        Account.Map(app);
        Projects.Map(app);
        GitHosting.Map(app);
        AddInReleases.Map(app);
        Models.Map(app);
        Library.Map(app);
        return app;
    }
}

/// <summary>
/// The stand-in's data folder: the account's key, the projects list and their bare repositories
/// under git/, and the add-in release folder.
/// </summary>
public sealed class CloudData(string root, string releases)
{
    public string Root { get; } = root;
    public string Releases { get; } = releases;
    public string GitRoot => Path.Combine(Root, "git");
    /// <summary>Where Debian's kicad-symbols and kicad-footprints are installed (--kicad-library).</summary>
    public string KicadLibrary { get; init; } = "/usr/share/kicad";
    public object Gate { get; } = new();
}
