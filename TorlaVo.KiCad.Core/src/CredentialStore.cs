using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Keeps secrets per endpoint, outside settings.json. Get yields "" when nothing is stored.
/// </summary>
public interface ICredentialStore
{
    string Get(string endpoint);
    void Set(string endpoint, string secret);
    void Delete(string endpoint);
}

/// <summary>
/// Stores the keys in credentials.json beside settings.json; on Unix the file is created readable
/// and writable by its owner only. A failure to read or write becomes a PluginException.
/// </summary>
public sealed class CredentialStore : ICredentialStore
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(Settings.DirectoryPath, "credentials.json");

    public string Get(string endpoint)
    {
        lock (Gate) return Read().GetValueOrDefault(endpoint, "");
    }

    public void Set(string endpoint, string secret)
    {
        lock (Gate)
        {
            var records = Read();
            records[endpoint] = secret;
            Write(records);
        }
    }

    public void Delete(string endpoint)
    {
        lock (Gate)
        {
            var records = Read();
            if (records.Remove(endpoint)) Write(records);
        }
    }

    private static Dictionary<string, string> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(FilePath)) ?? new()
                : new();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new PluginException("The stored credentials cannot be read.", innerMessage: error.Message);
        }
    }

    private static void Write(Dictionary<string, string> records)
    {
        string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Settings.DirectoryPath);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options)) JsonSerializer.Serialize(stream, records);
            File.Move(temporary, FilePath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new PluginException("The credentials cannot be stored on this device.", innerMessage: error.Message);
        }
        finally { File.Delete(temporary); }
    }
}
