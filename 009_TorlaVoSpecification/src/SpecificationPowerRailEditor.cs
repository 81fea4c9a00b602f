/*
 * Edits a power rail specification by holding its numeric fields as text keyed by property name
 * and rebuilding a record from them on demand. Setters store the text and raise change
 * notifications for the edited property and every derived display. Each display, Result and
 * ExceedsAllocation runs Build and then SpecificationPowerRailEstimate.Calculate with the current
 * Mode, so the estimate is recomputed on every read. Parse and argument errors from that work
 * surface as messages or as false rather than exceptions.
 */
namespace TorlaVo.Specification;

public sealed class SpecificationPowerRailEditor : SpecificationViewForm
{
    readonly SpecificationPowerRail _original;
    string _title, _topology, _assumptions;
    /// <summary>
    /// Keys come from nameof on the numeric properties. A key never written reads back as an empty
    /// string through Get.
    /// </summary>
    readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Mode is not stored in Content or Build. Its setter calls Updated(false), so switching mode
    /// refreshes the results without signalling a content change.
    /// </summary>
    string _mode = "Active";

    public IReadOnlyList<string> Topologies { get; } = SpecificationPowerRail.Topologies;
    public IReadOnlyList<string> Modes { get; } = SpecificationPowerRail.Modes;

    public SpecificationPowerRailEditor(SpecificationPowerRail original, IReadOnlyList<SpecificationNode> objects)
    {
        _original = original; _title = original.Title; _topology = original.Topology;
        _assumptions = original.Assumptions;
        InputVoltageV = F(original.InputVoltageV); OutputVoltageV = F(original.OutputVoltageV);
        EfficiencyPercent = F(original.EfficiencyPercent); GroundCurrentMa = F(original.GroundCurrentMa);
        SourceLimitMa = F(original.SourceLimitMa); OutputLimitMa = F(original.OutputLimitMa);
        ActiveCurrentMa = F(original.ActiveCurrentMa); SleepCurrentMa = F(original.SleepCurrentMa);
        StartupCurrentMa = F(original.StartupCurrentMa); CapacitanceUf = F(original.CapacitanceUf);
        RiseTimeMs = F(original.RiseTimeMs);
        // Link edits only raise Content. The estimate displays are not re-notified, because
        // Build's links do not enter the estimate inputs shown here.
        Links = new(original.RelatedObjectIds, objects); Links.PropertyChanged += (_, _) => Changed(nameof(Content));
    }

    public string Id => _original.Id;
    public SpecificationObjectLinksEditor Links { get; }
    public string Title { get => _title; set { Set(ref _title, value); Updated(); } }
    /// <summary>
    /// A null topology is ignored. IsLinear and IsSwitching derive from Topology, so they are
    /// notified along with it.
    /// </summary>
    public string Topology { get => _topology; set { if (value is not null) { Set(ref _topology, value); Updated(); Changed(nameof(IsLinear)); Changed(nameof(IsSwitching)); } } }
    public string Assumptions { get => _assumptions; set { Set(ref _assumptions, value); Updated(); } }
    /// <summary>
    /// A value not contained in Modes is dropped silently, leaving the current mode and raising
    /// nothing.
    /// </summary>
    public string Mode { get => _mode; set { if (Modes.Contains(value)) { Set(ref _mode, value); Updated(false); } } }
    public bool IsLinear => Topology == "Linear regulator";
    public bool IsSwitching => Topology == "Switching converter";

    public string InputVoltageV { get => Get(nameof(InputVoltageV)); set => Put(nameof(InputVoltageV), value); }
    public string OutputVoltageV { get => Get(nameof(OutputVoltageV)); set => Put(nameof(OutputVoltageV), value); }
    public string EfficiencyPercent { get => Get(nameof(EfficiencyPercent)); set => Put(nameof(EfficiencyPercent), value); }
    public string GroundCurrentMa { get => Get(nameof(GroundCurrentMa)); set => Put(nameof(GroundCurrentMa), value); }
    public string SourceLimitMa { get => Get(nameof(SourceLimitMa)); set => Put(nameof(SourceLimitMa), value); }
    public string OutputLimitMa { get => Get(nameof(OutputLimitMa)); set => Put(nameof(OutputLimitMa), value); }
    public string ActiveCurrentMa { get => Get(nameof(ActiveCurrentMa)); set => Put(nameof(ActiveCurrentMa), value); }
    public string SleepCurrentMa { get => Get(nameof(SleepCurrentMa)); set => Put(nameof(SleepCurrentMa), value); }
    public string StartupCurrentMa { get => Get(nameof(StartupCurrentMa)); set => Put(nameof(StartupCurrentMa), value); }
    public string CapacitanceUf { get => Get(nameof(CapacitanceUf)); set => Put(nameof(CapacitanceUf), value); }
    public string RiseTimeMs { get => Get(nameof(RiseTimeMs)); set => Put(nameof(RiseTimeMs), value); }

    /// <summary>
    /// Values refers to the editor's own dictionary, so it reflects later edits made through the
    /// numeric properties.
    /// </summary>
    public object Content => new { Id, Title, Topology, Assumptions, Values = _values, Links = Links?.Build() };
    public string SourceDisplay => Describe(r => $"{Show(r.SourceCurrentMa)} mA · {Show(r.SourcePowerMw)} mW");
    public string ConversionDisplay => Describe(r => $"{Show(r.LossMw)} mW loss");
    public string OutputDisplay => Describe(r => $"{Show(r.OutputCurrentMa)} mA · {Show(r.OutputPowerMw)} mW");
    /// <summary>
    /// A topology issue replaces the margin sentence entirely. Only Startup mode appends the
    /// capacitor charging current.
    /// </summary>
    public string Result => Describe(r => r.TopologyIssue ??
        $"{Mode}: source margin {Show(r.SourceMarginMa)} mA; output margin {Show(r.OutputMarginMa)} mA." +
        (Mode == "Startup" ? $" Capacitor charging adds {Show(r.CapacitorCurrentMa)} mA to the entered startup load." : ""));
    /// <summary>
    /// The rail counts as exceeding its allocation when either margin is negative or the estimate
    /// reports a topology issue. For example, a source margin of -5 mA returns true. Unparsable
    /// input yields false, so it never flags.
    /// </summary>
    public bool ExceedsAllocation
    {
        get
        {
            try
            {
                var estimate = Estimate();
                return estimate.SourceMarginMa < 0 || estimate.OutputMarginMa < 0 || estimate.TopologyIssue is not null;
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException) { return false; }
        }
    }
    public string Guidance => Mode != "Startup"
        ? "Sum loads that overlap in this mode. Blank values stay unknown. Check efficiency at the selected load, source tolerance, dropout, transient response and temperature before choosing parts."
        : "Full linear ramp from 0 V; startup loads and capacitor charging overlap. Converter power uses the final output voltage as an envelope. Actual peaks, current limiting and sequencing need circuit verification.";

    /// <summary>
    /// The with expression keeps every field of the original that this editor does not set,
    /// including Id. Each text is parsed again on every call.
    /// </summary>
    public SpecificationPowerRail Build() => _original with
    {
        Title = Title, Topology = Topology, Assumptions = Assumptions, RelatedObjectIds = Links.Build(),
        InputVoltageV = P(InputVoltageV), OutputVoltageV = P(OutputVoltageV), EfficiencyPercent = P(EfficiencyPercent),
        GroundCurrentMa = P(GroundCurrentMa), SourceLimitMa = P(SourceLimitMa), OutputLimitMa = P(OutputLimitMa),
        ActiveCurrentMa = P(ActiveCurrentMa), SleepCurrentMa = P(SleepCurrentMa), StartupCurrentMa = P(StartupCurrentMa),
        CapacitanceUf = P(CapacitanceUf), RiseTimeMs = P(RiseTimeMs)
    };

    /// <summary>
    /// Doubles the entered full ramp time and switches to Startup mode. For example, 250 ms becomes
    /// 500 ms and 500000 becomes 1000000, while 500001, zero or negative values are rejected.
    /// </summary>
    public void SlowStartup()
    {
        const decimal maximumRampMs = 500000, tentativeMultiplier = 2;
        var rise = P(RiseTimeMs);
        if (rise is null) throw new InvalidOperationException("Enter the full ramp time before exploring a slower startup.");
        if (rise <= 0 || rise > maximumRampMs) throw new InvalidOperationException("Doubling the full ramp time would exceed the supported range.");
        // RiseTimeMs goes through Put, which raises content and display changes. The Mode
        // assignment only takes effect if Modes contains "Startup".
        RiseTimeMs = F(rise * tentativeMultiplier); Mode = "Startup";
    }

    SpecificationPowerRailEstimate Estimate() => SpecificationPowerRailEstimate.Calculate(Build(), Mode);
    /// <summary>
    /// Only ArgumentException and FormatException become the returned text; any other exception
    /// propagates to the caller.
    /// </summary>
    string Describe(Func<SpecificationPowerRailEstimate, string> format) { try { return format(Estimate()); } catch (Exception exception) when (exception is ArgumentException or FormatException) { return exception.Message; } }
    string Get(string key) => _values.GetValueOrDefault(key, "");
    void Put(string key, string value) { _values[key] = value; Changed(key); Updated(); }
    /// <summary>
    /// Pass false when the change does not alter the built record, as with Mode.
    /// </summary>
    void Updated(bool content = true) { if (content) Changed(nameof(Content)); Changed(nameof(SourceDisplay)); Changed(nameof(ConversionDisplay)); Changed(nameof(OutputDisplay)); Changed(nameof(Result)); Changed(nameof(Guidance)); Changed(nameof(ExceedsAllocation)); }
    static decimal? P(string value) => SpecificationDesignViewEditor.Parse(value);
    static string F(decimal? value) => SpecificationDesignViewEditor.Format(value);
    /// <summary>
    /// Null shows as "unknown". Nonzero magnitudes below 0.001 use scientific notation, so 0.0004
    /// gives "4E-4", while 1.23456 gives "1.235" and 0 gives "0".
    /// </summary>
    static string Show(decimal? value) { if (value is not { } number) return "unknown"; return number.ToString(number != 0 && Math.Abs(number) < .001m ? "0.###E+0" : "0.###", System.Globalization.CultureInfo.InvariantCulture); }
}
