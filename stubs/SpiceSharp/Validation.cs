// Stands in for the SpiceSharp library (no package registry here serves it): only the types and
// members that TorlaVo.Simulation calls, written from those callers.
namespace SpiceSharp.Validation;

/// <summary>The circuit cannot be solved as wired; the message names the fault.</summary>
public sealed class ValidationFailedException(string message) : Exception(message);

/// <summary>
/// Checks run before solving: every node needs a DC path to ground (a node reached only through
/// capacitors, current sources or MOSFET gates leaves the matrix singular), and no loop may be
/// made of voltage sources and inductors alone (their branch equations would contradict).
/// Node indices run from 0; ground is -1.
/// </summary>
internal sealed class CircuitRules
{
    private readonly int[] _dcParent;
    private readonly int[] _voltageParent;

    public CircuitRules(int nodeCount)
    {
        _dcParent = Enumerable.Range(0, nodeCount + 1).ToArray();
        _voltageParent = Enumerable.Range(0, nodeCount + 1).ToArray();
    }

    /// <summary>An element that conducts at DC between two nodes.</summary>
    public void DcPath(int a, int b) => Union(_dcParent, a, b);

    /// <summary>A voltage-defined branch (voltage source, inductor); it also conducts at DC.</summary>
    public void VoltageBranch(string name, int a, int b)
    {
        DcPath(a, b);
        if (!Union(_voltageParent, a, b))
        {
            throw new ValidationFailedException(
                $"'{name}' closes a loop of voltage sources and/or inductors.");
        }
    }

    public void Check(Func<int, string> nodeName)
    {
        var ground = Find(_dcParent, -1);
        for (var node = 0; node < _dcParent.Length - 1; node++)
        {
            if (Find(_dcParent, node) != ground)
            {
                throw new ValidationFailedException($"Node '{nodeName(node)}' has no DC path to ground.");
            }
        }
    }

    private static int Find(int[] parent, int node)
    {
        var i = node < 0 ? parent.Length - 1 : node;
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    private static bool Union(int[] parent, int a, int b)
    {
        var ra = Find(parent, a);
        var rb = Find(parent, b);
        parent[ra] = rb;
        return ra != rb;
    }
}
