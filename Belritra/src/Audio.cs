using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Belritra;

/// <summary>A microphone as the Settings list shows it.</summary>
sealed record AudioDevice(string Id, string Name);

/// <summary>An app with sound on the output: its process file name, what it is called, and
/// whether it is playing right now.</summary>
sealed record AudioApp(string Exe, string Name, bool Playing);

/// <summary>The machine's sound devices and the apps that play through them, read from Windows'
/// audio endpoints each time they are asked for.</summary>
static class AudioDevices
{
    /// <summary>Active microphones.</summary>
    public static List<AudioDevice> Inputs()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioDevice(d.ID, d.FriendlyName)).ToList();
    }

    /// <summary>The microphone Windows uses by default; null when there is none.</summary>
    public static MMDevice? DefaultInput()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console) : null;
    }

    public static string DefaultInputName() => DefaultInput()?.FriendlyName ?? "no microphone";

    /// <summary>The output Windows plays through by default, with its kind in a word.</summary>
    public static (string? Id, string Name, string Kind) CurrentOutput()
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console)) return (null, "no output", "none");
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        return (device.ID, device.FriendlyName, Kind(device));
    }

    /// <summary>The endpoint's form factor in a word, for the log and for telling speakers apart.</summary>
    public static string Kind(MMDevice device)
    {
        try
        {
            return device.Properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value is uint factor ? factor switch
            {
                0 => "network",
                1 => "speakers",
                2 => "line-out",
                3 => "headphones",
                4 => "microphone",
                5 => "headset",
                6 => "handset",
                8 => "S/PDIF",
                9 => "HDMI",
                _ => "unknown",
            } : "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>The apps with an audio session on the default output, one entry per program;
    /// this program itself and the system sounds are left out.</summary>
    public static List<AudioApp> Apps()
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console)) return [];
        var sessions = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console).AudioSessionManager;
        sessions.RefreshSessions();
        var found = new List<(string Exe, bool Playing)>();
        for (var i = 0; i < sessions.Sessions.Count; i++)
        {
            var session = sessions.Sessions[i];
            var pid = (int)session.GetProcessID;
            if (pid == 0 || pid == Environment.ProcessId || session.IsSystemSoundsSession) continue;
            try
            {
                using var process = Process.GetProcessById(pid);
                found.Add((process.ProcessName + ".exe", session.State == AudioSessionState.AudioSessionStateActive));
            }
            catch (ArgumentException) { }   // ended since the session list was read
        }
        return found.GroupBy(f => f.Exe, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AudioApp(g.Key, AppName(g.Key) ?? g.Key, g.Any(f => f.Playing)))
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>What a running program calls itself (its file description); null when it isn't
    /// running or doesn't say.</summary>
    public static string? AppName(string exe)
    {
        foreach (var process in Processes(exe))
        {
            using (process)
            {
                try
                {
                    if (process.MainModule?.FileVersionInfo.FileDescription is { Length: > 0 } name) return name.Trim();
                }
                catch { }   // another user's or an elevated process keeps its modules to itself
            }
        }
        return null;
    }

    /// <summary>The running processes of a program, by its file name.</summary>
    public static Process[] Processes(string exe) =>
        Process.GetProcessesByName(exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe);

    /// <summary>Capturing one process tree's sound (process loopback) came with Windows build
    /// 20348 (Windows 11 and Server 2022).</summary>
    public static bool ProcessLoopbackAvailable => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);

    /// <summary>A capture buffer as float samples, whatever the endpoint's sample format; the
    /// number of valid values goes back, the array is reused while it is large enough.</summary>
    public static int ToFloats(WaveFormat format, byte[] buffer, int bytes, ref float[] samples)
    {
        var bits = format.BitsPerSample;
        var count = bytes / (bits / 8);
        if (samples.Length < count) samples = new float[count];
        if (IsFloat(format)) Buffer.BlockCopy(buffer, 0, samples, 0, count * 4);
        else
            for (var i = 0; i < count; i++)
                samples[i] = bits switch
                {
                    16 => BitConverter.ToInt16(buffer, i * 2) / 32768f,
                    24 => (buffer[i * 3] << 8 | buffer[i * 3 + 1] << 16 | buffer[i * 3 + 2] << 24) / 2147483648f,
                    _ => BitConverter.ToInt32(buffer, i * 4) / 2147483648f,
                };
        return count;
    }

    /// <summary>32-bit float, plain or in the extensible header WASAPI usually gives.</summary>
    static bool IsFloat(WaveFormat format) => format.Encoding == WaveFormatEncoding.IeeeFloat
        || (format is WaveFormatExtensible x && x.SubFormat.ToByteArray()[0] == (byte)WaveFormatEncoding.IeeeFloat);

    /// <summary>"48 kHz · 2 ch · float" — for the status detail and the log.</summary>
    public static string Describe(WaveFormat format) =>
        $"{format.SampleRate / 1000.0:0.#} kHz · {format.Channels} ch · {(IsFloat(format) ? "float" : format.BitsPerSample + "-bit")}";
}

/// <summary>Tells the call when the sound devices change under it: a device plugged in or out,
/// another default, a new format — a burst of these becomes one OnChange a moment later, on the
/// UI thread — and when the machine wakes from sleep.</summary>
sealed class AudioRouteWatcher : IMMNotificationClient
{
    public Action? OnChange;
    public Action? OnWake;
    MMDeviceEnumerator? enumerator;
    readonly Timer timer;

    public AudioRouteWatcher()
    {
        timer = new Timer(_ => MainThread.Post(() => OnChange?.Invoke()));
    }

    public void Start()
    {
        if (enumerator != null) return;
        enumerator = new MMDeviceEnumerator();
        enumerator.RegisterEndpointNotificationCallback(this);
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerModeChanged;
    }

    public void Stop()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerModeChanged;
        timer.Change(Timeout.Infinite, Timeout.Infinite);
        if (enumerator == null) return;
        enumerator.UnregisterEndpointNotificationCallback(this);
        enumerator.Dispose();
        enumerator = null;
    }

    /// <summary>Every call within the next 700 ms pushes the one OnChange back.</summary>
    public void Schedule() => timer.Change(700, Timeout.Infinite);

    void PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume) OnWake?.Invoke();
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Schedule();
    public void OnDeviceAdded(string pwstrDeviceId) => Schedule();
    public void OnDeviceRemoved(string deviceId) => Schedule();
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => Schedule();

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        // Names and icons change too; only a new mix format matters to a running capture.
        if (key.formatId == PropertyKeys.PKEY_AudioEngine_DeviceFormat.formatId && key.propertyId == PropertyKeys.PKEY_AudioEngine_DeviceFormat.propertyId)
            Schedule();
    }
}
