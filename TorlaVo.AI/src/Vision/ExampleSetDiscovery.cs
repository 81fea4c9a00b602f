using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Orchestration;

namespace TorlaVo.AI.Vision;
