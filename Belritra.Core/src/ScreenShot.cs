namespace Belritra;

public static class ScreenShot
{
    /// <summary>Newest two shots only, and only if not older than a minute.</summary>
    public static List<(DateTime At, byte[] Jpeg)> Set(List<(DateTime At, byte[] Jpeg)> earlier, byte[] jpeg, DateTime? at = null)
    {
        var now = at ?? DateTime.UtcNow;
        // Shots 60 seconds or older, measured from the new shot's time, are dropped. The new shot
        // itself is always kept.
        var all = earlier.Append((At: now, Jpeg: jpeg)).Where(s => (now - s.At).TotalSeconds < 60).ToList();
        return all.Skip(Math.Max(0, all.Count - 2)).ToList();
    }

    /// <summary>Longest side ≤2560 px, never larger than shot, preserving aspect ratio. Zero when the size is not positive.</summary>
    public static (int Width, int Height) PixelSize(double width, double height, double scale)
    {
        var logical = Math.Max(width, height);
        if (logical <= 0) return (0, 0);
        // For a 1440×900 shot at scale 2, the cap is min(2880, 1600) = 1600. The factor is 1.111,
        // giving 1600×1000.
        var factor = Math.Min(logical * scale, Math.Min(2560, Math.Max(1600, logical))) / logical;
        return ((int)Math.Round(width * factor, MidpointRounding.AwayFromZero), (int)Math.Round(height * factor, MidpointRounding.AwayFromZero));
    }
}
