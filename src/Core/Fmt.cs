/*
 * Turns raw byte counts, bit rates, frame rates, seconds, counts, dates and size changes into
 * short display strings, all formatted with the invariant culture so decimal points never change
 * with the system locale. Each method stands alone, with no shared state; several return an empty
 * string for values they cannot show.
 */
using System.Globalization;

namespace Squeeze.Core;

/// <summary>Human-readable sizes, rates and times, formatted the same way wherever a person sees them.</summary>
public static class Fmt
{
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, then shows fewer decimals as
    /// the value grows: 1536 gives 1.5 after one step, which is under 10, so the result is "1.50
    /// KB"; plain bytes never get decimals.
    /// </summary>
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes) || bytes < 0) return "";
        string[] u = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00", CultureInfo.InvariantCulture) + " " + u[i];
    }

    /// <summary>Decimal megabytes, which is what a phone and a team chat both use.</summary>
    public static string Mb(double bytes) => (bytes / 1_000_000).ToString(bytes < 10_000_000 ? "0.00" : bytes < 100_000_000 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Zero or negative gives "". Otherwise 2,500,000 gives "2.5 Mbps", 25,000,000 gives "25 Mbps"
    /// and 64,000 gives "64 kbps".
    /// </summary>
    public static string Rate(double bitsPerSecond)
        => bitsPerSecond <= 0 ? "" : bitsPerSecond >= 1_000_000 ? (bitsPerSecond / 1_000_000).ToString(bitsPerSecond >= 10_000_000 ? "0" : "0.0", CultureInfo.InvariantCulture) + " Mbps"
                                                               : (bitsPerSecond / 1000).ToString("0", CultureInfo.InvariantCulture) + " kbps";

    /// <summary>
    /// A rate within 0.005 of a whole number shows as whole, so 30.001 gives "30 fps", while 29.97
    /// keeps its decimals.
    /// </summary>
    public static string Fps(double fps) => fps <= 0 ? "" : (Math.Abs(fps - Math.Round(fps)) < 0.005 ? fps.ToString("0", CultureInfo.InvariantCulture) : fps.ToString("0.##", CultureInfo.InvariantCulture)) + " fps";

    /// <summary>
    /// Rounds before splitting into parts, so 75.26 with tenths becomes 75.3 and gives "1:15.3";
    /// hours appear only from one hour up, as in "1:02:05".
    /// </summary>
    public static string Clock(double seconds, bool tenths = false)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(tenths ? Math.Round(seconds, 1) : Math.Round(seconds));
        var s = t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        return tenths ? s + "." + (t.Milliseconds / 100) : s;
    }

    /// <summary>
    /// Exactly one uses the singular; every other count, including zero, uses the plural with
    /// thousands separators.
    /// </summary>
    public static string Count(long n, string one, string many) => n == 1 ? "1 " + one : $"{n:N0} {many}";

    /// <summary>
    /// The default DateTime counts as no date and gives "".
    /// </summary>
    public static string Date(DateTime t) => t == default ? "" : t.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);

    /// <summary>"−12.4%" for an output that came out smaller, "+8.0%" for one that got bigger.</summary>
    public static string Change(long before, long after)
    {
        // Without a positive starting size there is no percentage to show.
        if (before <= 0) return "";
        // Example: 1000 before and 876 after gives -12.4, shown as "−12.4%".
        var p = (after - before) * 100.0 / before;
        return (p > 0 ? "+" : "−") + Math.Abs(p).ToString(Math.Abs(p) < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Under a minute shows seconds, with a decimal below 10; 75 seconds gives "1 min 15 s" and
    /// 3700 seconds gives "1 h 1 min".
    /// </summary>
    public static string Duration(TimeSpan t)
        => t.TotalSeconds < 60 ? t.TotalSeconds.ToString(t.TotalSeconds < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " s"
           : t.TotalMinutes < 60 ? $"{(int)t.TotalMinutes} min {t.Seconds} s"
           : $"{(int)t.TotalHours} h {t.Minutes} min";

    /// <summary>
    /// Unix seconds are taken as UTC and turned into the machine's local time.
    /// </summary>
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
