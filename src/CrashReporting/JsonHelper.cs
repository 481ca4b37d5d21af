using System.Collections.Generic;
using System.Text.Json;

namespace CrashReporting;

/// <summary>
/// Utility per costruire messaggi canale in JSON via <c>System.Text.Json</c>.
/// </summary>
internal static class JsonHelper
{
    /// <summary>Raccoglie le coppie chiave/valore in una mappa.</summary>
    internal static Dictionary<string, object?> ToDictionary(params (string K, object? V)[] campi)
    {
        // Capacity is preset to the pair count; with duplicate keys the last value wins, and an
        // empty call yields an empty map serialized as {}.
        var d = new Dictionary<string, object?>(campi.Length);
        foreach (var (k, v) in campi) d[k] = v;
        return d;
    }

    /// <summary>
    /// Costruisce un messaggio canale come <c>{"k1":v1,"k2":v2,...}</c>.
    /// </summary>
    internal static string ToJson(params (string K, object? V)[] campi) =>
        JsonSerializer.Serialize(JsonHelper.ToDictionary(campi));
}
