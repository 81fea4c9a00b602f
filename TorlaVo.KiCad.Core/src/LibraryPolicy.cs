/*
 * Two immutable generic records with value equality: one pairs a setting value with its mode, the
 * other pairs a project value with a disabled flag.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryPolicySetting<T>(LibraryPolicyMode Mode, T Value);

public sealed record LibraryProjectPolicyValue<T>(T? Value, bool IsDisabled);
