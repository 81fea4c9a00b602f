using System.Reflection;
using Microsoft.SemanticKernel;

namespace TorlaVo.AI.Specialists;

/// <summary>Marks a kernel function as a sanctioned numeric source.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class CalculationToolAttribute : Attribute
{
}

/// <summary>
/// Lists the kernel-function names of methods marked as calculation tools. The result is sorted and
/// has no duplicates.
/// </summary>
public static class CalculationToolDiscovery
{
    /// <summary>
    /// Inherited public methods are included. Non-public methods are never considered.
    /// </summary>
    private const BindingFlags MethodFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>The resolved kernel-function names of every <see cref="CalculationToolAttribute"/>-marked
    /// method on <paramref name="plugin"/>, ordinally sorted.</summary>
    /// <remarks>Fails naming the method if a marked method has no [KernelFunction] attribute.</remarks>
    public static IReadOnlyList<string> EnumerateFrom(object plugin)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        // The SortedSet merges methods that resolve to the same name and gives an ordinal order
        // that does not depend on culture.
        SortedSet<string> names = new(StringComparer.Ordinal);
        foreach (MethodInfo method in plugin.GetType().GetMethods(MethodFlags))
        {
            if (method.GetCustomAttribute<CalculationToolAttribute>() is null) continue;
            KernelFunctionAttribute? kernelFunction = method.GetCustomAttribute<KernelFunctionAttribute>();
            // A marked method without [KernelFunction] fails the whole listing. It is not skipped
            // silently.
            if (kernelFunction is null)
                throw new InvalidOperationException(
                    $"Method '{method.DeclaringType?.FullName}.{method.Name}' is marked [CalculationTool] "
                    + "but not [KernelFunction]; a calculation tool must also be a kernel function to be "
                    + "a sanctioned numeric source.");
            names.Add(ResolveFunctionName(method, kernelFunction));
        }
        return [.. names];
    }

    private static string ResolveFunctionName(MethodInfo method, KernelFunctionAttribute kernelFunction)
    {
        string? authored = kernelFunction.Name;
        // An explicit name is used exactly as written, even if it contains characters that
        // sanitizing would replace. A blank name falls back to the method name.
        if (!string.IsNullOrWhiteSpace(authored))
            return authored;
        return SanitizeMetadataName(method.Name);
    }

    /// <summary>Replaces every character that is not an ASCII letter, digit or underscore with an
    /// underscore.</summary>
    private static string SanitizeMetadataName(string name)
    {
        char[] characters = name.ToCharArray();
        for (int index = 0; index < characters.Length; index++)
        {
            char character = characters[index];
            // Example: "Get-Width2" becomes "Get_Width2". Non-ASCII letters are replaced too.
            if (!char.IsAsciiLetterOrDigit(character) && character is not '_')
                characters[index] = '_';
        }
        return new string(characters);
    }
}
