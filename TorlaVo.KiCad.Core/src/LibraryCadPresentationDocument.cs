/*
 * Immutable snapshot of one component revision's CAD presentation: identifiers, schema and
 * validator versions, symbol views, a single footprint view, pins, pads, pin-to-pad links and
 * properties. Record equality compares its lists by reference.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryCadPresentationDocument(
    int SchemaVersion,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    string ValidatorVersion,
    string EngineeringFingerprint,
    IReadOnlyList<LibraryCadView> SymbolViews,
    LibraryCadView FootprintView,
    IReadOnlyList<LibraryCadPin> Pins,
    IReadOnlyList<LibraryCadPad> Pads,
    IReadOnlyList<LibraryCadPinPadMapping> PinPadMapping,
    IReadOnlyList<LibraryCadProperty> Properties,
    int OmittedGraphics);
