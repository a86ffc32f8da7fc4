using NAudio.Dsp;

namespace Belritra;

/// <summary>Level meter fed by the capture threads, read a few times a second by
/// the UI. Lock-held because capture and UI run on different threads.</summary>
public sealed class LevelPeaks
{
    private readonly object gate = new();
    private float you, them;

    /// <summary>
    /// Keeps the loudest value since the last Take.
    /// </summary>
    public void AddYou(float v) { lock (gate) you = Math.Max(you, v); }
    public void AddThem(float v) { lock (gate) them = Math.Max(them, v); }

    public (float You, float Them) Take()
    {
        // Reading resets both to 0, so each Take reports the peak since the previous one.
        lock (gate) { var t = (you, them); you = them = 0; return t; }
    }

    /// <summary>Calibrated so ordinary speech sits around 50%.</summary>
    public static float Level(float[] samples, int count, int channels)
    {
        if (count <= 0 || channels <= 0) return 0;
        // A trailing partial frame is ignored.
        var frames = count / channels;
        if (frames == 0) return 0;
        var peak = 0f;
        for (var ch = 0; ch < channels; ch++)
        {
            var sum = 0f;
            for (var i = 0; i < frames; i++)
            {
                var s = samples[i * channels + ch];
                sum += s * s;
            }
            peak = Math.Max(peak, sum);
        }
        return Math.Min(1f, (float)Math.Sqrt(peak / frames) * 6f);
    }
}

/// <summary>
/// Converts captured float audio to the 16 kHz mono int16 PCM the ASR backend wants,
/// with linear interpolation rather than a windowed sinc.
/// </summary>
public sealed class PcmConverter
{
    public const int TargetRate = 16000;

    private readonly int sourceRate;
    private readonly int channels;
    private readonly WdlResampler? resampler;

    public PcmConverter(int sourceRate, int channels)
    {
        this.sourceRate = sourceRate;
        // At least one channel, so the division per frame never divides by zero.
        this.channels = Math.Max(channels, 1);
        // At 16 kHz there is no resampler, and the downmixed samples pass straight through.
        if (sourceRate != TargetRate)
        {
            resampler = new WdlResampler();
            resampler.SetMode(true, 2, false, 64, 32);
            resampler.SetFilterParms(0.693f, 0.707f);
            resampler.SetFeedMode(true); // input-driven
            resampler.SetRates(sourceRate, TargetRate);
        }
    }

    /// <summary>Whether a callback's format is the one the resampler was configured for.</summary>
    public bool Matches(int rate, int ch) => rate == sourceRate && Math.Max(ch, 1) == channels;

    /// <summary>Converts one interleaved float block to mono int16 at 16 kHz.</summary>
    public short[] Convert(float[] samples, int count)
    {
        // Samples past the last whole frame are dropped.
        var frames = count / channels;
        if (frames <= 0) return Array.Empty<short>();

        var mono = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0f;
            for (var ch = 0; ch < channels; ch++) sum += samples[i * channels + ch];
            // The downmix averages the channels, keeping the level of a mono source.
            mono[i] = sum / channels;
        }

        float[] resampled;
        int n;
        if (resampler == null)
        {
            resampled = mono;
            n = frames;
        }
        else
        {
            var ns = resampler.ResamplePrepare(frames, 1, out var infc, out var intp);
            // Copies no more than the resampler asked for and no more than is available. The
            // single resampler instance keeps its state across blocks.
            Array.Copy(mono, 0, infc, intp, Math.Min(ns, frames));
            // +64 headroom: ResamplePrepare may promise one or two extra output frames.
            resampled = new float[frames * TargetRate / sourceRate + 64];
            // n is the count actually written: about 160 for 480 frames at 48 kHz, within the 224
            // allocated.
            n = resampler.ResampleOut(resampled, 0, Math.Min(ns, frames), resampled.Length, 1);
        }

        var pcm = new short[n];
        for (var i = 0; i < n; i++)
        {
            var scaled = resampled[i] * 32767f;
            // Clamping makes samples beyond ±1.0 saturate instead of wrapping around.
            pcm[i] = (short)Math.Clamp(MathF.Round(scaled), short.MinValue, short.MaxValue);
        }
        return pcm;
    }
}
