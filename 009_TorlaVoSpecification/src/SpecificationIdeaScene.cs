namespace TorlaVo.Specification;

/// <summary>One layer of the idea scene's exploded board: its name and its vertical offset in the stage view.</summary>
public sealed record SpecificationIdeaSceneLayer(string Name, double Offset);

/// <summary>One topic marker of the idea scene: where it sits in the stage view and whether it is in the brief.</summary>
public sealed record SpecificationIdeaSceneMarker(string TopicId, string Label, int X, int Y, bool Included, bool Selected);

/// <summary>
/// What the idea canvas draws for its current state: the stage, the board outline sketch, the board
/// layers spread apart by the chosen separation (0 to 100) and the stage's topic markers.
/// </summary>
public sealed record SpecificationIdeaScene(
    string StageNumber,
    string OutlinePath,
    bool ShowAssembly,
    IReadOnlyList<SpecificationIdeaSceneLayer> Layers,
    IReadOnlyList<SpecificationIdeaSceneMarker> Markers)
{
    private static readonly string[] LayerNames = ["Top components", "Top copper", "Core", "Bottom copper", "Bottom components"];

    /// <summary>
    /// Layers are spaced evenly: at separation 0 they lie flat on each other, at 100 neighbouring
    /// layers sit 40 view units apart; the assembled view always shows them flat.
    /// </summary>
    public static SpecificationIdeaScene Create(SpecificationIdeaCanvas canvas)
    {
        var spacing = canvas.ShowAssembly ? 0 : canvas.LayerSeparation * 0.4;
        return new(canvas.Stage.Number, canvas.OutlinePath, canvas.ShowAssembly,
            LayerNames.Select((name, index) => new SpecificationIdeaSceneLayer(name, index * spacing)).ToArray(),
            canvas.VisibleTopics.Select(topic => new SpecificationIdeaSceneMarker(topic.Id, topic.Label, topic.X, topic.Y, topic.Include, topic.IsSelected)).ToArray());
    }
}

/// <summary>A starting point the canvas offers for a topic: a wish the user can add to its note and make their own.</summary>
public sealed record SpecificationIdeaSpark(string TopicId, string Wish)
{
    private static readonly SpecificationIdeaSpark[] All =
    [
        new("application", "a device that solves one everyday annoyance reliably"), new("application", "a small product a maker can build and repair"),
        new("people", "use at home by people without technical training"), new("people", "use outdoors while wearing gloves"),
        new("experience", "setup in under a minute with one button"), new("experience", "clear light or sound feedback for every state"),
        new("success", "a visible result within seconds of switching on"), new("success", "months of use without attention"),
        new("priorities", "low cost with parts that stay available"), new("priorities", "high quality and room to grow later"),
        new("compute", "a widely used MCU with a mature toolchain"), new("compute", "a vendor ecosystem I already know"),
        new("radio", "Bluetooth Low Energy to a phone"), new("radio", "Wi-Fi to a home network"),
        new("sensors", "temperature and humidity measurement"), new("sensors", "motion or presence detection"),
        new("power", "long battery life with deep sleep"), new("power", "USB-C power and charging"),
        new("connectors", "a USB-C port for power and data"), new("connectors", "a header for a plug-in sensor"),
        new("outline", "a board that fits a standard enclosure"), new("outline", "a round board for a compact housing"),
        new("mounting", "four corner mounting holes"), new("mounting", "snap-in mounting without screws"),
        new("antenna", "an antenna at a board edge away from metal"), new("antenna", "a module with an integrated antenna"),
        new("enclosure", "a plastic enclosure with one opening for the connector"), new("enclosure", "low component heights under a slim lid"),
        new("environment", "indoor use at room temperature"), new("environment", "outdoor use in rain and dust"),
        new("startup", "a defined safe state before the firmware runs"), new("startup", "a short self-check at power-on"),
        new("interfaces", "I2C between the MCU and sensors"), new("interfaces", "SPI for a display or memory"),
        new("analog", "a clean path from a small sensor signal to the ADC"), new("analog", "a simple voltage divider measurement"),
        new("sleep", "wake on a button press"), new("sleep", "wake on a timer to measure"),
        new("faults", "a watchdog that restarts a stuck firmware"), new("faults", "protection against reversed power"),
        new("placement", "connectors on one edge"), new("placement", "sensitive analog parts away from the radio"),
        new("stackup", "a simple two-layer board"), new("stackup", "four layers with solid ground"),
        new("routing", "wide traces for the power path"), new("routing", "short, guarded analog traces"),
        new("assembly", "single-sided assembly"), new("assembly", "hand-solderable prototypes"),
        new("test", "test points for power rails and programming"), new("test", "a functional test before shipping")
    ];

    /// <summary>The starting points offered for one topic, in catalogue order.</summary>
    public static IReadOnlyList<SpecificationIdeaSpark> For(string topicId) => All.Where(spark => spark.TopicId == topicId).ToArray();
}
