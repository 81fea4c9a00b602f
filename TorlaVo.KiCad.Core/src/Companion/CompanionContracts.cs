using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Companion;
