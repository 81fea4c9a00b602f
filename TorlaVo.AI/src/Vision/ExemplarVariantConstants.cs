namespace TorlaVo.AI.Vision;

/// <summary>The two exemplar variants (bad, good) — every consumer's bad/good split rides on these constants.</summary>
public static class ExemplarVariants { public const string Bad = "bad"; public const string Good = "good"; }

/// <summary>The two exemplar roles (exemplar, evaluation).</summary>
public static class ExemplarRoles { public const string Exemplar = "exemplar"; public const string Evaluation = "evaluation"; }
