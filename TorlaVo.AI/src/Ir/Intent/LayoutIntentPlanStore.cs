using System.Text.Json;
using TorlaVo.AI.Persistence;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Per-signature persistence for the LLM-generated layout plan. Lets later Place runs skip
/// the chat-completion call when topology + constraints haven't changed - the same role the
/// image-vision cache plays for analyser output, but for the LLM rule-selection step bolted
/// on top of it.
/// </summary>
public static class LayoutIntentPlanStore {
	private const string FileSuffix = ".intent.json";

	/// <summary>Persist the plan under the per-project intent-plans folder, keyed by <paramref name="signature"/>.</summary>
	public static async Task SaveAsync(string projectDir, LayoutIntentPlan plan, string signature, CancellationToken ct = default) {
		ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentException.ThrowIfNullOrWhiteSpace(signature);

		string path = SignaturePath(projectDir, signature);
		string? dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

		string json = JsonSerializer.Serialize(plan);
		// Write to a sibling temp first then atomically swap into place so a concurrent
		// Place can't read a half-written file.
		string tmp = path + ".tmp";
		await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);
		// File.Move with overwrite replaces any existing plan; the temp name is fixed per
		// signature, so two saves of the same signature share one temp file.
		File.Move(tmp, path, overwrite: true);
	}

	/// <summary>Look up a previously saved plan by signature. Returns null when none is on disk.</summary>
	public static async Task<LayoutIntentPlan?> TryLoadAsync(string projectDir, string signature, CancellationToken ct = default) {
		ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
		ArgumentException.ThrowIfNullOrWhiteSpace(signature);

		string path = SignaturePath(projectDir, signature);
		// Checked before the try because a missing file is the common cache-miss case; a file
		// deleted between this check and the read surfaces as an IOException and still yields
		// null.
		if (!File.Exists(path)) return null;
		try {
			string json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
			// Deserialize can also return null when the file holds the JSON literal null, which
			// callers see the same as a missing plan.
			return JsonSerializer.Deserialize<LayoutIntentPlan>(json);
		} catch (Exception ex) when (ex is JsonException or IOException) {
			// A corrupt cache entry isn't fatal - we'd just rebuild. Reported by returning null.
			return null;
		}
	}

	/// <summary>Drop a cached plan.</summary>
	public static Task EvictAsync(string projectDir, string signature) {
		ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
		ArgumentException.ThrowIfNullOrWhiteSpace(signature);
		string path = SignaturePath(projectDir, signature);
		// Deleting a missing signature is a no-op, so eviction can be repeated safely; the work is
		// synchronous despite the Task return.
		if (File.Exists(path)) File.Delete(path);
		return Task.CompletedTask;
	}

	private static string SignaturePath(string projectDir, string signature) {
		var ws = new ProjectWorkspace(projectDir);
		// The signature is used verbatim as a file name, so it must hold only characters valid in
		// a path segment.
		return Path.Combine(ws.IntentPlansDir, signature + FileSuffix);
	}
}
