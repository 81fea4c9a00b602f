/*
 * Combinable module flags whose members are powers of two, so RequiresPulls | RequiresDecoupling
 * equals 3.
 */
namespace TorlaVo.AI.Ir;

[Flags]
public enum ModuleTrait
{
    None = 0,
    RequiresPulls = 1,
    RequiresDecoupling = 2,
    RequiresExternalUsage = 4,
}
