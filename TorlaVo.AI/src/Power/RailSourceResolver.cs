using System.Security.Cryptography;
using TorlaVo.AI.Experts;
using TorlaVo.AI.Providers;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Services.Directive;

namespace TorlaVo.AI.Power;
