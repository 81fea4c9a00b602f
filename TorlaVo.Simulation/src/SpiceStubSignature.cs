using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.Simulation;

/// <summary>
/// The catalog key of a stub request: what the part is (library id, value or model hint) and its
/// pins in order (number, name, role). The reference and the nets it is wired to are left out,
/// so every placement of the same part shares one stub.
/// </summary>
public static class SpiceStubSignature
{
    public static string For(SpiceStubRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var text = new StringBuilder()
            .Append(request.LibId).Append('\n')
            .Append(request.ValueOrModelHint?.Trim() ?? string.Empty).Append('\n');
        foreach (var pin in request.Pins)
        {
            text.Append(pin.Number).Append('\t')
                .Append(pin.Name).Append('\t')
                .Append(((int)pin.Role).ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
