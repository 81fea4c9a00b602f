/*
 * Builds the access-reader starter's specification snapshot. The builder is opened with the
 * starter entry, a summary and any legacy source, and the functional blocks are then declared.
 * Requirements and interfaces are attached to the blocks they concern. Undecided design points are
 * recorded as open questions before Build produces the snapshot.
 */
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>The access-reader starter: RFID and keypad entry with a lock output.</summary>
internal static class ReaderSpecification
{
    /// <summary>
    /// All[0] must be the Reader entry, for the same positional reason as the other starters.
    /// </summary>
    internal static SpecificationSnapshot Create(PackageId packageId, LegacySpecificationSource? legacySource)
    {
        // The entry is taken by index, so a reordered SpecificationStarters.All would give this
        // snapshot a different entry.
        var builder = new SpecificationStarterBuilder(SpecificationStarters.All[0], packageId, "Door access reader with an RFID card reader and a keypad, driving a lock output; EU/EEA and US from the start.", legacySource);
        var rfid = builder.Block("rfid", "RFID card reading", "interface");
        var keypad = builder.Block("keypad", "Keypad entry", "interface");
        // The control block's return value is not kept, because no requirement or interface below
        // refers to it.
        builder.Block("control", "Credential checks and door control", "control");
        var door = builder.Block("door", "Lock output and door monitoring", "actuator");
        var power = builder.Block("power", "Supply input and protection", "power");
        // Requirements and interfaces take the block values returned above, which ties each of
        // them to its block.
        builder.Require("rfid", "Read RFID access cards; card technologies and read range are agreed before component selection.", rfid);
        builder.Require("keypad", "Provide keypad code entry.", keypad);
        builder.Require("door", "Drive a door lock output and read the door state.", door);
        // The interface descriptions leave the electrical values open; the lock and supply
        // decisions are tracked in the interface text and the lock question below.
        builder.Interface("lock", "Lock output — lock type and current undecided", door, "output", "power");
        builder.Interface("supply", "Supply input — voltage undecided", power, "power-input", "power");
        // Each question pairs an id with the text of a decision that is still open.
        builder.Question("credentials", "Card technologies, credential security, code length, lockout after failed attempts and where access decisions are made need agreement.");
        builder.Question("lock", "Lock type (fail-safe or fail-secure), lock current, door-state sensing and behavior on power loss need review.");
        builder.Question("connectivity", "Is the reader standalone or connected to a controller, and over which interface and protocol?");
        builder.Question("outdoor", "Mounting location, ingress protection, vandal resistance and operating temperature need installation-specific requirements.");
        return builder.Build();
    }
}
