namespace TorlaVo.KiCad.Core;

/// <summary>
/// The bytes of a downloaded component, with its attribution and licence.
/// Any copy taken from this file has to reproduce the licence itself, verbatim.
/// </summary>
/// <param name="Content">Downloaded content.</param>
/// <param name="Attribution">Who wrote it and where it came from.</param>
/// <param name="License">Licence identifier, e.g. <c>CERN-OHL-P-2.0</c>.</param>
/// <param name="LicenseUrl">Canonical licence text location.</param>
/// <param name="ShareAlike">
/// True when the licence requires redistributed derivatives to keep their
/// terms.
/// </param>
public sealed record LibraryFile(
    byte[] Content,
    string Attribution,
    string? License,
    string? LicenseUrl,
    bool ShareAlike);
