/*
 * Exceptions for checklist storage: validation errors are joined with "; " into the message while
 * the list stays available, and conflicts record the changed file's path.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.KiCad.Core.Checklists;

public sealed partial class ChecklistValidationException(
    IReadOnlyList<string> errors) : Exception(string.Join("; ", errors))
{
    public IReadOnlyList<string> Errors { get; } = errors;
}

public sealed class ChecklistConflictException(
    string filePath) : IOException($"The checklist changed since it was read: {filePath}")
{
    public string FilePath { get; } = filePath;
}
