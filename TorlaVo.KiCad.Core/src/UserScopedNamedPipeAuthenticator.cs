using System.IO.Pipes;
using System.Runtime.Versioning;

namespace TorlaVo.KiCad.Core;
