/*
 * Declares whether a library review is optional or required.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public enum LibraryReviewRequirement { Optional, Required }
