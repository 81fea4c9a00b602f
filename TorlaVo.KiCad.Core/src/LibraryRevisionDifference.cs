/*
 * Holds one categorized before/after difference with both values' SHA-256 hashes.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryRevisionDifference(string Category, string Path, string Before, string After,
    string BeforeSha256, string AfterSha256, bool TextIsBounded);
