/*
 * Declares the two workspace scopes, with Local as the default.
 */
namespace TorlaVo.AI.Persistence;

public enum WorkspaceScope
{
    Local,
    Repository
}
