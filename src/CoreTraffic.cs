/*
 * Counts messages and payload bytes per channel name in two parallel dictionaries, so local
 * traffic can be shown as one text line. Record updates both dictionaries for the channel at once,
 * and Summary reads both back.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welvavia.REPO.Core;

/// <summary>Local message diagnostics per channel.</summary>
public static class CoreTraffic
{
    private static readonly Dictionary<string, long> counts = new Dictionary<string, long>();
    private static readonly Dictionary<string, long> bytes = new Dictionary<string, long>();

    /// <summary>
    /// A missing channel starts at zero through TryGetValue. Payload bytes default to 0 when not
    /// supplied, so the message count still rises while the byte total stays unchanged.
    /// </summary>
    public static void Record(string channel, int encodedPayloadBytes = 0)
    {
        counts.TryGetValue(channel, out long amount);
        counts[channel] = amount + 1;
        bytes.TryGetValue(channel, out long payload);
        bytes[channel] = payload + encodedPayloadBytes;
    }

    public static string Summary()
    {
        // Channels are sorted by name and joined with "; ". Looking up bytes[p.Key] cannot miss,
        // because Record always writes both dictionaries for the same channel. With nothing
        // recorded, the result is an empty string.
        return string.Join("; ", counts.OrderBy(p => p.Key).Select(p => CoreText.Format("traffic.summary", p.Key, p.Value, bytes[p.Key])).ToArray());
    }
}
