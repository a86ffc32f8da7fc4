/*
 * Samples the current process's processor time and private memory and writes them through
 * ErrorLog. Begin resets the peak and stores the first sample. Each Record logs whole minutes
 * since Begin, the memory change since Begin and the CPU share since the previous sample. End logs
 * the session-wide average and clears the state, so Record and End before Begin, or after End,
 * write nothing.
 */
using System.Diagnostics;
using System.Globalization;

namespace Belritra;

/// <summary>Resource counters (memory, CPU, threads) written to the same log file as the other entries, in the same format.</summary>
public sealed class ProcessStats
{
    /// <summary>
    /// Cpu is cumulative processor seconds and Memory is private bytes converted to MiB.
    /// </summary>
    private sealed record Sample(DateTime Time, double Cpu, double Memory);

    private static Sample Take()
    {
        using var p = Process.GetCurrentProcess();
        return new Sample(DateTime.UtcNow, p.TotalProcessorTime.TotalSeconds, p.PrivateMemorySize64 / 1048576.0);
    }

    private static int Threads()
    {
        using var p = Process.GetCurrentProcess();
        return p.Threads.Count;
    }

    private static string Format(double mb) => mb.ToString("F0", CultureInfo.InvariantCulture) + " MB";

    private static string CpuPercent(Sample a, Sample b)
    {
        var secs = (b.Time - a.Time).TotalSeconds;
        // The share is processor seconds used divided by wall seconds: 3 s of CPU over 60 s gives
        // "5.0%". Zero elapsed time gives "-".
        return secs > 0 ? ((b.Cpu - a.Cpu) / secs * 100).ToString("F1", CultureInfo.InvariantCulture) + "%" : "-";
    }

    private Sample? first, last;
    private double peakMemory;

    private Sample Next()
    {
        var s = Take();
        // The peak covers every sample, including the start and stop samples.
        peakMemory = Math.Max(peakMemory, s.Memory);
        return s;
    }

    public void Begin()
    {
        peakMemory = 0;
        first = Next();
        last = first;
        ErrorLog.Record($"resources · start · mem {Format(first.Memory)} · threads {Threads()}");
    }

    public void Record(int lines)
    {
        if (first is null || last is null) return;
        var s = Next();
        var previous = last;
        last = s;
        var minutes = (int)(s.Time - first.Time).TotalMinutes;
        // The format "+0;-0;+0" always shows a sign, and zero shows as "+0". For example, 512 MB
        // at start and 530 MB now logs "(+18)".
        ErrorLog.Record($"resources · {minutes} min · mem {Format(s.Memory)} ({(s.Memory - first.Memory).ToString("+0;-0;+0", CultureInfo.InvariantCulture)})" +
            $" · cpu {CpuPercent(previous, s)} · threads {Threads()} · {lines} lines");
    }

    public void End(int lines)
    {
        if (first is null) return;
        var s = Next();
        // The average CPU here spans the whole session, from the Begin sample to now.
        ErrorLog.Record($"resources · stop · {(int)(s.Time - first.Time).TotalMinutes} min · mem {Format(first.Memory)} → peak {Format(peakMemory)} → {Format(s.Memory)} · cpu avg {CpuPercent(first, s)} · threads {Threads()} · {lines} lines");
        (first, last) = (null, null);
    }
}
