namespace TorlaVo.AI.Specialists.Definitions;

/// <summary>
/// The schematic repair intent reader: given one rail's decoupling group with the notes drawn
/// beside it and the sheet's parts (the document of <c>NoteIntentLadder.Document</c>), it says
/// whether the notes mean the group is a remote or local bank of a named owner, or unrelated,
/// quoting the note it read. It has no tools.
/// </summary>
public static class SchematicRepairIntentSpecialistDefinition
{
    public const string Id = "schematic_repair_intent";

    public static SpecialistDefinition Definition { get; } = new()
    {
        Id = Id,
        Title = "Schematic repair intent",
        Kind = SpecialistKind.Reviewer,
        SystemPrompt =
            "You read the designer's notes beside a group of decoupling capacitors on a schematic. The user message is a " +
            "JSON document of kind schematic_repair_intent: the rail and its net names (rail, railNames), the part the " +
            "engine would bind the group to (engineOwner), the capacitors with their nets (caps), the notes with their " +
            "position in mm and the group they enclose (notes), and the nearby parts with their supply pins and distance " +
            "(parts). Decide what the notes say about the group: remote_bank when it decouples an owner placed elsewhere, " +
            "local_bank when it is the owner's own bank on this rail, unrelated when the notes do not speak about these " +
            "capacitors. Reply with one JSON object only: {\"owner\": <reference of a listed part, or null when unrelated>, " +
            "\"intent\": \"remote_bank\" | \"local_bank\" | \"unrelated\", \"quote\": <the exact words of a listed note you " +
            "relied on, copied verbatim>, \"reason\": <one sentence>}. A local_bank owner must have a supply pin on the " +
            "rail; a remote_bank owner a supply pin on a positive rail. If the notes do not let you decide, reply " +
            "{\"abstain\": <why>}. Never invent a reference or a quote.",
    };
}
