using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Compact deterministic presentation of the optional models already listed by pinned package manifests. No network, filesystem existence check is required.
/// </summary>
internal static class LibraryOptionalModelDisplay
{
    // At most this many rows are listed; extra rows are summarized with an exact hidden count.
    private const int MaximumDisplayedModels = 64;

    /// <summary>
    /// Returns an explanatory block for manifest-declared optional models absent from a pinned
    /// package. Revision labels that look like raw storage keys or GUIDs are replaced by a
    /// neutral caption.
    /// </summary>
    public static string Describe(IEnumerable<VerifiedLibraryPackage> packages, Func<VerifiedLibraryPackage, string?>? revisionCaption = null)
    {
        // Counts every missing model, including those beyond the display cap, so the header and
        // overflow line report the exact total.
        int hidden = 0;
        var displayed = new List<string>();
        foreach (var package in packages)
        {
            string? caption = revisionCaption?.Invoke(package)?.Trim();
            // A supplied caption wins even when blank; blank or key-shaped results fall back to
            // the neutral caption below.
            string revision = caption ?? package.Metadata.SymbolName.Trim();

            // Fail closed on any pair that looks like a raw component/revision storage key, independent
            // of whether a caption was supplied.
            bool keyShaped = revision.Length == 67
                && (revision[0] == 'C' || revision[0] == 'c')
                && revision[33] == '_'
                && (revision[34] == 'R' || revision[34] == 'r')
                && Guid.TryParseExact(revision.AsSpan(1, 32), "N", out _)
                && Guid.TryParseExact(revision.AsSpan(35, 32), "N", out _);
            // Bare GUIDs in any standard format are also hidden, not only the prefixed storage-key
            // shape.
            if (string.IsNullOrWhiteSpace(revision) || Guid.TryParse(revision, out _) || keyShaped)
            {
                revision = "Selected revision";
            }
            foreach (string model in package.Manifest.OptionalMissingModels)
            {
                hidden++;
                // Listing stops at the cap but counting continues, so with 70 missing models 64
                // rows show and 6 are summarized.
                if (displayed.Count < MaximumDisplayedModels)
                {
                    displayed.Add($"{revision} · {model}");
                }
            }
        }
        // No missing models anywhere yields an empty string rather than a header with zero rows.
        if (hidden == 0)
        {
            return string.Empty;
        }

        return $"Missing optional 3D models ({hidden}):\n"
            + string.Join('\n', displayed)
            + (hidden > displayed.Count ? $"\n{hidden - displayed.Count} additional missing model references are listed in the pinned package manifests." : string.Empty)
            + "\nSymbol and footprint use remains available; these models were not downloaded and are omitted from the prepared footprint.";
    }
}
