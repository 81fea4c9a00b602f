/*
 * Models a staged idea-gathering canvas: topics are grouped by journey stage, the user picks one,
 * writes or includes notes, and BuildPrompt turns the included topics into one conversation
 * message. The canvas owns every topic and subscribes to each topic's PropertyChanged, so Include
 * and Note edits refresh its counts and summary. Stage, Selected, Outline and LayerSeparation are
 * the mutable inputs; Artwork, OutlinePath, Scene, Sparks and the counts are recomputed on each
 * read, so each setter names the derived properties it affects to Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.Specification;

public sealed class SpecificationIdeaCanvas : SpecificationViewForm {
    private SpecificationIdeaTopic _selected;
    private bool _showAssembly;
    private bool _hasOutlineSketch;

    /// <summary>
    /// Starts on the first journey step; _selected starts on Topics[0], which is also the only
    /// topic created with selected set to true.
    /// </summary>
    private SpecificationJourneyStep _stage = SpecificationJourney.Steps[0];
    /// <summary>
    /// Must be one of Outlines; Clear resets it to this same default.
    /// </summary>
    private string _outline = "Rectangle";

    public IReadOnlyList<string> Outlines { get; } = new[] {
        "Rectangle",
        "Round",
        "Custom"
    };
    /// <summary>
    /// Kept within 0 to 100 by the LayerSeparation setter.
    /// </summary>
    private double _layerSeparation = 65;

    private string _inspirationStatus = "";

    public SpecificationIdeaCanvas() {
        Topics = CreateTopics();
        _selected = Topics[0];
        // The canvas keeps these subscriptions for the topics' whole life; TopicChanged turns
        // topic edits into canvas-level change notifications.
        foreach (SpecificationIdeaTopic topic in Topics)
            topic.PropertyChanged += TopicChanged;
    }

    public IReadOnlyList<SpecificationIdeaTopic> Topics { get; }
    public IEnumerable<SpecificationIdeaTopic> VisibleTopics => Topics.Where(topic => topic.StageNumber == Stage.Number);
    public SpecificationJourneyStep Stage {
        get => _stage;
        set {
            // Null, a step outside SpecificationJourney.Steps and the current step are all
            // ignored, so no notifications fire for them.
            if (value is null || !SpecificationJourney.Steps.Contains(value) || value == _stage) return;
            Set(ref _stage, value);
            // This must come after the stage is stored, because the Selected setter only accepts
            // topics visible in the new stage. First relies on the new stage having at least one
            // topic; CreateTopics gives each stage from 01 to 05 five topics.
            Selected = VisibleTopics.First();
            Changed(nameof(VisibleTopics));
            Changed(nameof(Artwork));
            Changed(nameof(IsMechanical));
            Changed(nameof(Scene));
        }
    }

    public SpecificationIdeaTopic Selected {
        get => _selected;
        set {
            // Only a topic in the current stage can be selected; anything else leaves the
            // selection unchanged.
            if (value is null || !VisibleTopics.Contains(value)) return;
            Set(ref _selected, value);
            // Exactly one topic ends with IsSelected true, so each topic can draw its own
            // highlight.
            foreach (SpecificationIdeaTopic topic in Topics)
                topic.IsSelected = topic == value;
            Changed(nameof(Sparks));
            // A status message about a spark belongs to the previous topic, so it is cleared.
            InspirationStatus = "";
        }
    }

    public bool IsMechanical => Stage.Number == "03";

    public bool ShowAssembly {
        get => _showAssembly;
        set {
            Set(ref _showAssembly, value);
            Changed(nameof(Artwork));
        }
    }

    /// <summary>
    /// The assembly view takes precedence over the stage image; stage numbers without their own
    /// case, such as 01, fall back to the last arm.
    /// </summary>
    public string Artwork => ShowAssembly ? "assembled-board-v1.png" : Stage.Number switch {
        "02" => "capabilities-v1.png",
        "03" => "shape-and-fit-v1.png",
        "04" => "circuit-detail-v1.png",
        "05" => "stackup-v1.png",
        _ => "idea-to-board-v1.png"
    };

    public string Outline {
        get => _outline;
        set {
            // Unknown names and the current value are ignored, so the sketch flag and the topic's
            // inclusion change only on a real switch.
            if (!Outlines.Contains(value) || value == _outline) return;
            Set(ref _outline, value);
            // BuildPrompt adds the sketch preference only after the user has picked an outline;
            // Clear resets this flag.
            _hasOutlineSketch = true;
            Changed(nameof(OutlinePath));
            Changed(nameof(Scene));
            // Choosing a shape also puts the outline topic into the brief; Single expects exactly
            // one topic with the id "outline", as CreateTopics provides.
            Topics.Single(topic => topic.Id == "outline").Include = true;
        }
    }

    /// <summary>
    /// The last arm covers "Rectangle" and any other value.
    /// </summary>
    public string OutlinePath => Outline switch {
        "Round" => "M280 120 A100 100 0 1 1 80 120 A100 100 0 1 1 280 120 Z",
        "Custom" => "M40 24 H265 V64 H328 V208 H40 Z",
        _ => "M48 24 H312 Q328 24 328 40 V200 Q328 216 312 216 H48 Q32 216 32 200 V40 Q32 24 48 24 Z"
    };

    public int IncludedCount => Topics.Count(topic => topic.Include);
    /// <summary>
    /// For example, three included topics give "3 topics in your conversation brief".
    /// </summary>
    public string BriefSummary => IncludedCount switch {
        0 => "Your next idea starts here",
        1 => "1 topic in your conversation brief",
        _ => $"{IncludedCount} topics in your conversation brief"
    };
    /// <summary>
    /// True also for a note on a topic that is not included, so a note is counted even when it
    /// won't be sent.
    /// </summary>
    public bool HasNotes => Topics.Any(topic => topic.Include || !string.IsNullOrWhiteSpace(topic.Note));

    public string BuildPrompt() {
        // With nothing included the message is the stage prompt alone, with no brief heading or
        // closing request.
        if (IncludedCount == 0) return Stage.Prompt;
        var brief = new System.Text.StringBuilder(Stage.Prompt)
            .Append("\n\nMy conversation brief (exploratory wishes, not yet agreed requirements):");
        foreach (SpecificationIdeaTopic topic in Topics.Where((SpecificationIdeaTopic topic) => topic.Include)) {
            // The 800 limit is checked against the raw note, before trimming, and matches the
            // limit AddSpark enforces.
            if (topic.Note.Length > 800)
                throw new InvalidOperationException("Keep each idea note within 800 characters.");
            brief.Append("\n- ").Append(topic.Label).Append(": ")
                 .Append(string.IsNullOrWhiteSpace(topic.Note) ? topic.Question : topic.Note.Trim());
            if (topic.Id == "outline" && _hasOutlineSketch)
                brief.Append(" Sketch preference: ").Append(Outline)
                     .Append("; dimensions and mounting are still to be agreed.");
        }
        brief.Append("\nStart with one useful design question. Keep unanswered choices open and propose wording for my review.");
        // The total, stage prompt included, must stay within 8000 characters; for example, ten
        // notes of 800 characters already exceed it.
        if (brief.Length > 8000)
            throw new InvalidOperationException("This brief is too long for one conversation message. Include fewer topics or shorten the notes.");
        return brief.ToString();
    }

    public void Clear() {
        foreach (SpecificationIdeaTopic topic in Topics) {
            topic.Note = "";
            topic.Include = false;
        }
        // The backing field is written directly so the Outline setter does not run and re-include
        // the outline topic that the loop just excluded. Stage, selection and layer separation are
        // left as they are.
        _outline = "Rectangle";
        _hasOutlineSketch = false;
        Changed(nameof(Outline));
        Changed(nameof(OutlinePath));
        Changed(nameof(Scene));
        InspirationStatus = "";
    }

    private void TopicChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) {
        // Only Include and Note edits affect the brief; IsSelected changes, which every selection
        // switch causes, are filtered out here.
        if (args.PropertyName is not (nameof(SpecificationIdeaTopic.Include) or nameof(SpecificationIdeaTopic.Note)))
            return;
        Changed(nameof(IncludedCount));
        Changed(nameof(BriefSummary));
        Changed(nameof(HasNotes));
        Changed(nameof(IncludedTopics));
    }

    /// <summary>
    /// Five topics per stage, ids unique across all stages; each stage reuses the same five X, Y
    /// positions, with its first topic at 125, 90.
    /// </summary>
    private static SpecificationIdeaTopic[] CreateTopics() => new[] {
        new SpecificationIdeaTopic("01", "application", "Application", "The thing you wish existed", "Who uses this product, and what problem should it solve?", 125, 90, true),
        new SpecificationIdeaTopic("01", "people", "People", "Picture a day using it", "Where and how will someone use this product?", 30, 28),
        new SpecificationIdeaTopic("01", "experience", "Experience", "What should feel effortless?", "How should the user interact with it, including buttons, feedback and setup?", 220, 28),
        new SpecificationIdeaTopic("01", "success", "Success", "A moment that makes it work", "What observable result would make this product successful?", 30, 158),
        new SpecificationIdeaTopic("01", "priorities", "Priorities", "Choose what matters most", "What matters most: cost, quality, availability, size or room to grow?", 220, 158),
        new SpecificationIdeaTopic("02", "compute", "MCU / compute", "The brain of your board", "Do you have a preferred MCU, vendor, software ecosystem or major IC?", 125, 90),
        new SpecificationIdeaTopic("02", "radio", "Radio", "Connect it to the world", "Which RF technology or module do you want to explore, and for which markets?", 30, 28),
        new SpecificationIdeaTopic("02", "sensors", "Sensors", "Give it a sense of its world", "What should it measure, with what range, accuracy and response time?", 220, 28),
        new SpecificationIdeaTopic("02", "power", "Power", "Energy for every moment", "Battery or external power? What lifetime, charging and low-power behavior do you want?", 30, 158),
        new SpecificationIdeaTopic("02", "connectors", "Connectors", "Where your board meets others", "Which connectors, signals and power interfaces are already in mind?", 220, 158),
        new SpecificationIdeaTopic("03", "outline", "Outline", "Find your board's shape", "What board shape and maximum dimensions fit your product?", 125, 90),
        new SpecificationIdeaTopic("03", "mounting", "Mounting", "Give every fastener a place", "What mounting holes, fixing method and tolerances are needed?", 30, 28),
        new SpecificationIdeaTopic("03", "antenna", "Antenna space", "Make room for the radio", "Where could the antenna sit relative to the enclosure, battery and nearby metal?", 220, 28),
        new SpecificationIdeaTopic("03", "enclosure", "Enclosure", "A home for the electronics", "What enclosure material, connector access and component height limits are known?", 30, 158),
        new SpecificationIdeaTopic("03", "environment", "Environment", "Design for its everyday life", "What temperature, vibration, humidity, water and dust exposure should it handle?", 220, 158),
        new SpecificationIdeaTopic("04", "startup", "Startup", "Bring the board to life", "What should happen at power-on before normal operation begins?", 125, 90),
        new SpecificationIdeaTopic("04", "interfaces", "Interfaces", "Let the blocks work together", "Which signals connect the blocks and what timing or voltage limits matter?", 30, 28),
        new SpecificationIdeaTopic("04", "analog", "Analog", "Keep small signals meaningful", "What gain, noise, bandwidth and ADC limits should be explored?", 220, 28),
        new SpecificationIdeaTopic("04", "sleep", "Sleep & wake", "Spend energy with purpose", "What can sleep, what stays awake, and which events wake the product?", 30, 158),
        new SpecificationIdeaTopic("04", "faults", "Faults", "Plan for the unexpected", "How should it detect faults and recover into a safe state?", 220, 158),
        new SpecificationIdeaTopic("05", "placement", "Placement", "Give every block a home", "Which parts, connectors and sensitive circuits have placement priorities?", 125, 90),
        new SpecificationIdeaTopic("05", "stackup", "Stackup", "Explore the layers beneath", "What layer count, material, impedance or manufacturing constraints need review?", 30, 28),
        new SpecificationIdeaTopic("05", "routing", "Routing", "Connect with intent", "Which nets need special treatment for current, noise, timing or isolation?", 220, 28),
        new SpecificationIdeaTopic("05", "assembly", "Assembly", "Make it practical to build", "What assembly volume, process and component availability goals should guide the design?", 30, 158),
        new SpecificationIdeaTopic("05", "test", "Test & review", "Know what a good board means", "What test access, acceptance evidence and EU/EEA and US reviews are needed before fabrication?", 220, 158)
    };

    public double LayerSeparation {
        get => _layerSeparation;
        set {
            // NaN and infinities are ignored; finite values are clamped, so 140 becomes 100 and -5
            // becomes 0.
            if (!double.IsFinite(value)) return;
            Set(ref _layerSeparation, Math.Clamp(value, 0, 100));
            Changed(nameof(Scene));
        }
    }

    /// <summary>
    /// Built anew on each read from the canvas's current stage, outline and layer separation.
    /// </summary>
    public SpecificationIdeaScene Scene => SpecificationIdeaScene.Create(this);

    public IEnumerable<SpecificationIdeaTopic> IncludedTopics => Topics.Where(t => t.Include);
    public string InspirationStatus { get => _inspirationStatus; private set => Set(ref _inspirationStatus, value); }
    /// <summary>
    /// Derived from the selected topic's id on each read, which is why the Selected setter
    /// announces it.
    /// </summary>
    public IReadOnlyList<SpecificationIdeaSpark> Sparks => SpecificationIdeaSpark.For(Selected.Id);

    public void Revisit(SpecificationIdeaTopic topic) {
        // Rejects topics that this canvas did not create.
        if (!Topics.Contains(topic)) return;
        // The stage is switched first so the Selected setter sees the topic as visible. If the
        // topic already belongs to the current stage, the Stage setter returns early and only the
        // selection moves.
        Stage = SpecificationJourney.Steps.Single(step => step.Number == topic.StageNumber);
        Selected = topic;
    }

    public void AddSpark(SpecificationIdeaSpark spark) {
        // Only a spark offered for the selected topic is accepted.
        if (!Sparks.Contains(spark)) return;
        string existing = Selected.Note.Trim();
        string line = "Explore: " + spark.Wish;
        // A line already in the note, compared exactly line by line, is not added twice, but the
        // topic is still included and the confirmation shown.
        if (!existing.Split('\n').Contains(line, StringComparer.Ordinal)) {
            string updated = string.IsNullOrEmpty(existing) ? line : existing + "\n" + line;
            // For example, a 790-character note plus a newline plus a 19-character line gives 810,
            // so the note and Include stay unchanged and only the status message is set.
            if (updated.Length > 800) {
                InspirationStatus = "Make a little room in your note before adding another starting point (800 characters maximum).";
                return;
            }
            Selected.Note = updated;
        }
        Selected.Include = true;
        InspirationStatus = "Added to your brief. Make the wording your own.";
    }
}

/// <summary>
/// One question on the canvas: fixed stage, id, text and position, plus the user's editable note
/// and inclusion flag. Its PropertyChanged events drive the owning canvas's summary.
/// </summary>
public sealed class SpecificationIdeaTopic : SpecificationViewForm {
    private string _note = "";
    private bool _include;
    private bool _isSelected;

    /// <summary>
    /// x and y are the topic's position on the canvas; selected sets only its initial highlight
    /// state.
    /// </summary>
    public SpecificationIdeaTopic(string stageNumber, string id, string label, string caption, string question, int x, int y, bool selected = false) {
        _isSelected = selected;
        StageNumber = stageNumber;
        Id = id;
        Label = label;
        Caption = caption;
        Question = question;
        X = x;
        Y = y;
    }

    public string StageNumber { get; }
    public string Id { get; }
    public string Label { get; }
    public string Caption { get; }
    public string Question { get; }
    public int X { get; }
    public int Y { get; }

    public string Note {
        get => _note;
        set => Set(ref _note, value);
    }

    public bool Include {
        get => _include;
        set => Set(ref _include, value);
    }

    public bool IsSelected {
        get => _isSelected;
        // Internal so that selection is changed by the canvas's Selected setter, which keeps
        // exactly one topic marked.
        internal set => Set(ref _isSelected, value);
    }
}
