/*
 * Builds a SPICE subcircuit for any request from its pins alone, naming the pins p1..pN and tying
 * each one to ground through a resistor: 10 kΩ for power-supply pins and 1 GΩ for all others. When
 * the lib id marks the part as a linear or switching regulator, the first pin named VOUT, VO or
 * OUT gets a DC voltage source instead, but only if a voltage can be read from that pin's net, the
 * value hint or the lib id. TryGetStub always returns true.
 */
using System.Globalization;
using System.Text;

namespace TorlaVo.Simulation;

public sealed class DeterministicStubFactory : ISpiceStubProvider
{
    public const double HighImpedanceOhms = 1e9;
    public const double SupplyLoadOhms = 10000;

    private const string NamePrefix = "STUB_";

    private static readonly string[] s_regulatorLibIdPrefixes =
    {
        "Regulator_Linear:",
        "Regulator_Switching:",
    };

    private static readonly string[] s_outputPinNames = { "VOUT", "VO", "OUT" };

    public bool TryGetStub(SpiceStubRequest request, out SpiceStub stub)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The reference is turned into a subcircuit name, e.g. "R-3" becomes "STUB_R_3" and an
        // empty reference becomes "STUB_PART".
        var subcircuitName = NamePrefix + Sanitize(request.Reference);
        var pinCount = request.Pins.Count;
        var pinNames = new string[pinCount];
        for (var i = 0; i < pinCount; i++)
        {
            // Pin names are positional and 1-based, so the header's node order matches the order
            // of request.Pins.
            pinNames[i] = "p" + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        // Nominal-only regulator must deliver its rated output voltage on the output
        // pin. Any other pin is terminated with a resistive load to ground.
        var regulatedOutputIndex = -1;
        var regulatedVoltage = 0.0;
        if (IsRegulatorLibId(request.LibId))
        {
            var outputIndex = FindOutputPinIndex(request.Pins);
            // Without an output pin or a readable voltage, the index stays at -1 and every pin,
            // the output included, becomes a resistor.
            if (outputIndex >= 0 && TryDetermineRegulatedVoltage(request, request.Pins[outputIndex], out regulatedVoltage))
            {
                regulatedOutputIndex = outputIndex;
            }
        }

        var header = pinNames.Length == 0
            ? ".subckt " + subcircuitName
            : ".subckt " + subcircuitName + " " + string.Join(' ', pinNames);

        var lines = new List<string> { header };
        for (var i = 0; i < pinCount; i++)
        {
            var index = (i + 1).ToString(CultureInfo.InvariantCulture);
            if (i == regulatedOutputIndex)
            {
                // Emits a source from the pin to node 0, e.g. "V2 p2 0 3.3" for the second pin at
                // 3.3 V.
                lines.Add("V" + index + " " + pinNames[i] + " 0 " +
                          regulatedVoltage.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                var loadOhms = request.Pins[i].Role == SpiceStubPinRole.PowerSupply
                    ? SupplyLoadOhms
                    : HighImpedanceOhms;
                lines.Add("R" + index + " " + pinNames[i] + " 0 " +
                          loadOhms.ToString(CultureInfo.InvariantCulture));
            }
        }

        lines.Add(".ends " + subcircuitName);

        stub = new SpiceStub(subcircuitName, lines);
        return true;
    }

    private static bool IsRegulatorLibId(string libId)
    {
        return Array.Exists(s_regulatorLibIdPrefixes,
            prefix => libId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static int FindOutputPinIndex(IReadOnlyList<SpiceStubPin> pins)
    {
        for (var i = 0; i < pins.Count; i++)
        {
            // Names are compared case-insensitively, and the first matching pin in request order
            // wins.
            if (Array.Exists(s_outputPinNames,
                    name => string.Equals(pins[i].Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return i;
            }
        }

        return -1;
    }

    private static bool TryDetermineRegulatedVoltage(SpiceStubRequest request, SpiceStubPin outputPin, out double voltage)
    {
        // The net name takes precedence over the value hint, and the value hint over the lib id.
        if (TryParseRailVoltage(outputPin.Net, out voltage))
        {
            return true;
        }

        return TryParseModelVoltageToken(request.ValueOrModelHint, out voltage) ||
               TryParseModelVoltageToken(request.LibId, out voltage);
    }

    private static bool TryParseModelVoltageToken(string text, out double voltage)
    {
        voltage = 0;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Reads the text after the last dash, which must contain a dot: "X-3.3" gives 3.3, while
        // "X-5" and a trailing dash are rejected.
        var dash = text.LastIndexOf('-');
        if (dash < 0 || dash == text.Length - 1)
        {
            return false;
        }

        var token = text.Substring(dash + 1);
        if (!token.Contains('.', StringComparison.Ordinal))
        {
            return false;
        }

        if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out voltage) ||
            !double.IsFinite(voltage) || voltage <= 0)
        {
            return false;
        }

        return true;
    }

    private static bool TryParseRailVoltage(string? net, out double voltage)
    {
        voltage = 0;
        if (string.IsNullOrEmpty(net))
        {
            return false;
        }

        // Parses rail names such as "+3V3": the '+' is dropped, "3" before the V is the whole part
        // and "3" after it adds 3/10, giving 3.3. For "1V05" the result is 1 + 5/100 = 1.05, and
        // "5V" gives 5.
        var normalizedNet = net.TrimStart('+');
        var marker = normalizedNet.IndexOf('V', StringComparison.OrdinalIgnoreCase);
        // A V at index 0 (as in "VCC") or no V at all means there is no leading number.
        if (marker <= 0)
        {
            return false;
        }

        var wholeText = normalizedNet.Substring(0, marker);
        var fractionText = normalizedNet.Substring(marker + 1);
        if (!int.TryParse(wholeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
        {
            return false;
        }

        double value = whole;
        // If the text after the V is not an integer (e.g. "3_A"), it is ignored and only the whole
        // part is used.
        if (fractionText.Length > 0 &&
            int.TryParse(fractionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fraction))
        {
            value = whole + fraction / Math.Pow(10, fractionText.Length);
        }

        // Zero is rejected, so "0V" fails while "0V8" gives 0.8.
        if (!double.IsFinite(value) || value <= 0)
        {
            return false;
        }

        voltage = value;
        return true;
    }

    private static string Sanitize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Any character that is not a letter or digit becomes '_'.
            builder.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        }

        return builder.Length == 0 ? "PART" : builder.ToString();
    }
}
