// Stand-in for the TorlaVo website's sign-in and the API's key check: one local account whose key is
// made at first start and kept in <data>/account.json; plugin-login hands it to the program's
// loopback callback. Also the access probes and the browser-only pages under /app.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.CloudStub;

public static class Account
{
    public static void Map(WebApplication app)
    {
        // The website's sign-in page: the one local account is signed in at once, and the browser
        // is sent back to the program's callback with the state it came with and the account's key.
        app.MapGet("/plugin-login", (string? callback, string? state, CloudData data) =>
        {
            if (!Uri.TryCreate(callback, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttp || !target.IsLoopback
                || target.Query.Length > 0 || string.IsNullOrEmpty(state) || state.Length > 128 || !state.All(char.IsAsciiLetterOrDigit))
                return Results.BadRequest("The sign-in link needs a loopback http callback and a state.");
            return Results.Redirect($"{target}?state={Uri.EscapeDataString(state)}&key={Uri.EscapeDataString(Key(data))}");
        });

        // Library and AI access probes (ConnectionAccess): the account reads its personal library
        // (the libraries stored under <data>/libraries) and the models the model route serves.
        app.MapGet("/api/libraries", (HttpContext context, CloudData data) => Guard(context, data) ?? Results.Json(
            Directory.Exists(Path.Combine(data.Root, "libraries"))
                ? Directory.GetDirectories(Path.Combine(data.Root, "libraries")).Select(Path.GetFileName).Order().ToArray()
                : []));

        // Browser-only pages: a plain page naming what was asked for, with a stored project's name;
        // the projects page lists the stored projects.
        app.MapGet("/app/{**page}", (string page, CloudData data) =>
        {
            var title = page.Split('/') is ["projects", var id, ..] && Guid.TryParse(id, out var project)
                && Projects.Load(data).FirstOrDefault(p => p.Id == project) is { } found ? "Project " + found.Name : page;
            return Page(title, page);
        });
        app.MapGet("/manage-projects", (CloudData data) => Page("Projects", string.Join(", ", Projects.Load(data).Select(p => p.Name))));
    }

    private static IResult Page(string title, string text) => Results.Content(
        $"<!doctype html><title>TorlaVo</title><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p>", "text/html; charset=utf-8");

    /// <summary>
    /// The account's key, made once; keys are opaque bearer tokens.
    /// </summary>
    public static string Key(CloudData data)
    {
        var path = Path.Combine(data.Root, "account.json");
        lock (data.Gate)
        {
            if (File.Exists(path)) return JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("key").GetString()!;
            var key = "tvk_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            File.WriteAllText(path, JsonSerializer.Serialize(new { account_id = Guid.NewGuid(), key }));
            return key;
        }
    }

    /// <summary>
    /// True when the request carries the key: as a bearer token, or as Git's basic auth with user
    /// x-token.
    /// </summary>
    public static bool Authorized(HttpContext context, CloudData data)
    {
        var header = context.Request.Headers.Authorization.ToString();
        string? given = null;
        if (header.StartsWith("Bearer ", StringComparison.Ordinal)) given = header[7..].Trim();
        else if (header.StartsWith("Basic ", StringComparison.Ordinal))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
                if (pair is ["x-token", var token]) given = token;
            }
            catch (FormatException) { }
        }
        return given is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(Key(data)));
    }

    /// <summary>
    /// Null when the key is good, else the 401 reply the API gives.
    /// </summary>
    public static IResult? Guard(HttpContext context, CloudData data) => Authorized(context, data) ? null : Error(401, "unauthorized", "The API key is missing or not valid.");

    public static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
}
