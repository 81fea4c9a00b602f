/*
 * Compiles a design spec into a flat board design. Each archetype entry point builds circuit
 * blocks into parts, turns their pins into named nets, and numbers reference designators from
 * per-prefix counters shared across the build. The shield, standalone-module and MCU-module paths
 * all pass spec interface phrases through one shared step. That step picks GPIO pins, places LED
 * and button blocks, and otherwise tries a catalog lookup or block authoring through an optional
 * hook, leaving a note when nothing resolves. The standalone path also bridges uncovered
 * centerpieces, rebinds LED indicators onto their ports, and materializes deferred connector, ESD
 * and power-distribution requirements. Every path ends with power flags, the power-net list and
 * the required symbol and footprint libraries.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Deterministic macro synthesizer: turns a <see cref="DesignSpec"/> (and, for the shield
/// archetype, its <see cref="PinAllocationResult"/>) into a <see cref="BoardDesign"/> built
/// from reviewed circuit blocks — parts, pin/net bindings, power nets and notes only.
/// </summary>
public static class BoardDesignAssembler
{
    /// <summary>
    /// Net names shared by every archetype. Blocks are built with GND as their ground net, and all
    /// three names are appended to the design's power-net list at the end of each entry point.
    /// </summary>
    private const string Net5V = "+5V";
    private const string Net3V3 = "+3V3";
    private const string NetGnd = "GND";

    /// <summary>
    /// Pure deterministic compile of the demo shield: fixed parts, fixed refdes, fixed net names.
    /// </summary>
    public static BoardDesign AssembleDemoShield()
    {
        // One counter map feeds every AddBlock and header call below, so designators are handed
        // out in call order. The LED blocks are added first and take the lowest numbers of their
        // prefixes.
        BoardDesign design = new() { UsesHandAuthoredBoardAnchors = true };
        Dictionary<string, int> refCounters = new(StringComparer.Ordinal);

        // Fixed shield pinout: LEDs on D2, D3, D5 and D6, and buttons on D7 and D8. The index i
        // gives the labels, so D5 drives LED3 and D8 drives BTN2.
        string[] ledSignals = ["D2", "D3", "D5", "D6"];
        for (int i = 0; i < ledSignals.Length; i++)
        {
            AddBlock(design, refCounters, "led_gpio", $"LED{i + 1}",
                new BlockInputs
                {
                    InstanceLabel = $"LED{i + 1}",
                    SupplyVoltageV = 5,
                    SignalNet = ledSignals[i],
                    GroundNet = NetGnd,
                });
        }

        string[] buttonSignals = ["D7", "D8"];
        for (int i = 0; i < buttonSignals.Length; i++)
        {
            AddBlock(design, refCounters, "button_gpio", $"BTN{i + 1}",
                new BlockInputs
                {
                    InstanceLabel = $"BTN{i + 1}",
                    SupplyVoltageV = 5,
                    SignalNet = buttonSignals[i],
                    GroundNet = NetGnd,
                });
        }

        // The buzzer and relay drivers take fixed digital signals D9 and D10, which the digital
        // headers added later carry on the same net names.
        AddBlock(design, refCounters, "buzzer_driver", "BUZ1",
            new BlockInputs { InstanceLabel = "BUZ1", SupplyVoltageV = 5, SignalNet = "D9", GroundNet = NetGnd });

        AddBlock(design, refCounters, "i2c_header_with_pullups", "I2C1",
            new BlockInputs { InstanceLabel = "I2C1", SupplyVoltageV = 3.3, GroundNet = NetGnd },
            // The block-local I2C nets join the board's SDA/SCL header nets.
            new Dictionary<string, string>(StringComparer.Ordinal) { ["I2C1_SDA"] = "SDA", ["I2C1_SCL"] = "SCL" });

        AddBlock(design, refCounters, "ldo_3v3_from_5v", "U_LDO",
            new BlockInputs { InstanceLabel = "U_LDO", SupplyVoltageV = 5, GroundNet = NetGnd });

        AddBlock(design, refCounters, "power_test_points", "TP",
            new BlockInputs { InstanceLabel = "TP", SupplyVoltageV = 5, GroundNet = NetGnd });

        AddArduinoHeaders(design, refCounters);

        AddBlock(design, refCounters, "relay_driver", "RLY1",
            new BlockInputs { InstanceLabel = "RLY1", SupplyVoltageV = 5, SignalNet = "D10", GroundNet = NetGnd });

        // The transceiver's receive, drive and direction nets are renamed onto D0, D1 and D4 of
        // the digital header. Any block net missing from the map keeps its block-local name.
        AddBlock(design, refCounters, "rs485", "RS4851",
            new BlockInputs { InstanceLabel = "RS4851", SupplyVoltageV = 5, GroundNet = NetGnd },
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["RS4851_RO"] = "D0",
                ["RS4851_DI"] = "D1",
                ["RS4851_DIR"] = "D4",
            });

        // Document-level power flags so KiCad ERC treats the power nets as driven.
        AddPowerFlags(design);

        // Power nets are appended after the flags. The list always ends +5V, +3V3, GND in that
        // order, whichever rails the parts actually use.
        design.PowerNets.Add(Net5V);
        design.PowerNets.Add(Net3V3);
        design.PowerNets.Add(NetGnd);

        // Runs last so the symbol set also covers the PWR_FLAG parts that were just added.
        PopulateRequiredAssets(design);

        return design;
    }

    /// <summary>
    /// Synchronous wrapper around <see cref="AssembleFromSpecAsync"/> for the Arduino shield archetype.
    /// </summary>
    public static BoardDesign AssembleFromSpec(
        DesignSpec spec, PinAllocationResult pinAllocation)
        => AssembleFromSpecAsync(spec, pinAllocation).GetAwaiter().GetResult();

    /// <summary>
    /// Builds the Arduino shield from the spec. Interfaces come first so LED and button pins can
    /// come from the pin allocation. The I2C header is added only if some phrase named I2C, then
    /// the regulator, headers and power flags follow.
    /// </summary>
    public static async Task<BoardDesign> AssembleFromSpecAsync(
        DesignSpec spec,
        PinAllocationResult pinAllocation,
        BlockAuthoringHook? authoringHook = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);

        BoardDesign design = new() { UsesHandAuthoredBoardAnchors = true };
        Dictionary<string, int> refCounters = new(StringComparer.Ordinal);

        // The shield passes no deferral lists, so connector and ESD phrases go down the
        // catalog/authoring path like any other unknown interface.
        bool hasI2c = await ApplyInterfacesAsync(
            design, spec, pinAllocation, authoringHook, refCounters,
            GpioPinPools.For(DesignArchetype.ArduinoShield), null, ct).ConfigureAwait(false);
        if (hasI2c)
        {
            AddBlock(design, refCounters, "i2c_header_with_pullups", "I2C1",
                new BlockInputs { InstanceLabel = "I2C1", SupplyVoltageV = 3.3, GroundNet = NetGnd },
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["I2C1_SDA"] = "SDA",
                    ["I2C1_SCL"] = "SCL",
                });
        }

        AddBlock(design, refCounters, "ldo_3v3_from_5v", "U_LDO",
            new BlockInputs { InstanceLabel = "U_LDO", SupplyVoltageV = 5, GroundNet = NetGnd });

        // When no block has used the J prefix yet, seeding it at 1 makes the first Arduino header
        // J2 rather than J1. A prefix already in use is left alone, so headers continue after its
        // highest number.
        if (!refCounters.ContainsKey("J"))
        {
            refCounters["J"] = 1;
        }
        // Headers bind by net name only: D0..D13, A0..A3, SDA and SCL join whatever nets the
        // blocks above produced under those names.
        AddArduinoHeaders(design, refCounters);
        AddPowerFlags(design);

        design.PowerNets.Add(Net5V);
        design.PowerNets.Add(Net3V3);
        design.PowerNets.Add(NetGnd);

        PopulateRequiredAssets(design);

        return design;
    }

    /// <summary>
    /// Standalone module archetype: a USB-C receptacle and a 3.3 V LDO are always present; spec
    /// interfaces are applied through the same shared pipeline. A spec naming I2C, or naming no
    /// interface at all, gets a generic 3.3 V I2C sensor.
    /// </summary>
    public static BoardDesign AssembleStandaloneModuleFromSpec(DesignSpec spec)
        => AssembleStandaloneModuleFromSpecAsync(spec).GetAwaiter().GetResult();

    /// <summary>
    /// The steps run in a fixed order because each reads what earlier ones wrote. Centerpiece
    /// bridging adds bus interfaces, LED rebinding and connector materialization consume those
    /// interfaces, and rail protection looks for the port connectors the connector step created.
    /// </summary>
    public static async Task<BoardDesign> AssembleStandaloneModuleFromSpecAsync(
        DesignSpec spec,
        BlockAuthoringHook? authoringHook = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // The anchor flag is left at its default here. Anchoring comes instead from the USB-C
        // block's J part through the isAnchorConnector predicate below.
        BoardDesign design = new();
        Dictionary<string, int> refCounters = new(StringComparer.Ordinal);

        // The USB-C receptacle is an ordinary reusable block; its connector part is the anchor.
        AddBlock(design, refCounters, "usb_c_connector", "USB1",
            new BlockInputs { InstanceLabel = "USB1", SupplyVoltageV = 5, GroundNet = NetGnd },
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["USB1_DP"] = "USB1_DP_NC",
                ["USB1_DM"] = "USB1_DM_NC",
            },
            isAnchorConnector: part => part.ReferencePrefix == "J");

        // The regulator is placed before any interface is applied, so its designators come right
        // after the USB-C block's.
        AddBlock(design, refCounters, "ldo_3v3_from_5v", "U_LDO",
            new BlockInputs { InstanceLabel = "U_LDO", SupplyVoltageV = 5, GroundNet = NetGnd });

        // Connector and ESD requirements are deferred until the centerpieces are in place.
        List<InterfaceCoverageCensus.ParsedRow> pendingConnectors = [];
        // Both lists are handed to ApplyInterfacesAsync so ESD and connector phrases are collected
        // instead of resolved at once. They are consumed after the centerpieces have exported
        // their USB pairs.
        List<InterfaceCoverageCensus.ParsedRow> pendingEsd = [];
        const string SensorI2cBlockId = "i2c_sensor";
        bool hasI2c = await ApplyInterfacesAsync(
            design, spec, pinAllocation: null, authoringHook, refCounters,
            GpioPinPools.For(DesignArchetype.StandaloneModule),
            pendingConnectors, ct, pendingEsd).ConfigureAwait(false);
        // The generic sensor is added when a phrase named I2C, or when the spec has no non-blank
        // interface. A spec naming only unrelated interfaces gets no sensor, while Interfaces =
        // ["", " "] counts as none and does get U_SENS.
        if (hasI2c || !SpecHasAnyInterface(spec))
        {
            AddBlock(design, refCounters, SensorI2cBlockId, "U_SENS",
                new BlockInputs { InstanceLabel = "U_SENS", SupplyVoltageV = 3.3, GroundNet = NetGnd },
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["U_SENS_SDA"] = "SDA",
                    ["U_SENS_SCL"] = "SCL",
                });
        }

        // Only centerpieces the spec names that the assembled parts do not yet carry are bridged.
        // Each bridged block contributes the bus interfaces the next two steps read.
        await BridgeCenterpiecesAsync(design, spec, authoringHook, ct).ConfigureAwait(false);

        // Must follow bridging, because it replaces the GPIO-pool LED blocks with indicators on
        // the centerpiece's exported LEDn ports. Without such ports it leaves the design
        // unchanged.
        RebindCenterpieceLedIndicators(design, refCounters);

        // Receives the hook's catalog, or null without a hook. A null catalog means deferred ESD
        // requirements end as a note.
        await MaterializePendingConnectors(
            design, pendingConnectors, pendingEsd, authoringHook?.Catalog, refCounters).ConfigureAwait(false);

        // Reads the spec's additional requirements, not its interfaces. It runs after connectors
        // so rail protection can find the port headers just created.
        MaterializePowerDistribution(design, spec, authoringHook?.Catalog, refCounters);

        AddPowerFlags(design);

        design.PowerNets.Add(Net5V);
        design.PowerNets.Add(Net3V3);
        design.PowerNets.Add(NetGnd);

        PopulateRequiredAssets(design);
        CenterpieceNetAbbreviator.Apply(design);

        return design;
    }

    /// <summary>
    /// Compact MCU module archetype, compiled entirely from reusable catalog blocks:
    /// USB-C receptacle + regulator block + MCU block. No Arduino headers.
    /// </summary>
    public static BoardDesign AssembleMcuModuleFromSpec(DesignSpec spec)
        => AssembleMcuModuleFromSpecAsync(spec).GetAwaiter().GetResult();

    public static async Task<BoardDesign> AssembleMcuModuleFromSpecAsync(
        DesignSpec spec,
        BlockAuthoringHook? authoringHook = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // The title falls back to a fixed name when the spec's board family is blank or
        // whitespace.
        BoardDesign design = new() { Title = string.IsNullOrWhiteSpace(spec.BoardFamily)
            ? "USB-C STM32 Module" : spec.BoardFamily, UsesHandAuthoredBoardAnchors = true };
        Dictionary<string, int> refCounters = new(StringComparer.Ordinal);

        AddBlock(design, refCounters, "usb_c_connector", "USB1",
            new BlockInputs { InstanceLabel = "USB1", SupplyVoltageV = 5, GroundNet = NetGnd },
            // Rename USB1_DP/DM to plain USB_DP/DM so the MCU block binds to the same nets.
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["USB1_DP"] = "USB_DP",
                ["USB1_DM"] = "USB_DM",
            },
            isAnchorConnector: part => part.ReferencePrefix == "J");

        AddBlock(design, refCounters, "ldo_3v3_from_5v", "U_LDO",
            new BlockInputs { InstanceLabel = "U_LDO", SupplyVoltageV = 5, GroundNet = NetGnd });

        // Mapping the MCU's USB pins to USB_DP/USB_DM joins them to the receptacle's renamed data
        // lines. isAnchorConnector is null, so no MCU part is marked as an anchor.
        AddBlock(design, refCounters, "stm32f103_mcu", "U_MCU",
            new BlockInputs { InstanceLabel = "U_MCU", SupplyVoltageV = 3.3, GroundNet = NetGnd },
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["U_MCU_USBDP"] = "USB_DP",
                ["U_MCU_USBDM"] = "USB_DM",
            },
            isAnchorConnector: null);

        // The returned I2C flag is discarded, so this archetype adds no I2C default. With no
        // deferral lists, connector and ESD phrases go through catalog lookup or authoring.
        await ApplyInterfacesAsync(
            design, spec, pinAllocation: null, authoringHook, refCounters,
            GpioPinPools.For(DesignArchetype.McuModule),
            pendingConnectors: null, ct: ct).ConfigureAwait(false);

        AddPowerFlags(design);

        design.PowerNets.Add(Net5V);
        design.PowerNets.Add(Net3V3);
        design.PowerNets.Add(NetGnd);

        PopulateRequiredAssets(design);

        return design;
    }

    /// <summary>
    /// Shared per-interface logic for every archetype: resolves GPIO pins and instantiates
    /// LED/button blocks, defers connector/ESD requirements when the caller collects them, and
    /// hands everything else to <see cref="HandleUnsupportedInterfaceAsync"/>. Returns whether the
    /// spec named an I2C interface, so each caller can apply its own I2C default.
    /// </summary>
    private static async Task<bool> ApplyInterfacesAsync(
        BoardDesign design,
        DesignSpec spec,
        PinAllocationResult? pinAllocation,
        BlockAuthoringHook? authoringHook,
        Dictionary<string, int> refCounters,
        IReadOnlyList<string> gpioPinPool,
        List<InterfaceCoverageCensus.ParsedRow>? pendingConnectors,
        CancellationToken ct,
        List<InterfaceCoverageCensus.ParsedRow>? pendingEsd = null)
    {
        // Pins are gathered first and blocks built afterwards. LED and button numbering therefore
        // follows list position across all phrases: after a "2 LEDs" phrase, a second LED phrase
        // continues at LED3.
        List<(string Net, bool DualColor)> ledPins = [];
        List<string> buttonPins = [];
        bool hasI2c = false;

        // assigned spans every phrase in this pass, so no pin goes to two interfaces. unavailable
        // holds reserved and upstream-allocated pins that fallback selection must skip.
        HashSet<string> assigned = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> unavailable = BuildUnavailablePinSet(spec, pinAllocation);

        foreach (string iface in spec.Interfaces)
        {
            if (string.IsNullOrWhiteSpace(iface))
            {
                continue;
            }

            // Branch order matters. An "I2C" phrase never reaches the LED, button, connector or
            // catalog paths even if it also names an LED. A bare UART/SPI mention is checked
            // before the "led" word test.
            if (ContainsIgnoreCase(iface, "i2c"))
            {
                // Only the flag is recorded. The I2C part itself is chosen by each caller, and no
                // pin is taken for it here.
                hasI2c = true;
            }
            else if (IsBareBusMention(iface))
            {
                // A bare UART/SPI mention names a bus, not a device: nothing is generated.
                design.Notes.Add(
                    $"Interface '{iface}': no parts generated — a bare bus mention rides the "
                    + "design's labeled pins (header pins / MCU port pins carry their net labels "
                    + "by convention).");
            }
            else if (Regex.IsMatch(iface, @"(?<![a-z])leds?(?![a-z])", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)))
            {
                // One phrase can name several LEDs ("4 LEDs"); a dual-color LED becomes two
                // independent indicators on "_RED"/"_GRN" signal nets.
                bool dualColor = InterfaceCoverageCensus.Classify(iface).DualColorRequired;
                // The preceding test matches "led" or "leds" only when no letter touches it. "4
                // LEDs", "status-led" and "2leds" qualify, while "ledger" does not. Each resolved
                // pin becomes one entry carrying the phrase's dual-color flag.
                foreach (string signal in ResolveSignalPins(
                    ParseInterfaceCount(iface), AllocatedGpioPinsFor(pinAllocation, iface), assigned, unavailable, design.Notes, iface, gpioPinPool))
                {
                    ledPins.Add((signal, dualColor));
                }
            }
            else if (ContainsIgnoreCase(iface, "button") || ContainsIgnoreCase(iface, "switch"))
            {
                // Buttons and switches share one block type. "3 push buttons" asks for three pins,
                // and a phrase with no number asks for one.
                buttonPins.AddRange(ResolveSignalPins(
                    ParseInterfaceCount(iface), AllocatedGpioPinsFor(pinAllocation, iface), assigned, unavailable, design.Notes, iface, gpioPinPool));
            }
            else
            {
                // ESD is checked before connector classification, and each list is used only when
                // the caller supplied it. A phrase classified as neither still falls through to
                // catalog lookup.
                if (pendingEsd is not null)
                {
                    InterfaceCoverageCensus.ParsedRow? esdRow = InterfaceCoverageCensus.Classify(iface);
                    if (esdRow is not null && esdRow.Kind == InterfaceRequirementKind.Esd)
                    {
                        pendingEsd.Add(esdRow);
                        continue;
                    }
                }

                if (pendingConnectors is not null)
                {
                    InterfaceCoverageCensus.ParsedRow? connRow = InterfaceCoverageCensus.Classify(iface);
                    if (connRow is not null && connRow.Kind == InterfaceRequirementKind.Connector)
                    {
                        pendingConnectors.Add(connRow);
                        continue;
                    }
                }

                // Otherwise: catalog, block authoring, or a note.
                await HandleUnsupportedInterfaceAsync(
                    design, pinAllocation, assigned, unavailable, iface, authoringHook, gpioPinPool, ct).ConfigureAwait(false);
            }
        }

        // Re-seed every prefix already generated before the LED/button refs are assigned, so
        // they never collide; Math.Max never lowers an already-higher count.
        foreach ((string prefix, int count) in SeedRefCounters(design))
        {
            // For example, a catalog block flattened through FlattenModule may have created R5
            // while refCounters still holds R:3. The counter becomes 5, so the next R allocated
            // here is R6.
            refCounters[prefix] = Math.Max(refCounters.GetValueOrDefault(prefix), count);
        }

        for (int i = 0; i < ledPins.Count; i++)
        {
            (string net, bool dualColor) = ledPins[i];
            // A dual-color entry yields two led_gpio blocks on the pin name plus _RED and _GRN.
            // Pin D3 becomes nets D3_RED and D3_GRN, each with its own instance label, LEDnR or
            // LEDnG.
            if (dualColor)
            {
                AddBlock(design, refCounters, "led_gpio", $"LED{i + 1}R",
                    new BlockInputs { InstanceLabel = $"LED{i + 1}R", SupplyVoltageV = 5, SignalNet = net + "_RED", GroundNet = NetGnd, LedColor = "Red (dual-color)" });
                AddBlock(design, refCounters, "led_gpio", $"LED{i + 1}G",
                    new BlockInputs { InstanceLabel = $"LED{i + 1}G", SupplyVoltageV = 5, SignalNet = net + "_GRN", GroundNet = NetGnd, LedColor = "Green (dual-color)" });
            }
            else
            {
                AddBlock(design, refCounters, "led_gpio", $"LED{i + 1}",
                    new BlockInputs { InstanceLabel = $"LED{i + 1}", SupplyVoltageV = 5, SignalNet = net, GroundNet = NetGnd });
            }
        }

        for (int i = 0; i < buttonPins.Count; i++)
        {
            // Buttons are numbered independently of LEDs and start at BTN1, always with a 5 V
            // supply and GND.
            AddBlock(design, refCounters, "button_gpio", $"BTN{i + 1}",
                new BlockInputs { InstanceLabel = $"BTN{i + 1}", SupplyVoltageV = 5, SignalNet = buttonPins[i], GroundNet = NetGnd });
        }

        return hasI2c;
    }

    /// <summary>
    /// Blank or whitespace-only entries do not count, matching the skip in ApplyInterfacesAsync.
    /// </summary>
    private static bool SpecHasAnyInterface(DesignSpec spec)
        => spec.Interfaces.Any(i => !string.IsNullOrWhiteSpace(i));

    /// <summary>
    /// Pins that must never be auto-selected as fallback GPIO pins: spec-declared reserved pins
    /// plus every upstream allocation.
    /// </summary>
    private static HashSet<string> BuildUnavailablePinSet(DesignSpec spec, PinAllocationResult? pinAllocation)
    {
        // Comparison is case-insensitive, so a reserved "d4" blocks pool pin "D4". Entries are
        // trimmed, and every allocated pin is added too, so fallback picks never take a pin the
        // upstream allocation gave to any interface.
        HashSet<string> unavailable = new(StringComparer.OrdinalIgnoreCase);
        foreach (string reserved in spec.ReservedPins.Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            unavailable.Add(reserved.Trim());
        }
        if (pinAllocation is not null)
        {
            foreach (string allocated in pinAllocation.Allocations.Keys)
            {
                unavailable.Add(allocated.Trim());
            }
        }
        return unavailable;
    }

    /// <summary>
    /// Returns the next unassigned pins first from the interface's own
    /// <paramref name="allocated"/> list, then from <paramref name="gpioPinPool"/> (skipping
    /// unavailable pins). Fallback picks are sorted digital-first, then analog, when they are
    /// all plain GPIO pin names. A shortfall is reported in <paramref name="notes"/>.
    /// </summary>
    private static List<string> ResolveSignalPins(
        int count, IReadOnlyList<string> allocated, HashSet<string> assigned,
        HashSet<string> unavailable, List<string> notes, string interfaceLabel,
        IReadOnlyList<string> gpioPinPool)
    {
        // Allocated pins are checked only against assigned, not against unavailable, since they
        // are in unavailable by construction. A pin already taken by an earlier phrase is skipped,
        // and the loop stops once count pins are held.
        List<string> result = new(count);
        foreach (string pin in allocated)
        {
            if (result.Count == count)
            {
                break;
            }
            if (assigned.Add(pin))
            {
                result.Add(pin);
            }
        }

        // Fallback picks are kept apart so only they get re-sorted, and allocated pins keep their
        // place ahead of them. assigned.Add runs only for pins outside unavailable, so an
        // unavailable pin is never marked assigned.
        List<string> fallbackPicks = new(count);
        foreach (string pin in gpioPinPool)
        {
            if (result.Count + fallbackPicks.Count == count)
            {
                break;
            }

            if (!unavailable.Contains(pin) && assigned.Add(pin))
            {
                fallbackPicks.Add(pin);
            }
        }

        // Sorting runs only when every pick is a plain D/A name, because PinSortKey parses from
        // the second character. For example, with count 3, nothing allocated and pool D2, A0, D3,
        // the picks D2, A0, D3 are sorted to D2, D3, A0.
        if (fallbackPicks.TrueForAll(IsAssignableGpioPin))
        {
            fallbackPicks.Sort((a, b) => PinSortKey(a).CompareTo(PinSortKey(b)));
        }

        result.AddRange(fallbackPicks);

        // A shortfall is not an error. Fewer pins just mean fewer blocks, and the note records
        // both the number obtained and the number requested.
        if (result.Count < count)
        {
            notes.Add(
                $"Interface '{interfaceLabel}': only {result.Count} of {count} GPIO pins could be "
                + "assigned; the remaining blocks were skipped.");
        }

        return result;
    }

    /// <summary>
    /// The upstream allocation's pins for this interface, upper-cased, limited to plain GPIO pin
    /// names and sorted digital-first, then analog.
    /// </summary>
    private static List<string> AllocatedGpioPinsFor(PinAllocationResult? pinAllocation, string interfaceLabel)
        => pinAllocation is null
            ? []
            : pinAllocation.Allocations
                .Where(kvp => kvp.Value.StartsWith(interfaceLabel, StringComparison.OrdinalIgnoreCase))
                .Select(kvp => kvp.Key.Trim().ToUpperInvariant())
                .Where(IsAssignableGpioPin)
                .OrderBy(PinSortKey)
                .ToList();

    /// <summary>
    /// Accepts two- or three-character D or A names followed by digits, such as D7, D13 and A3, but
    /// rejects A4 and A5. "D100", "GPIO5" and "A" all fail.
    /// </summary>
    private static bool IsAssignableGpioPin(string pin)
        => pin.Length is >= 2 and <= 3 && (pin[0] is 'D' or 'A')
           && pin[1..].All(char.IsAsciiDigit)
           && pin is not ("A4" or "A5"); // A4/A5 carry I2C (SDA/SCL)

    private static int PinSortKey(string pin)
    {
        // Digital pins keep their number and analog pins add 100. D13 therefore sorts before A0,
        // and A0 before A3. The name must already have passed IsAssignableGpioPin.
        int number = int.Parse(pin.AsSpan(1), CultureInfo.InvariantCulture);
        return pin[0] == 'A' ? number + 100 : number;
    }

    /// <summary>The part count an interface phrase names ("4 Leds" -> 4, no number -> 1).</summary>
    internal static int ParseInterfaceCount(string interfaceLabel)
    {
        // Skips to the first ASCII digit anywhere in the phrase; later numbers are ignored.
        // "Button 12a x3" gives 12.
        int i = 0;
        while (i < interfaceLabel.Length && !char.IsAsciiDigit(interfaceLabel[i]))
        {
            i++;
        }

        if (i == interfaceLabel.Length)
        {
            return 1; // no explicit count (e.g. bare "button"/"switch") — one part
        }

        // Accumulation stops once the value reaches 1000. The clamp then caps it at 999 and raises
        // 0 to 1: "12345" reads 1, 12, 123, 1234, stops, and returns 999, while "LED 0" returns 1.
        int count = 0;
        while (i < interfaceLabel.Length && char.IsAsciiDigit(interfaceLabel[i]) && count < 1000)
        {
            count = (count * 10) + (interfaceLabel[i] - '0');
            i++;
        }

        return Math.Clamp(count, 1, 999);
    }

    private static bool ContainsIgnoreCase(string text, string token)
        => text.Contains(token, StringComparison.OrdinalIgnoreCase);

    // A pure bus mention: every word of the label is a bus keyword, a filler word or a number
    // ("uart", "SPI bus", "UART interface"). A label carrying any other content (e.g. a part
    // number) is not a bare mention.
    private static readonly string[] s_busKeywords = ["uart", "spi"];
    private static readonly string[] s_busFiller = ["bus", "interface", "port", "serial", "lines", "signals"];

    private static bool IsBareBusMention(string iface)
    {
        // Normalizing turns every non-alphanumeric character into an underscore, so "SPI-bus" and
        // "SPI bus" both split into spi and bus. At least one keyword is required: "bus" alone or
        // an empty phrase returns false, "UART 2" is bare, and "UART GPS" is not.
        string[] words = NormalizeToBlockId(iface).Split('_', StringSplitOptions.RemoveEmptyEntries);
        bool sawBusKeyword = false;
        foreach (string word in words)
        {
            if (Array.IndexOf(s_busKeywords, word) >= 0)
            {
                sawBusKeyword = true;
            }
            else if (Array.IndexOf(s_busFiller, word) < 0 && !word.All(char.IsAsciiDigit))
            {
                return false; // carries real content — no longer a pure mention
            }
        }
        // Only reached when every word passed. The result then depends only on whether some word
        // was uart or spi.
        return sawBusKeyword;
    }

    /// <summary>
    /// Resolves an interface no built-in branch handles: the hook's block catalog first, then
    /// block authoring through the hook; otherwise the interface is reported as unsupported and
    /// no parts are generated.
    /// </summary>
    private static async Task HandleUnsupportedInterfaceAsync(
        BoardDesign design,
        PinAllocationResult? pinAllocation,
        HashSet<string> assigned,
        HashSet<string> unavailable,
        string iface,
        BlockAuthoringHook? authoringHook,
        IReadOnlyList<string> gpioPinPool,
        CancellationToken ct)
    {
        // With no hook there is neither a catalog nor authoring, so the phrase only produces a
        // note.
        if (authoringHook is null)
        {
            design.Notes.Add(UnsupportedInterfaceNote(iface));
            return;
        }

        // ESD/TVS phrases look up esd_protection. Any other phrase looks up its snake_case form,
        // so "LSM6DSV16X IMU" tries lsm6dsv16x_imu.
        if (authoringHook.Catalog.TryGet(ResolveUnsupportedBlockId(iface), out ICircuitBlock? catalogBlock))
        {
            InstantiateCatalogBlock(design, catalogBlock, iface, pinAllocation, assigned, unavailable, gpioPinPool);
            return;
        }

        // A hook may carry a catalog without an authoring delegate. A catalog miss then ends in
        // the plain unsupported note.
        if (authoringHook.AuthorAsync is null)
        {
            design.Notes.Add(UnsupportedInterfaceNote(iface));
            return;
        }

        // Authoring receives the raw phrase. A null result means no block was accepted and falls
        // through to the final note. An accepted block is built exactly like a catalog block, plus
        // a review note.
        ICircuitBlock? authored = await authoringHook.AuthorAsync(iface, ct).ConfigureAwait(false);
        if (authored is not null)
        {
            InstantiateCatalogBlock(design, authored, iface, pinAllocation, assigned, unavailable, gpioPinPool);
            design.Notes.Add(
                $"Interface '{iface}': block '{authored.Id}' was AI-authored this run — review pending in "
                + ".torlavo/pending-blocks.");
            return;
        }

        design.Notes.Add(UnsupportedInterfaceNote(iface) + " Block authoring did not produce an accepted block.");
    }

    private static string UnsupportedInterfaceNote(string iface)
        => "Interface '" + iface + "' is not supported by the connector-anchored compiler; no parts generated.";

    private static async Task BridgeCenterpiecesAsync(
        BoardDesign design, DesignSpec spec, BlockAuthoringHook? authoringHook, CancellationToken ct)
    {
        // Each uncovered centerpiece first tries the catalog under its normalized name. Authoring
        // is asked only when that fails and the hook has a delegate.
        foreach (string candidate in CenterpieceRequirementBridge.UncoveredCenterpieces(spec, design))
        {
            if (authoringHook is not null
                && authoringHook.Catalog.TryGet(NormalizeToBlockId(candidate), out ICircuitBlock? catalogBlock))
            {
                InstantiateCenterpieceBlock(design, catalogBlock);
                continue;
            }

            if (authoringHook?.AuthorAsync is null)
            {
                design.Notes.Add(UnsupportedCenterpieceNote(candidate));
                continue;
            }

            // Authoring receives a brief built from the spec and the candidate, not the bare name.
            // The result is kept only if BlockCarriesCandidate confirms it; a declined or null
            // result adds nothing but a note.
            string brief = CenterpieceRequirementBridge.BuildCenterpieceBrief(spec, candidate);
            ICircuitBlock? authored = await authoringHook.AuthorAsync(brief, ct).ConfigureAwait(false);
            if (authored is null)
            {
                design.Notes.Add(UnsupportedCenterpieceNote(candidate)
                    + " Block authoring did not produce an accepted block.");
            }
            else if (!CenterpieceRequirementBridge.BlockCarriesCandidate(authored, candidate))
            {
                design.Notes.Add(UnsupportedCenterpieceNote(candidate)
                    + " Block authoring produced '" + authored.Id
                    + "', which does not carry the named silicon — declined.");
            }
            else
            {
                InstantiateCenterpieceBlock(design, authored);
                design.Notes.Add($"Centerpiece '{candidate}': block '{authored.Id}' was AI-authored "
                    + "this run — review pending in .torlavo/pending-blocks.");
            }
        }
    }

    private static void InstantiateCenterpieceBlock(BoardDesign design, ICircuitBlock block)
    {
        // Declarative blocks supply their authored voltage, and any other block is built at 5 V.
        // The block id doubles as the instance label for every part it produces.
        double supplyVoltageV = block is DeclarativeCircuitBlock declarative
            ? DeclarativeCircuitBlock.AuthoredSupplyVoltageV(declarative.Spec)
            : 5d;
        IrModule module = block.Build(new BlockInputs
        {
            InstanceLabel = block.Id,
            SupplyVoltageV = supplyVoltageV,
            GroundNet = NetGnd,
        });
        FlattenModule(design, module, block.Id);
        // The recorded bus interfaces are what later passes rely on.
        // RebindCenterpieceLedIndicators reads the LEDn and LED_CTL ports, and
        // MaterializePendingConnectors reads the _DP/_DM pairs.
        design.CenterpieceBlockInstances.Add(block.Id);
        design.BusInterfaces.AddRange(module.BusInterfaces);
    }

    private static string UnsupportedCenterpieceNote(string candidate)
        => "Centerpiece '" + candidate
           + "' is not carried by the assembled module and no block resolved it;"
           + " no parts generated.";

    /// <summary>
    /// Replaces the synthetic GPIO-pool LED blocks (<c>LED&lt;n&gt;</c>, <c>LED&lt;n&gt;R</c>,
    /// <c>LED&lt;n&gt;G</c>) with indicators driven by the bridged centerpiece's own numbered LED
    /// bus ports: each becomes a series resistor into an anti-parallel bicolor LED whose other leg
    /// shares the LED_CTL net, plus one hub-active indicator on LED_CTL. Does nothing when the
    /// centerpiece exports no numbered LED ports or no synthetic LED blocks exist.
    /// </summary>
    private static void RebindCenterpieceLedIndicators(
        BoardDesign design, Dictionary<string, int> refCounters)
    {
        // Ports are ordered by their number, so LED10 follows LED2 instead of sorting as text.
        List<BusInterface> ownPortLeds = design.BusInterfaces
            .Where(b => IsNumberedLedPortName(b.PortName))
            .OrderBy(b => NumberedLedPortIndex(b.PortName))
            .ToList();
        if (ownPortLeds.Count == 0)
        {
            return;
        }

        // The SortedSet collapses LED3R and LED3G into one port number 3 and yields the numbers in
        // ascending order. That order fixes which exported port each indicator gets.
        SortedSet<int> gpioPortNumbers = [];
        foreach (DesignPart part in design.Parts)
        {
            if (TryParseGpioPoolLedInstanceNumber(part.BlockInstance, out int portNumber))
            {
                gpioPortNumbers.Add(portNumber);
            }
        }
        if (gpioPortNumbers.Count == 0)
        {
            return;
        }

        // Nets of the synthetic LED parts are collected before the parts are removed. Any of them
        // still used by a surviving part, such as GND, is then kept in the design.
        HashSet<string> removedNets = new(design.Parts
            .Where(p => TryParseGpioPoolLedInstanceNumber(p.BlockInstance, out _))
            .ToList()
            .SelectMany(p => p.PinNets.Values), StringComparer.Ordinal);
        design.Parts.RemoveAll(p => TryParseGpioPoolLedInstanceNumber(p.BlockInstance, out _));

        // Only drop nets no surviving part still uses.
        removedNets.ExceptWith(design.Parts.SelectMany(p => p.PinNets.Values));
        design.Nets.ExceptWith(removedNets);

        // A fresh counter map seeded from the surviving parts numbers the new resistors and LEDs
        // after whatever the design already holds. It is folded back into refCounters at the end.
        Dictionary<string, int> localCounters = SeedRefCounters(design);
        string? ledCtlNet = design.BusInterfaces.FirstOrDefault(b => b.PortName == "LED_CTL")?.Net;
        // Without an exported LED_CTL port, a placeholder net name is used so the indicators still
        // share one return, and a note records the gap.
        if (ledCtlNet is null)
        {
            ledCtlNet = "UNBOUND_LED_CTL";
            design.Notes.Add(
                "LED_CTL: the centerpiece does not export a LED_CTL bus port; the per-port "
                + "bicolor LED pairs' shared common return could not be bound to real silicon.");
        }

        // rebound counts every GPIO port number, dropped ones included, so the i-th number in
        // ascending order pairs with the i-th exported port. With numbers {1,2,3} and ports LED1,
        // LED2, LED1 and LED2 are rebound and LED3 is dropped with a note.
        int rebound = 0;
        foreach (int portNumber in gpioPortNumbers)
        {
            if (rebound >= ownPortLeds.Count)
            {
                design.Notes.Add(
                    "LED" + portNumber + ": the centerpiece exports only "
                    + ownPortLeds.Count
                    + " LED pin(s); this indicator could not be rebound to real silicon and was dropped.");
                rebound++;
                continue;
            }

            AddBicolorPortLedIndicator(design, localCounters, "LED" + portNumber,
                ownPortLeds[rebound].Net, ledCtlNet);
            rebound++;
        }

        // Added once per rebinding, after the per-port indicators, on the same LED_CTL net (or
        // placeholder) they share.
        AddLedCtlHubActiveIndicator(design, localCounters, ledCtlNet);

        foreach ((string prefix, int count) in localCounters)
        {
            refCounters[prefix] = Math.Max(refCounters.GetValueOrDefault(prefix), count);
        }

        // The note text is fixed and does not depend on which centerpiece was bridged. Its upper
        // number is the count of distinct GPIO-pool LED numbers, not of indicators actually
        // rebound.
        design.Notes.Add(
            "LED1-LED" + gpioPortNumbers.Count + ": rebound from the synthetic GPIO pool onto the "
            + "bridged centerpiece's own LEDn output pins (datasheet-txt:471-489,835-845 for the "
            + "XR22417), each through a series resistor into a genuine 2-pin anti-parallel "
            + "bicolor LED (Device:LED_Dual_Bidirectional) whose other leg shares the one real "
            + "LED_CTL common return — the datasheet's own Figure-3 topology "
            + "(Applications Information, datasheet-txt:1197), not a single-color approximation. "
            + "COLOR NOTE: the spec's REQ text asks for 'dual-color red/green'; the datasheet's "
            + "own convention is green/amber (:1197). The topology realized here is identical "
            + "either way — this fixture does not claim the literal datasheet colors, only its "
            + "wiring. "
            + "The Figure-3 optional 'hub active' indicator (470ohm + single red LED from "
            + "LED_CTL to ground) is included NOT because the spec's REQ text asks for one, "
            + "but because its passive-typed resistor pin is the only driver on the LED_CTL "
            + "net (Device:LED_Dual_Bidirectional's two pins are both typed 'input' in the "
            + "stock KiCad library) — omitting it fails ERC.");
    }

    private static void AddBicolorPortLedIndicator(
        BoardDesign design, Dictionary<string, int> localCounters, string instanceLabel,
        string ledNet, string ledCtlNet)
    {
        // Each indicator is a resistor from the exported LED net to a private midpoint net named
        // <label>_a. The bidirectional LED then runs from that midpoint on pin KA to the shared
        // LED_CTL net on pin AK.
        string seriesMid = instanceLabel + "_a";
        // The resistance comes from UnitsCalculator.LedSeriesResistor with fixed arguments and is
        // snapped to the nearest E24 value, so every indicator gets the same resistor.
        double seriesOhms = PassiveConstraintSolver.NearestE24(UnitsCalculator.LedSeriesResistor(5d, 2d, 0.01).Value);

        design.Nets.Add(ledNet);
        design.Nets.Add(seriesMid);
        design.Parts.Add(new DesignPart
        {
            RefDes = NextRefDes(localCounters, "R"),
            Value = BlockNets.FormatOhms(seriesOhms),
            SymbolLibId = "Device:R",
            FootprintLibId = "Resistor_SMD:R_0805_2012Metric",
            BlockInstance = instanceLabel,
            PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = ledNet, ["2"] = seriesMid },
        });

        design.Nets.Add(ledCtlNet);
        design.Parts.Add(new DesignPart
        {
            RefDes = NextRefDes(localCounters, "D"),
            Value = "Green/Amber",
            Description = "Datasheet convention: green/amber. Spec REQ text: red/green — same topology.",
            SymbolLibId = "Device:LED_Dual_Bidirectional",
            FootprintLibId = "LED_SMD:LED_0805_2012Metric",
            BlockInstance = instanceLabel,
            PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["KA"] = seriesMid, ["AK"] = ledCtlNet },
        });
    }

    private static void AddLedCtlHubActiveIndicator(
        BoardDesign design, Dictionary<string, int> localCounters, string ledCtlNet)
    {
        // One fixed instance: LED_CTL through a 470 ohm resistor to the LED_CTL_HUBACTIVE_a
        // midpoint, then a red LED from that midpoint to GND.
        const string HubActiveInstance = "LED_CTL_HUBACTIVE";
        string seriesMid = HubActiveInstance + "_a";

        design.Nets.Add(ledCtlNet);
        design.Nets.Add(seriesMid);
        design.Parts.Add(new DesignPart
        {
            RefDes = NextRefDes(localCounters, "R"),
            Value = "470",
            SymbolLibId = "Device:R",
            FootprintLibId = "Resistor_SMD:R_0805_2012Metric",
            BlockInstance = HubActiveInstance,
            PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = ledCtlNet, ["2"] = seriesMid },
        });
        // The LED's anode sits on the midpoint and its cathode on GND. The resistor is this part's
        // only link to LED_CTL.
        design.Parts.Add(new DesignPart
        {
            RefDes = NextRefDes(localCounters, "D"),
            Value = "Red",
            Description = "Hub-active indicator, optional per datasheet Figure 3.",
            SymbolLibId = "Device:LED",
            FootprintLibId = "LED_SMD:LED_0805_2012Metric",
            BlockInstance = HubActiveInstance,
            PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["A"] = seriesMid, ["K"] = NetGnd },
        });
    }

    /// <summary>"LED1"/"LED2"/...: a numbered LED bus port.</summary>
    private static bool IsNumberedLedPortName(string portName)
        => portName.StartsWith("LED", StringComparison.Ordinal)
            && portName.Length > "LED".Length
            && portName[3..].All(char.IsAsciiDigit);

    /// <summary>
    /// Only called on names IsNumberedLedPortName accepted, so the text after "LED" is all digits:
    /// "LED12" gives 12.
    /// </summary>
    private static int NumberedLedPortIndex(string portName)
        => int.Parse(portName.AsSpan("LED".Length), CultureInfo.InvariantCulture);

    /// <summary>"LED3", "LED3R", "LED3G" -> 3.</summary>
    private static bool TryParseGpioPoolLedInstanceNumber(string blockInstance, out int portNumber)
    {
        // Strips one trailing R or G before checking digits. LED3R and LED3G give 3 and LED12
        // gives 12, while LED_CTL_HUBACTIVE, LEDR and LED3RG return false. NumberStyles.None
        // rejects signs and whitespace.
        portNumber = 0;
        if (!blockInstance.StartsWith("LED", StringComparison.Ordinal))
        {
            return false;
        }

        string digits = blockInstance[3..];
        if (digits.Length > 0 && digits[^1] is 'G' or 'R')
        {
            digits = digits[..^1];
        }

        return digits.Length > 0
            && digits.All(char.IsAsciiDigit)
            && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out portNumber);
    }

    /// <summary>
    /// Materializes the deferred connector requirements as 4-pin headers bound to the USB D+/D-
    /// pairs the centerpieces export (un-numbered pairs for "upstream" phrases, numbered USBn pairs
    /// otherwise), then protects each materialized connector with an ESD block when an ESD
    /// requirement was deferred.
    /// </summary>
    private static async Task MaterializePendingConnectors(
        BoardDesign design,
        List<InterfaceCoverageCensus.ParsedRow> pendingConnectors,
        List<InterfaceCoverageCensus.ParsedRow> pendingEsd,
        BlockCatalog? catalog,
        Dictionary<string, int> refCounters)
    {
        // Returns early only when both lists are empty. Deferred ESD with no connector rows still
        // reaches the notes below.
        if (pendingConnectors.Count == 0 && pendingEsd.Count == 0)
        {
            return;
        }

        // Seeded from the whole design, so new J headers are numbered after every J already
        // present, including the USB-C anchor.
        Dictionary<string, int> localCounters = SeedRefCounters(design);
        Dictionary<string, BusInterface> dpByBase = new(StringComparer.Ordinal);
        Dictionary<string, BusInterface> dmByBase = new(StringComparer.Ordinal);
        List<string> pairBases = [];
        // Each _DP/_DM port is split into a base name by dropping the three-character suffix, so
        // USB2_DP and USB2_DM share base USB2. A later port with the same base and suffix replaces
        // the earlier one, and pairBases keeps first-seen order.
        foreach (BusInterface bus in design.BusInterfaces)
        {
            bool isDp = bus.PortName.EndsWith("_DP", StringComparison.Ordinal);
            bool isDm = bus.PortName.EndsWith("_DM", StringComparison.Ordinal);
            if (!isDp && !isDm)
            {
                continue;
            }

            string baseName = bus.PortName[..^3];
            if (isDp)
            {
                dpByBase[baseName] = bus;
            }
            else
            {
                dmByBase[baseName] = bus;
            }

            if (!pairBases.Contains(baseName))
            {
                pairBases.Add(baseName);
            }
        }

        // Only bases with both halves count. Bases not shaped like USB plus digits are upstream
        // pairs in discovery order. USB1, USB2 and so on are downstream pairs ordered by number.
        List<string> completePairs = pairBases
            .Where(b => dpByBase.ContainsKey(b) && dmByBase.ContainsKey(b))
            .ToList();
        List<string> upstreamPairs = completePairs.Where(b => !IsNumberedUsbPairBase(b)).ToList();
        List<string> downstreamPairs = completePairs
            .Where(IsNumberedUsbPairBase)
            .OrderBy(NumberedUsbPairIndex)
            .ToList();
        // Headers are bound only when the design already holds a +5V net to use as VBUS.
        string? vbus = design.Nets.Contains(Net5V) ? Net5V : null;
        int upstreamUsed = 0;
        int downstreamUsed = 0;
        List<string> materializedRefs = [];

        foreach (InterfaceCoverageCensus.ParsedRow row in pendingConnectors)
        {
            // A row with no count asks for one connector. Binding needs a USB phrase, a +5V net
            // and a four-pin requirement; otherwise available is 0 and the row only yields the
            // shortfall note.
            int requested = row.RequiredCount.GetValueOrDefault(1);
            bool isUsb = row.Phrase.Contains("USB", StringComparison.OrdinalIgnoreCase);
            bool wantsUpstream = isUsb && row.Phrase.Contains("upstream", StringComparison.OrdinalIgnoreCase);
            bool bindable = isUsb && vbus is not null && row.PinCount == 4;

            List<string> pool = wantsUpstream ? upstreamPairs : downstreamPairs;
            // The used counters persist across rows, so rows drawing from the same pool get
            // different pairs. With downstream pairs USB1 and USB2, a row asking for 3 binds both
            // and notes 1 unmaterialized, and a later downstream row binds none.
            int used = wantsUpstream ? upstreamUsed : downstreamUsed;
            int available = bindable ? Math.Max(0, pool.Count - used) : 0;
            int bound = Math.Min(requested, available);

            for (int i = 0; i < bound; i++)
            {
                string baseName = pool[used + i];
                materializedRefs.Add(AddUsbPinHeaderConnector(
                    design, localCounters, baseName, vbus!, dmByBase[baseName].Net, dpByBase[baseName].Net, NetGnd));
            }

            if (wantsUpstream)
            {
                upstreamUsed += bound;
            }
            else
            {
                downstreamUsed += bound;
            }

            if (bound < requested)
            {
                design.Notes.Add(
                    $"Interface '{row.Phrase}': only {bound} of {requested} connector(s) could be "
                    + "bound to exported USB bus pairs; the remaining "
                    + (requested - bound).ToString()
                    + " connector(s) were not materialized.");
            }
        }

        // Protection covers only headers made in this call, with one esd_protection insertion per
        // refdes, run without the caller's token. A failed insertion adds a note and the loop
        // moves on.
        if (pendingEsd.Count > 0)
        {
            if (catalog is null)
            {
                design.Notes.Add(
                    "ESD/TVS requirement(s) present but no block catalog is available; "
                    + "0 ESD/TVS devices were materialized.");
            }
            else if (materializedRefs.Count == 0)
            {
                design.Notes.Add(
                    "ESD/TVS requirement(s) present but no connectors were materialized to protect; "
                    + "0 ESD/TVS devices were materialized.");
            }
            else
            {
                foreach (string refDes in materializedRefs)
                {
                    DeltaOutcome outcome = await InsertBlockApplier.ApplyAsync(
                        design, "esd_protection@" + refDes, catalog, CancellationToken.None).ConfigureAwait(false);
                    if (!outcome.Applied)
                    {
                        design.Notes.Add("ESD protection for connector '" + refDes + "' was not materialized: " + outcome.Detail);
                    }
                }
            }
        }

        // Fold this pass's designators back so later passes number after the new headers.
        foreach ((string prefix, int count) in localCounters)
        {
            refCounters[prefix] = Math.Max(refCounters.GetValueOrDefault(prefix), count);
        }
    }

    /// <summary>
    /// Power distribution named by the spec's additional requirements: rail TVS protection per
    /// port connector, a supply-select jumper and/or a current-limited power switch behind the
    /// anchor receptacle, and a bulk reservoir capacitor on +5V.
    /// </summary>
    private static void MaterializePowerDistribution(
        BoardDesign design,
        DesignSpec spec,
        BlockCatalog? catalog,
        Dictionary<string, int> refCounters)
    {
        // All requirement descriptions are joined and searched as case-insensitive substrings.
        // "Rail TVS" or "ESD on each rail" enables rail protection, while "TVS" alone does not.
        string combinedText = string.Join(" \n ", spec.AdditionalRequirements.Select(r => r.Description));
        bool wantsRailTvs = ContainsAnyIgnoreCase(combinedText, "tvs", "esd") && ContainsIgnoreCase(combinedText, "rail");
        bool hasJumper = ContainsIgnoreCase(combinedText, "jumper");
        bool hasPowerManagement = ContainsIgnoreCase(combinedText, "power-management")
            || ContainsIgnoreCase(combinedText, "power management")
            || ContainsIgnoreCase(combinedText, "power-switch")
            || ContainsIgnoreCase(combinedText, "power switch")
            || ContainsIgnoreCase(combinedText, "pmic");
        bool hasBulkCap = ContainsIgnoreCase(combinedText, "bulk");

        // With none of the four features named, nothing is added and refCounters is left
        // untouched.
        if (!wantsRailTvs && !hasJumper && !hasPowerManagement && !hasBulkCap)
        {
            return;
        }

        // One local counter map carries designators across the three sub-steps, so their parts
        // never repeat a refdes.
        Dictionary<string, int> localCounters = SeedRefCounters(design);

        if (wantsRailTvs)
        {
            MaterializeRailProtection(design, catalog, localCounters);
        }

        // Either feature alone still re-sources the anchor onto VIN. The sub-step then notes which
        // of the two was missing.
        if (hasJumper || hasPowerManagement)
        {
            MaterializeSupplySelectAndPowerManagement(design, catalog, hasJumper, hasPowerManagement, localCounters);
        }

        if (hasBulkCap)
        {
            MaterializeBulkCap(design, localCounters);
        }

        // Fold this pass's refdes allocations back into the archetype-level counter.
        foreach ((string prefix, int count) in localCounters)
        {
            refCounters[prefix] = Math.Max(refCounters.GetValueOrDefault(prefix), count);
        }
    }

    private static void MaterializeRailProtection(
        BoardDesign design, BlockCatalog? catalog, Dictionary<string, int> localCounters)
    {
        // Every non-anchor connector, in refdes order.
        List<DesignPart> materializedPorts = design.Parts
            .Where(p => !p.IsAnchorConnector && p.RefDes.StartsWith('J'))
            .OrderBy(p => p.RefDes, StringComparer.Ordinal)
            .ToList();

        // The catalog check comes before the port check, so with no catalog the note names the
        // catalog even when there are no ports.
        if (catalog is null)
        {
            design.Notes.Add(
                "Rail TVS/decoupling requirement present but no block catalog is available; "
                + "0 rail_tvs devices were materialized.");
            return;
        }

        if (materializedPorts.Count == 0)
        {
            design.Notes.Add(
                "Rail TVS/decoupling requirement present but no port connectors were materialized "
                + "to protect; 0 rail_tvs devices were materialized.");
            return;
        }

        if (!catalog.TryGet("rail_tvs", out ICircuitBlock? tvsEntry))
        {
            design.Notes.Add(
                "Rail TVS/decoupling requirement present but the 'rail_tvs' catalog block is not "
                + "available; 0 rail_tvs devices were materialized.");
            return;
        }

        foreach (DesignPart port in materializedPorts)
        {
            // The first pin net that PowerNetClassifier accepts as a positive rail becomes the TVS
            // block's signal net. A port with no such net is skipped with a note.
            string? positiveRail = port.PinNets.Values.FirstOrDefault(PowerNetClassifier.IsPositiveRail);
            if (positiveRail is null)
            {
                design.Notes.Add("Port '" + port.RefDes + "' has no positive-rail pin; "
                    + "rail TVS/decoupling was not materialized for it.");
                continue;
            }

            string label = port.RefDes + "_RAIL";
            // An existing part with BlockInstance <ref>_RAIL means this port is already protected,
            // so a repeated call adds no duplicate.
            if (design.Parts.Any(p => string.Equals(p.BlockInstance, label, StringComparison.Ordinal)))
            {
                continue;
            }

            IrModule tvsModule = tvsEntry.Build(new BlockInputs
            {
                InstanceLabel = label,
                SignalNet = positiveRail,
                GroundNet = NetGnd,
            });
            // Numbered from the shared local counters, so protection blocks for several ports
            // never reuse a designator.
            FlattenModuleWithCounters(design, tvsModule, label, localCounters);
        }
    }

    private static void MaterializeSupplySelectAndPowerManagement(
        BoardDesign design, BlockCatalog? catalog, bool jumperNamed, bool powerManagementNamed,
        Dictionary<string, int> localCounters)
    {
        // The first anchor part is taken. In the standalone path that is the USB-C block's J part,
        // since no Arduino headers exist there.
        DesignPart? anchorJ1 = design.Parts.FirstOrDefault(p => p.IsAnchorConnector);
        if (anchorJ1 is null)
        {
            design.Notes.Add(
                "Jumper/power-management requirement present but no anchor USB-C receptacle was found "
                + "to re-source; 0 parts were materialized.");
            return;
        }

        // Re-source every +5V pin of the anchor connector onto the private VIN net.
        foreach (string pin in anchorJ1.PinNets
            .Where(kvp => string.Equals(kvp.Value, Net5V, StringComparison.Ordinal))
            .Select(kvp => kvp.Key)
            .ToList())
        {
            // From here on the receptacle no longer sits on +5V directly. VIN reaches +5V only
            // through the jumper, the power switch, or both, as set up below.
            anchorJ1.PinNets[pin] = "VIN";
        }

        design.Nets.Add("VIN");

        if (jumperNamed)
        {
            // The three-pad jumper is bridged 1–2 by default. Its middle pad is VIN and its outer
            // pads are "+5V_SEL" (or +5V directly when no power switch follows) and "EXT_5V", so
            // the bridge decides which source feeds that outer pad.
            IrPart jumper = new("SJ", "5V_SOURCE", "Jumper:SolderJumper_3_Bridged12",
                "Jumper:SolderJumper-3_P1.3mm_Bridged12_RoundedPad1.0x1.5mm");
            // With both features named, pad 1 is +5V_SEL, pad 2 is VIN and pad 3 is EXT_5V, and
            // the switch below takes +5V_SEL in and drives +5V. With the jumper alone, pad 1 is
            // +5V itself.
            jumper.PinNets["1"] = powerManagementNamed ? "+5V_SEL" : Net5V;
            jumper.PinNets["2"] = "VIN";
            jumper.PinNets["3"] = "EXT_5V";
            IrModule jumperModule = new("power_supply_select", "Jumper");
            jumperModule.Parts.Add(jumper);
            // Flattened under instance PWRSEL. Its SJ prefix starts a counter of its own in the
            // local map.
            FlattenModuleWithCounters(design, jumperModule, "PWRSEL", localCounters);
            design.Nets.Add("EXT_5V");
        }
        else
        {
            design.Notes.Add(
                "Power-management requirement present but no jumper requirement was named; the power-management IC's "
                + "input is fed directly from VIN (no supply-select jumper).");
        }

        if (powerManagementNamed)
        {
            // The switch input is +5V_SEL after a jumper and VIN otherwise. EN and IN share that
            // net, and OUT drives the +5V distribution.
            string inputOfPowerManagement = jumperNamed ? "+5V_SEL" : "VIN";

            IrPart pmic = new("U", "TPS2051CDBV", "Power_Management:TPS2051CDBV",
                "Package_TO_SOT_SMD:SOT-23-5");
            pmic.PinNets["OUT"] = Net5V;                    // distribution rail
            pmic.PinNets[NetGnd] = NetGnd;
            pmic.PinNets["~{FLT}"] = "PWR_FLT";
            pmic.PinNets["EN"] = inputOfPowerManagement;
            pmic.PinNets["IN"] = inputOfPowerManagement;

            // The 10k resistor pulls the fault net PWR_FLT up to the same input net.
            IrPart pullUp = new("R", "10k", "Device:R", "Resistor_SMD:R_0805_2012Metric");
            pullUp.PinNets["1"] = "PWR_FLT";
            pullUp.PinNets["2"] = inputOfPowerManagement;

            IrModule pmModule = new("power_management", "Power Management");
            pmModule.Parts.Add(pmic);
            pmModule.Parts.Add(pullUp);
            FlattenModuleWithCounters(design, pmModule, "PWRMGMT", localCounters);

            design.Nets.Add(Net5V);
        }
        else
        {
            design.Notes.Add(
                "Jumper requirement present but no power-management requirement was named; the selected supply feeds the "
                + "+5V distribution directly (no supervising IC).");
        }
    }

    private static void MaterializeBulkCap(BoardDesign design, Dictionary<string, int> localCounters)
    {
        // A single 22uF capacitor across +5V and GND, flattened under instance PWRBULK.
        IrPart bulkCapacitor = new("C", "22uF", "Device:C", "Capacitor_SMD:C_1210_3225Metric");
        bulkCapacitor.PinNets["1"] = Net5V;
        bulkCapacitor.PinNets["2"] = NetGnd;
        IrModule bulkModule = new("bulk_cap", "Bulk Reservoir Cap");
        bulkModule.Parts.Add(bulkCapacitor);
        FlattenModuleWithCounters(design, bulkModule, "PWRBULK", localCounters);
    }

    /// <summary>
    /// Flattens <paramref name="module"/> into <paramref name="design"/> using the caller's
    /// <paramref name="localCounters"/> for refdes numbering.
    /// </summary>
    private static void FlattenModuleWithCounters(
        BoardDesign design, IrModule module, string instanceLabel, Dictionary<string, int> localCounters)
    {
        // Differs from FlattenModule only in using the caller's counters. Several modules
        // flattened in one pass therefore share numbering without rescanning the design. Nets are
        // copied unchanged and no part is marked as an anchor.
        foreach (IrPart part in module.Parts)
        {
            Dictionary<string, string> pinNets = new(StringComparer.Ordinal);
            foreach (var (pin, net) in part.PinNets)
            {
                pinNets[pin] = net;
                design.Nets.Add(net);
            }

            design.Parts.Add(new DesignPart
            {
                RefDes = NextRefDes(localCounters, part.ReferencePrefix),
                Value = part.Value,
                SymbolLibId = part.SymbolLibId,
                FootprintLibId = part.FootprintLibId,
                BlockInstance = instanceLabel,
                PinNets = pinNets,
            });
        }
    }

    private static bool ContainsAnyIgnoreCase(string text, params string[] tokens)
        => tokens.Any(t => ContainsIgnoreCase(text, t));

    /// <summary>
    /// Builds a catalog or authored block for an interface. A block exposing a GPIO interface is
    /// rebuilt with one resolved signal pin when one is available.
    /// </summary>
    private static void InstantiateCatalogBlock(
        BoardDesign design,
        ICircuitBlock block,
        string iface,
        PinAllocationResult? pinAllocation,
        HashSet<string> assigned,
        HashSet<string> unavailable,
        IReadOnlyList<string> gpioPinPool)
    {
        // The instance label is the block id. The supply is the declarative spec's supplyVoltageV
        // default when present, else 5 V.
        string instanceLabel = block.Id;
        double? declaredSupplyV = block is DeclarativeCircuitBlock declarative
            ? declarative.Spec.Parameters
                .FirstOrDefault(p => string.Equals(p.Name, "supplyVoltageV", StringComparison.Ordinal))?.Default
            : null;
        double supplyVoltageV = declaredSupplyV ?? 5d;

        IrModule module = block.Build(new BlockInputs
        {
            InstanceLabel = instanceLabel,
            SupplyVoltageV = supplyVoltageV,
            GroundNet = NetGnd,
        });

        // The first build only reveals whether the block has a GPIO interface. If it does, one pin
        // is resolved and the block is rebuilt with it as SignalNet. When no pin is free, the
        // first build stays and ResolveSignalPins has already added a shortfall note.
        if (module.Interfaces.OfType<GpioInterface>().Any())
        {
            List<string> pins = ResolveSignalPins(
                1, AllocatedGpioPinsFor(pinAllocation, iface), assigned, unavailable, design.Notes, iface, gpioPinPool);
            if (pins.Count > 0)
            {
                module = block.Build(new BlockInputs
                {
                    InstanceLabel = instanceLabel,
                    SupplyVoltageV = supplyVoltageV,
                    SignalNet = pins[0],
                    GroundNet = NetGnd,
                });
            }
        }

        // FlattenModule re-seeds from the design, so these designators follow every part already
        // placed.
        FlattenModule(design, module, instanceLabel);
    }

    /// <summary>Lowercases an arbitrary interface phrase into a snake_case catalog-block-id
    /// candidate (e.g. "LSM6DSV16X IMU" -> "lsm6dsv16x_imu") — only ever a candidate, never
    /// guaranteed to exist in the catalog.</summary>
    private static string NormalizeToBlockId(string iface)
    {
        // Every non-alphanumeric character becomes its own underscore and runs are not collapsed:
        // "USB-C" gives usb_c and "SPI  bus" gives spi__bus.
        StringBuilder sb = new(iface.Length);
        foreach (char c in iface)
        {
            sb.Append(char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// An ESD/TVS phrase resolves to the reviewed <c>esd_protection</c> catalog block; any other
    /// phrase to its normalized block-id candidate.
    /// </summary>
    private static string ResolveUnsupportedBlockId(string iface)
        => ContainsIgnoreCase(iface, "esd") || ContainsIgnoreCase(iface, "tvs")
            ? "esd_protection"
            : NormalizeToBlockId(iface);

    private static void AddBlock(
        BoardDesign design,
        Dictionary<string, int> refCounters,
        string blockId,
        string blockInstance,
        BlockInputs inputs,
        Dictionary<string, string>? renameNets = null,
        Func<IrPart, bool>? isAnchorConnector = null)
    {
        // CircuitBlockLibrary resolves a built-in block id. renameNets maps a block net to a board
        // net before the net is recorded, and unmapped names pass through: the I2C header's
        // I2C1_SDA becomes SDA, matching the Arduino header pin.
        IrModule module = CircuitBlockLibrary.Get(blockId).Build(inputs);
        foreach (IrPart part in module.Parts)
        {
            Dictionary<string, string> pinNets = new(StringComparer.Ordinal);
            foreach (var (pin, net) in part.PinNets)
            {
                string boundNet = renameNets is not null && renameNets.TryGetValue(net, out string? renamed)
                    ? renamed
                    : net;
                pinNets[pin] = boundNet;
                design.Nets.Add(boundNet);
            }

            // Designators come from the caller's shared counters by each part's own prefix. The
            // anchor predicate runs per part, and parts default to non-anchor.
            design.Parts.Add(new DesignPart
            {
                RefDes = NextRefDes(refCounters, part.ReferencePrefix),
                Value = part.Value,
                SymbolLibId = part.SymbolLibId,
                FootprintLibId = part.FootprintLibId,
                BlockInstance = blockInstance,
                IsAnchorConnector = isAnchorConnector?.Invoke(part) ?? false,
                PinNets = pinNets,
            });
        }
    }

    /// <summary>
    /// Flattens a fully-built <see cref="IrModule"/> into <paramref name="design"/> under
    /// <paramref name="instanceLabel"/>, numbering refdes after those already in the design.
    /// </summary>
    internal static void FlattenModule(BoardDesign design, IrModule module, string instanceLabel)
    {
        // Unlike AddBlock, counters are rebuilt from the design on every call, so numbering fits
        // whatever path added the earlier parts. The caller's refCounters are not updated here,
        // which is why callers re-seed afterwards.
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(module);
        ArgumentException.ThrowIfNullOrEmpty(instanceLabel);

        Dictionary<string, int> refCounters = SeedRefCounters(design);
        foreach (IrPart part in module.Parts)
        {
            Dictionary<string, string> pinNets = new(StringComparer.Ordinal);
            foreach (var (pin, net) in part.PinNets)
            {
                pinNets[pin] = net;
                design.Nets.Add(net);
            }

            design.Parts.Add(new DesignPart
            {
                RefDes = NextRefDes(refCounters, part.ReferencePrefix),
                Value = part.Value,
                SymbolLibId = part.SymbolLibId,
                FootprintLibId = part.FootprintLibId,
                BlockInstance = instanceLabel,
                PinNets = pinNets,
            });
        }
    }

    /// <summary>
    /// Reads each designator as a prefix followed by a trailing digit run and keeps the largest
    /// number per prefix: R1, R3, C2 and #FLG1 give R:3, C:2 and #FLG:1. Designators without
    /// trailing digits are ignored. The stored value is the last number used, as NextRefDes
    /// expects.
    /// </summary>
    private static Dictionary<string, int> SeedRefCounters(BoardDesign design)
    {
        Dictionary<string, int> refCounters = new(StringComparer.Ordinal);
        foreach (string refDes in design.Parts.Select(part => part.RefDes))
        {
            int prefixEnd = refDes.Length;
            while (prefixEnd > 0 && char.IsAsciiDigit(refDes[prefixEnd - 1]))
            {
                prefixEnd--;
            }

            if (prefixEnd == refDes.Length)
            {
                continue; // no numeric suffix
            }

            string prefix = refDes[..prefixEnd];
            if (int.TryParse(refDes.AsSpan(prefixEnd), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                refCounters[prefix] = Math.Max(refCounters.GetValueOrDefault(prefix), n);
            }
        }

        return refCounters;
    }

    /// <summary>
    /// Four headers with pins numbered in argument order. Their nets are plain names, so D0–D13,
    /// A0–A3, SDA and SCL join any block net of the same name. SDA and SCL appear on both the
    /// analog header and the 10-pin header.
    /// </summary>
    private static void AddArduinoHeaders(BoardDesign design, Dictionary<string, int> refCounters)
    {
        AddConnector(design, refCounters,
            "Connector_Generic:Conn_01x08", "Connector_PinHeader_2.54mm:PinHeader_1x08_P2.54mm_Vertical",
            "Power", "NC", "IOREF", "RESET", "+3V3_ARD", Net5V, NetGnd, NetGnd, "VIN");

        AddConnector(design, refCounters,
            "Connector_Generic:Conn_01x06", "Connector_PinHeader_2.54mm:PinHeader_1x06_P2.54mm_Vertical",
            "Analog", "A0", "A1", "A2", "A3", "SDA", "SCL");

        AddConnector(design, refCounters,
            "Connector_Generic:Conn_01x08", "Connector_PinHeader_2.54mm:PinHeader_1x08_P2.54mm_Vertical",
            "Digital0_7", "D0", "D1", "D2", "D3", "D4", "D5", "D6", "D7");

        AddConnector(design, refCounters,
            "Connector_Generic:Conn_01x10", "Connector_PinHeader_2.54mm:PinHeader_1x10_P2.54mm_Vertical",
            "Digital8_13", "D8", "D9", "D10", "D11", "D12", "D13", NetGnd, "AREF", "SDA", "SCL");
    }

    private static void AddConnector(
        BoardDesign design, Dictionary<string, int> refCounters, string symbolLibId, string footprintLibId,
        string valueSuffix, params string[] pinNets)
    {
        // Pin_1..Pin_n follow the params order, so the power header has GND on Pin_6 and Pin_7 and
        // VIN on Pin_8. Every header is an anchor connector under instance ARDUINO.
        Dictionary<string, string> pins = new(StringComparer.Ordinal);
        for (int i = 0; i < pinNets.Length; i++)
        {
            pins[$"Pin_{i + 1}"] = pinNets[i];
            design.Nets.Add(pinNets[i]);
        }

        design.Parts.Add(new DesignPart
        {
            RefDes = NextRefDes(refCounters, "J"),
            Value = "Arduino_" + valueSuffix,
            SymbolLibId = symbolLibId,
            FootprintLibId = footprintLibId,
            BlockInstance = "ARDUINO",
            IsAnchorConnector = true,
            PinNets = pins,
        });
    }

    private static void AddPowerFlags(BoardDesign design)
    {
        // Flags one net per positive rail in design.Nets, plus GND, de-duplicated and sorted
        // case-insensitively. The result depends on when this runs: rails added later get no flag.
        // Numbering always starts at #FLG1.
        IEnumerable<string> positiveRails = design.Nets.Where(PowerNetClassifier.IsPositiveRail);
        List<string> powerRails = [.. positiveRails.Concat([NetGnd]).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(r => r, StringComparer.OrdinalIgnoreCase)];
        int flagIndex = 1;
        foreach (string rail in powerRails)
        {
            design.Parts.Add(new DesignPart
            {
                RefDes = $"#FLG{flagIndex++}",
                Value = "PWR_FLAG",
                SymbolLibId = "power:PWR_FLAG",
                FootprintLibId = "",
                BlockInstance = "POWER",
                PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = rail },
            });
            design.Nets.Add(rail);
        }
    }

    /// <summary>
    /// Collects each distinct symbol id and the footprint nickname before the first colon, both
    /// sorted ordinally. Empty footprints, such as the power flags, and ids without a colon add no
    /// nickname.
    /// </summary>
    private static void PopulateRequiredAssets(BoardDesign design)
    {
        SortedSet<string> symbols = new(StringComparer.Ordinal);
        SortedSet<string> footprintNicknames = new(StringComparer.Ordinal);
        foreach (DesignPart part in design.Parts)
        {
            symbols.Add(part.SymbolLibId);
            if (!string.IsNullOrEmpty(part.FootprintLibId))
            {
                int colon = part.FootprintLibId.IndexOf(':', StringComparison.Ordinal);
                if (colon > 0)
                {
                    footprintNicknames.Add(part.FootprintLibId[..colon]);
                }
            }
        }
        // Document-level power symbols.
        symbols.Add("power:+5V");
        // The three power symbols are always required, whether or not any part sits on those nets.
        symbols.Add("power:+3V3");
        symbols.Add("power:GND");

        design.RequiredSymbolLibIds.AddRange(symbols);
        design.RequiredFootprintNicknames.AddRange(footprintNicknames);
    }

    private static string NextRefDes(Dictionary<string, int> refCounters, string prefix)
    {
        // The counter holds the last number used, and a missing prefix starts at 1: with R:3
        // stored, this returns R4 and stores 4.
        int next = refCounters.TryGetValue(prefix, out int current) ? current + 1 : 1;
        refCounters[prefix] = next;
        return prefix + next.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>"USB1"/"USB2"/...: a numbered USB pair base name.</summary>
    private static bool IsNumberedUsbPairBase(string baseName)
        => baseName.StartsWith("USB", StringComparison.Ordinal)
            && baseName.Length > "USB".Length
            && baseName[3..].All(char.IsAsciiDigit);

    /// <summary>
    /// Only called on bases IsNumberedUsbPairBase accepted: "USB12" gives 12.
    /// </summary>
    private static int NumberedUsbPairIndex(string baseName)
        => int.Parse(baseName.AsSpan("USB".Length), CultureInfo.InvariantCulture);

    /// <summary>4-pin vertical Conn_01x04 header: VBUS (pin 1), D- (pin 2), D+ (pin 3),
    /// GND (pin 4). Returns the new refdes.</summary>
    private static string AddUsbPinHeaderConnector(
        BoardDesign design, Dictionary<string, int> refCounters, string pairBaseName,
        string vbus, string dMinus, string dPlus, string gnd)
    {
        // Pin order is VBUS, D-, D+, GND. The header is not marked as an anchor, which is what
        // makes MaterializeRailProtection treat it as a port.
        Dictionary<string, string> pins = new(StringComparer.Ordinal)
        {
            ["Pin_1"] = vbus,
            ["Pin_2"] = dMinus,
            ["Pin_3"] = dPlus,
            ["Pin_4"] = gnd,
        };
        foreach (string net in pins.Values)
        {
            design.Nets.Add(net);
        }

        string refDes = NextRefDes(refCounters, "J");
        design.Parts.Add(new DesignPart
        {
            RefDes = refDes,
            Value = "Conn_01x04",
            SymbolLibId = "Connector_Generic:Conn_01x04",
            FootprintLibId = "Connector_PinHeader_2.54mm:PinHeader_1x04_P2.54mm_Vertical",
            BlockInstance = "PORT_" + pairBaseName,
            PinNets = pins,
        });
        // The returned refdes is what ESD protection later targets as esd_protection@<refdes>.
        return refDes;
    }
}
