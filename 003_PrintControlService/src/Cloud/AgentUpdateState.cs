using System.Text.Json;

namespace PrintControlService.Cloud;

/// <summary>
/// Résultat de la dernière vérif de maj, partagé entre le SERVICE (qui vérifie)
/// et l'APP tray (qui propose) — inter-processus, d'où l'état sur disque
/// plutôt qu'un singleton mémoire qui resterait vide côté UI.
/// CommonApplicationData (ProgramData) est accessible aux deux.
/// </summary>
public static class AgentUpdateState
{
    public sealed class Snapshot
    {
        public string? LocalVersion { get; set; }
        public string? RemoteVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Sha256 { get; set; }
        public string? Notes { get; set; }
        public DateTime CheckedAt { get; set; }
    }

    /// <summary>
    /// Both processes read and write the file with these options, so changing the naming policy
    /// changes the JSON keys the other side expects.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// A lock only serializes threads within one process; the service and the tray app each hold
    /// their own Gate.
    /// </summary>
    static readonly object Gate = new();

    public static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PrintControl", "agent-state.json");

    public static void Write(Snapshot snap)
    {
        try
        {
            var dir = Path.GetDirectoryName(StatePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            lock (Gate) File.WriteAllText(StatePath, JsonSerializer.Serialize(snap, Json));
        }
        catch { } // état cosmétique — ne bloque jamais
    }

    public static Snapshot? TryRead()
    {
        try
        {
            // Both a missing file and unreadable JSON give null, so callers must treat null as
            // "never checked".
            if (!File.Exists(StatePath)) return null;
            lock (Gate) return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(StatePath), Json);
        }
        catch { return null; }
    }

    /// <summary>-1 / 0 / 1 comme Comparer — comparaison numérique composante
    /// par composante ("1.2.10" &gt; "1.2.9"), les composantes absentes comptent
    /// 0. Toléré : "v" préfixe et suffixe "-alpha" (ignoré).</summary>
    public static int CompareVersions(string? a, string? b)
    {
        int[] pa = Parse(a), pb = Parse(b);
        // Missing components count as 0, so "1.2" equals "1.2.0", and null equals null.
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int va = i < pa.Length ? pa[i] : 0;
            int vb = i < pb.Length ? pb[i] : 0;
            if (va != vb) return va.CompareTo(vb);
        }
        return 0;
    }

    private static int[] Parse(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return Array.Empty<int>();
        // TrimStart removes every leading v or V. Example: "v1.2.10-beta" splits into "1", "2" and
        // "10-beta", giving [1, 2, 10].
        var segs = v.Trim().TrimStart('v', 'V').Split('.', StringSplitOptions.RemoveEmptyEntries);
        var arr = new int[segs.Length];
        for (int i = 0; i < segs.Length; i++)
        {
            var s = segs[i];
            int end = 0;
            while (end < s.Length && char.IsDigit(s[end])) end++;
            // Only the leading digits count. "10-beta" gives 10, while "beta" or a value too large
            // for int gives 0.
            arr[i] = end > 0 && int.TryParse(s.AsSpan(0, end), out var n) ? n : 0;
        }
        return arr;
    }
}
