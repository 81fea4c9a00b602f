/*
 * Builds the decision cards for a specification snapshot by pairing a fixed list of topics with
 * the decisions recorded in the root design contract. Each topic gets an id derived from the
 * package and the topic key, so a recorded decision is matched to its topic by id. Decisions that
 * match no topic are still shown, with no topic. Every card is then enriched with its context, its
 * market and environment reviews, and flags that say whether each stored review hash still equals
 * the hash of the card's current decision.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public static class SpecificationDecisions
{
    /// <summary>
    /// Prefixes the topic key, so the topic "vendors" becomes the creation key
    /// "principal-decision/vendors".
    /// </summary>
    public static CreationKey Key(SpecificationDecisionTopic topic) =>
        new CreationKey("principal-decision/" + topic.Key);

    /// <summary>
    /// The package is passed both as the package and as its own identity scope. Read derives ids
    /// through this same method, so topic cards line up with decisions stored under these ids.
    /// </summary>
    public static DesignDecisionId Id(PackageId package, SpecificationDecisionTopic topic) =>
        DesignDecisionId.Derive(package, IdentityScope.ForPackage(package), Key(topic));

    public static IReadOnlyList<SpecificationDecisionCard> Read(SpecificationSnapshot snapshot)
    {
        // ToDictionary throws if two recorded decisions share an Id, so a contract with duplicate
        // ids makes the whole read fail.
        var decisions = snapshot.Root.DesignContract.Decisions
            .ToDictionary(decision => decision.Id);
        var contexts = SpecificationDecisionContext.Read(snapshot);
        var limits = SpecificationMeasurementReport.Inspect(snapshot).Items;
        // Available inputs are only fetched when at least one context exists; otherwise Inspect
        // receives an empty array.
        var inputs = contexts.Count == 0 ? Array.Empty<SpecificationDecisionInput>() : SpecificationDecisionContext.Available(snapshot);
        // Builds one card per topic, in the order of Topics. A topic with no recorded decision
        // under its derived id gets a card whose Decision is null.
        var cards = Topics
            .Select(topic => new SpecificationDecisionCard(
                Id(snapshot.Root.PackageId, topic),
                topic,
                decisions.GetValueOrDefault(Id(snapshot.Root.PackageId, topic)),
                null))
            .ToList();
        // Appends any recorded decision whose id matches no topic card, as a card with a null
        // topic. If a topic key in Topics is changed, decisions stored under the old derived id
        // end up here.
        cards.AddRange(decisions.Values
            .Where(decision => cards.All(card => card.Id != decision.Id))
            .Select(decision => new SpecificationDecisionCard(
                decision.Id,
                null,
                decision,
                null)));
        // Each card is copied with a with expression. The basis flags are true only when the card
        // has a decision and the stored hash equals the hash of that decision's canonical JSON. A
        // card without a context compares null to a hash, which gives false. A decision edited
        // after its review produces a different hash, so the flag turns false until the review is
        // redone. EnvironmentTargets stays empty for cards that are not environment cards. For
        // environment cards it recomputes the environment hash match inline and passes the
        // measurement limits inspected above.
        return cards
            .Select(card => card with
            {
                Context = SpecificationDecisionContext.Inspect(contexts.GetValueOrDefault(card.Id), inputs),
                MarketReview = contexts.GetValueOrDefault(card.Id)?.MarketReview,
                MarketBasisMatches = card.Decision is not null &&
                    contexts.GetValueOrDefault(card.Id)?.MarketDecisionHash ==
                    new StateHash(CanonicalDesignJson.ComputeHash(card.Decision)),
                EnvironmentReview = contexts.GetValueOrDefault(card.Id)?.EnvironmentReview,
                EnvironmentBasisMatches = card.Decision is not null &&
                    contexts.GetValueOrDefault(card.Id)?.EnvironmentDecisionHash ==
                    new StateHash(CanonicalDesignJson.ComputeHash(card.Decision)),
                EnvironmentTargets = !card.IsEnvironment
                    ? Array.Empty<SpecificationEnvironmentTargetStatus>()
                    : SpecificationEnvironmentReview.Inspect(
                        snapshot,
                        card.Template.Key,
                        contexts.GetValueOrDefault(card.Id)?.EnvironmentReview,
                        card.Decision is not null &&
                        contexts.GetValueOrDefault(card.Id)?.EnvironmentDecisionHash ==
                        new StateHash(CanonicalDesignJson.ComputeHash(card.Decision)),
                        limits)
            })
            .ToArray();
    }

    /// <summary>
    /// Holds twelve topics: five for product strategy, five for the operating environment, and two
    /// for markets and evidence. The last constructor argument is true only for the two market
    /// topics. The list order sets the order of the topic cards, and each first argument feeds Key,
    /// so renaming one changes that topic's decision id.
    /// </summary>
    public static IReadOnlyList<SpecificationDecisionTopic> Topics { get; } = Array.AsReadOnly(new[]
    {
        new SpecificationDecisionTopic("vendors", "Preferred vendors", "Product strategy",
            "Which vendors are preferred or excluded? Record names, exceptions and who can approve substitutes.",
            "Use a preferred vendor list", "Choose vendors by documented suitability", false),
        new SpecificationDecisionTopic("tradeoffs", "Cost and quality", "Product strategy",
            "Agree the cost target and which reliability, performance and manufacturing qualities must be protected.",
            "Prioritize reliability and performance", "Optimize cost within agreed quality limits", false),
        new SpecificationDecisionTopic("volume", "Production and lifetime", "Product strategy",
            "State prototype and production quantities, service life, repair expectations and the planned production period.",
            "Prototype and small series", "Plan for recurring production", false),
        new SpecificationDecisionTopic("supply", "Availability and substitution", "Product strategy",
            "Agree availability evidence, lead-time limits, approved supply channels, alternatives and lifecycle review dates.",
            "Require stocked approved parts", "Allow planned procurement with reviewed alternatives", false),
        new SpecificationDecisionTopic("expansion", "Room to grow", "Product strategy",
            "Choose spare I/O, memory, connectors, board area and power margin, or explicitly agree which expansion is unnecessary.",
            "Reserve capacity for later versions", "Fit the agreed feature set closely", false),
        new SpecificationDecisionTopic("temperature", "Temperature", "Operating environment",
            "Record operating and storage ranges, hot spots, derating, battery limits and how each target will be verified.",
            "Agree ambient and storage ranges", "Define separate operating environments", false),
        new SpecificationDecisionTopic("vibration", "Vibration and shock", "Operating environment",
            "Describe mounting, transport and operating vibration or shock, severity targets and verification. Explain any exclusion.",
            "Specify vibration and shock tests", "Document why exposure is negligible", false),
        new SpecificationDecisionTopic("humidity", "Humidity and condensation", "Operating environment",
            "Set humidity and condensation conditions, corrosion protection, drying or sealing assumptions and verification.",
            "Design for condensation exposure", "Maintain a controlled dry environment", false),
        new SpecificationDecisionTopic("ingress", "Water ingress", "Operating environment",
            "Describe water exposure and the enclosure/interface target. State test conditions and which parts of the assembly provide protection.",
            "Specify enclosure water protection", "Document a sheltered-use boundary", false),
        new SpecificationDecisionTopic("dust", "Dust and contamination", "Operating environment",
            "Describe dust, conductive contamination and cleaning exposure. Set protection targets, maintenance and verification.",
            "Protect against dust and contamination", "Define a clean-use environment", false),
        new SpecificationDecisionTopic("eea-standards", "EU/EEA applicability", "Markets and evidence",
            "Record product classification, applicable standards and editions, scope, exclusions, variant differences and test plans. Select retained applicability evidence.",
            "Define the EU/EEA conformity route", "Document scoped applicability and exclusions", true),
        new SpecificationDecisionTopic("us-standards", "US applicability", "Markets and evidence",
            "Record US product classification, applicable standards and editions, installation/radio requirements, scope, exclusions and test plans. Select retained applicability evidence.",
            "Define the US approval and installation route", "Document scoped applicability and exclusions", true)
    });
}
