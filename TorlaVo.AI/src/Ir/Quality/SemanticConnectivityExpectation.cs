namespace TorlaVo.AI.Ir.Quality
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using TorlaVo.AI.Ir.Layout;
    using TorlaVo.Core.Erc;

    /// <summary>
    /// Derives the Level 2 specification oracle from typed semantic ordinary
    /// part/pin/net evidence already present in a native BoardDesign.
    /// </summary>
    public static class SemanticConnectivityExpectation
    {
        private const string PowerBlockInstance = "POWER";

        /// <summary>
        /// Builds the non-power actual ordinary pin-to-net content expected in
        /// the board.  Logical no-connects are excluded because they produce no
        /// KiCad pad netlist termination.  Power-resolution helpers, which
        /// intentionally import without exposing physical pads/items, are
        /// excluded from the oracle.
        /// </summary>
        public static IReadOnlyList<ExpectedPinNet> FromDesign(BoardDesign design)
        {
            ArgumentNullException.ThrowIfNull(design);

            var expected = new List<ExpectedPinNet>();
            // A part is dropped when either its block instance is exactly "POWER" or its symbol
            // library id starts with "power:", both compared case-sensitively.
            foreach (DesignPart part in design.Parts.Where(p => !IsPowerHelper(p)))
            {
                foreach (KeyValuePair<string, string> pinNet in part.PinNets)
                {
                    string pin = pinNet.Key;
                    string net = pinNet.Value;
                    // Only no-connect nets are skipped; an empty net name is kept as an expected
                    // pin.
                    if (LayoutNets.IsNoConnect(net))
                    {
                        continue;
                    }

                    // One entry per remaining pin, in part order then pin-map order; nothing here
                    // removes duplicate pin/net pairs.
                    expected.Add(new ExpectedPinNet(part.RefDes, pin, net));
                }
            }

            return expected;
        }

        private static bool IsPowerHelper(DesignPart part) =>
            part.BlockInstance.Equals(PowerBlockInstance, StringComparison.Ordinal) ||
            part.SemanticSymbolLibId.StartsWith("power:", StringComparison.Ordinal);
    }
}
