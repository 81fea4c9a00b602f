namespace TorlaVo.KiCad.Core;
