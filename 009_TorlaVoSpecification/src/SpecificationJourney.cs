/*
 * Defines a fixed, ordered five-step guide for writing a hardware product specification, running
 * from the idea through technology, mechanical fit and design details to board layout and build.
 * Each step pairs short text for the reader with a prompt written as a request to an assistant and
 * an icon drawn as SVG path data. All five steps are exposed as one shared read-only list.
 */
namespace TorlaVo.Specification;

/// <summary>
/// Holds no instance state, and the list below is its only member, so every caller sees the same
/// steps in the same order.
/// </summary>
public static class SpecificationJourney
{
    /// <summary>
    /// Built once, when the type is first used, and the same instance is returned on every get.
    /// Array.AsReadOnly wraps the inline array, and no other reference to that array exists, so
    /// entries cannot be replaced or reordered through this list. Each step receives six strings in
    /// order: a two-digit label from "01" to "05", a title, a short heading line, a description for
    /// the reader, the assistant prompt, and SVG path commands with coordinates between 4 and 45.
    /// </summary>
    public static IReadOnlyList<SpecificationJourneyStep> Steps { get; } = Array.AsReadOnly(new[]
    {
        new SpecificationJourneyStep("01", "The idea", "What will it do?", "Start with the person using your product and the problem it solves. A few sentences are enough. We can discover the details together.", "Help me shape the application idea. Ask me about the user, the problem it solves and one example of a successful day using this product. Keep undecided details as questions.", "M17 32 C17 27 10 25 10 17 A14 14 0 0 1 38 17 C38 25 31 27 31 32 Z M18 38 H30 M21 43 H27 M24 7 V13 M15 17 L19 21 M33 17 L29 21"),
        new SpecificationJourneyStep("02", "Technology", "Give it its capabilities", "Explore processing, radios, sensors, power and connectors. Bring favorite parts or vendors; compare cost, quality, availability and room to grow before choosing.", "Help me explore the major technology choices: MCU, RF, sensors, power and connectors. Ask about my preferred parts and vendors, cost versus quality, availability and expansion needs before recommending a selection.", "M12 12 H36 V36 H12 Z M19 19 H29 V29 H19 Z M17 5 V12 M24 5 V12 M31 5 V12 M17 36 V43 M24 36 V43 M31 36 V43 M5 17 H12 M5 24 H12 M5 31 H12 M36 17 H43 M36 24 H43 M36 31 H43"),
        new SpecificationJourneyStep("03", "Shape & fit", "Make room for the real world", "Picture the enclosure and how the board fits inside it. Explore outline, mounting, connector access and antenna space, then temperature, vibration, water and dust.", "Help me describe the board outline and mechanical wishes: size, shape, mounting, enclosure, connector positions and antenna clearance. Ask about temperature, vibration, moisture and dust. Do not invent dimensions.", "M8 10 H40 V36 H8 Z M13 15 H16 V18 H13 Z M32 28 H35 V31 H32 Z M8 42 H40 M8 39 V45 M40 39 V45 M20 17 H29 V29 H20 Z"),
        new SpecificationJourneyStep("04", "Design details", "Bring the behavior to life", "Walk through startup, normal use, sleep, charging and faults. Connect the functional blocks and agree measurable limits, analog budgets and acceptance methods before the schematic.", "Walk me through startup, normal operation, low power and fault recovery. Help identify power and analog budgets, interfaces and measurable acceptance criteria that need agreement before schematic design.", "M4 18 H14 L17 12 L21 24 L25 12 L29 24 L32 18 H44 M10 18 V36 H25 M25 31 V41 M30 31 V41 M30 36 H40 V18"),
        new SpecificationJourneyStep("05", "Board & build", "Prepare for the finished board", "Connect layout intent to the requirements: stackup, placement, sensitive signals, assembly and test access. Review EU/EEA and US evidence and freeze the agreed specification before the next design stage.", "Help prepare the layout and fabrication requirements: stackup, placement priorities, sensitive signals, assembly, test access and acceptance criteria. Identify remaining EU/EEA and US reviews and explain what must be agreed before freezing the specification.", "M4 17 L24 7 L44 17 L24 27 Z M4 25 L24 35 L44 25 M4 33 L24 43 L44 33 M15 17 L24 12 L33 17 L24 22 Z")
    });
}
