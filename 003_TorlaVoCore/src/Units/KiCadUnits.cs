using TorlaVo.Core.IO;

namespace TorlaVo.Core.Units;

/// <summary>KiCad board internal units (nanometres) in the units reports show.</summary>
public static class KiCadUnits
{
    public static double IuToMm(long iu) => iu / KicadPcbParser.IuPerMm;
}
