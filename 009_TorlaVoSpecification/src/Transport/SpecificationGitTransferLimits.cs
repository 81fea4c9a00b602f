namespace TorlaVo.Specification.Transport;

/// <summary>Public limits bound every imported or restored Git transfer.</summary>
public static class SpecificationGitTransferLimits
{
    /// <summary>Maximum compressed transfer bundle bytes.</summary>
    public const int BundleBytes = 64 * 1024 * 1024;

    /// <summary>Maximum expanded Git object bytes.</summary>
    public const long ExpandedObjectBytes = 256L * 1024 * 1024;

    /// <summary>Maximum Git objects.</summary>
    public const int Objects = 100000;

    /// <summary>Maximum canonical file entries.</summary>
    public const int Files = 100000;

    /// <summary>Maximum ancestry commits.</summary>
    public const int Commits = 10000;

    /// <summary>Maximum advertised references.</summary>
    public const int References = 4096;
}
