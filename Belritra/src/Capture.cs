using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Belritra;

/// <summary>Your side of the call: the picked microphone, or the default one when the pick is
/// gone, fed to the speech channel as float samples with its level.</summary>
sealed class MicCapture
{
    public Action<float>? OnLevel;
    /// <summary>Raised when the device stops under the capture: unplugged, disabled, or its
    /// format changed.</summary>
    public Action? OnConfigurationChange;
    public bool UsedFallback { get; private set; }
    public string DeviceName { get; private set; } = "";
    public string DeviceKind { get; private set; } = "";
    public string FormatInfo { get; private set; } = "";
    public bool IsRunning => capture?.CaptureState is CaptureState.Starting or CaptureState.Capturing;

    WasapiCapture? capture;
    float[] samples = [];

    /// <summary>UnauthorizedAccessException when Windows keeps desktop apps off the microphone.</summary>
    public void Start(ISpeechChannel channel, string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice? device = null;
        if (deviceId != null)
        {
            try { device = enumerator.GetDevice(deviceId); } catch (COMException) { }
            if (device?.State != DeviceState.Active) device = null;
        }
        UsedFallback = deviceId != null && device == null;
        device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        var started = new WasapiCapture(device, true, 50);
        started.DataAvailable += (_, e) =>
        {
            var format = started.WaveFormat;
            var count = AudioDevices.ToFloats(format, e.Buffer, e.BytesRecorded, ref samples);
            channel.Feed(samples, count, format.Channels, format.SampleRate);
            OnLevel?.Invoke(LevelPeaks.Level(samples, count, format.Channels));
        };
        // A stop that Stop didn't ask for carries the device's error.
        started.RecordingStopped += (_, e) => { if (e.Exception != null) OnConfigurationChange?.Invoke(); };
        started.StartRecording();
        capture = started;
        DeviceName = device.FriendlyName;
        DeviceKind = AudioDevices.Kind(device);
        FormatInfo = AudioDevices.Describe(started.WaveFormat);
    }

    public void Stop()
    {
        var stopping = capture;
        capture = null;
        stopping?.Dispose();
    }
}

/// <summary>Their side of the call: what the computer plays. With no app picked, everything the
/// default output plays — where Windows can capture by process, everything but this program's own
/// sound; with an app picked, only that app's process tree.</summary>
sealed class SystemAudioCapture
{
    /// <summary>The picked app's process file name; null for all audio.</summary>
    public string? SourceApp;
    public Action<float>? OnLevel;
    public Action? OnFormatChange;
    public string FormatInfo { get; private set; } = "";
    /// <summary>Set once the capture has stopped under itself since Start: the output's device or
    /// format changed, which ends a stream that was opened for the old one.</summary>
    public bool FormatChanged { get; private set; }

    /// <summary>A capture that couldn't start, with the step that failed.</summary>
    public sealed class Failure(string step) : Exception(step)
    {
        public string Step { get; } = step;
    }

    WasapiLoopbackCapture? loopback;
    ProcessLoopback? process;
    float[] samples = [];

    public async Task Start(ISpeechChannel channel)
    {
        if (SourceApp is { } exe)
        {
            if (!AudioDevices.ProcessLoopbackAvailable) throw new Failure("Capturing one app needs Windows 11");
            var root = MainProcess(exe) ?? throw new Failure("Selected app isn't running");
            process = await ProcessLoopback.Start(root, include: true, (buffer, bytes, format) => Deliver(channel, format, buffer, bytes), StoppedUnderUs);
            FormatInfo = AudioDevices.Describe(process.Format);
        }
        else if (AudioDevices.ProcessLoopbackAvailable)
        {
            process = await ProcessLoopback.Start(Environment.ProcessId, include: false, (buffer, bytes, format) => Deliver(channel, format, buffer, bytes), StoppedUnderUs);
            FormatInfo = AudioDevices.Describe(process.Format);
        }
        else
        {
            var started = new WasapiLoopbackCapture();
            started.DataAvailable += (_, e) => Deliver(channel, started.WaveFormat, e.Buffer, e.BytesRecorded);
            started.RecordingStopped += (_, e) => { if (e.Exception != null) StoppedUnderUs(); };
            started.StartRecording();
            loopback = started;
            FormatInfo = AudioDevices.Describe(started.WaveFormat);
        }
    }

    /// <summary>Waits for the capture thread off the caller's thread.</summary>
    public Task Stop() => Task.Run(() =>
    {
        loopback?.Dispose();
        process?.Stop();
        loopback = null;
        process = null;
    });

    void Deliver(ISpeechChannel channel, WaveFormat format, byte[] buffer, int bytes)
    {
        var count = AudioDevices.ToFloats(format, buffer, bytes, ref samples);
        channel.Feed(samples, count, format.Channels, format.SampleRate);
        OnLevel?.Invoke(LevelPeaks.Level(samples, count, format.Channels));
    }

    void StoppedUnderUs()
    {
        FormatChanged = true;
        OnFormatChange?.Invoke();
    }

    /// <summary>The app's first-started process: the others (a browser's tabs, a meeting app's
    /// helpers) are its children, so its tree holds them all.</summary>
    static int? MainProcess(string exe)
    {
        var running = AudioDevices.Processes(exe);
        try
        {
            return running.Select(p =>
            {
                try { return (Id: p.Id, Started: p.StartTime); }
                catch { return (Id: p.Id, Started: DateTime.MaxValue); }   // an elevated process hides its start
            }).OrderBy(p => p.Started).Select(p => (int?)p.Id).FirstOrDefault();
        }
        finally { foreach (var p in running) p.Dispose(); }
    }

    /// <summary>Process loopback: one process tree's sound, or everything but one tree, through
    /// ActivateAudioInterfaceAsync on the virtual loopback device (NAudio has no wrapper for its
    /// activation parameters), read on a thread of its own as the audio engine signals packets.</summary>
    sealed class ProcessLoopback
    {
        // audioclientactivationparams.h
        const string VirtualDevice = "VAD\\Process_Loopback";
        const int ActivationTypeProcessLoopback = 1;
        const int IncludeTargetProcessTree = 0, ExcludeTargetProcessTree = 1;
        const ushort VT_BLOB = 65;

        [StructLayout(LayoutKind.Sequential)]
        struct ActivationParams
        {
            public int ActivationType;
            public int TargetProcessId;
            public int ProcessLoopbackMode;
        }

        /// <summary>A PROPVARIANT holding a BLOB.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BlobVariant
        {
            public ushort Type;
            ushort reserved1, reserved2, reserved3;
            public int Size;
            public IntPtr Data;
        }

        [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
        static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation activationOperation);

        /// <summary>The completion may come on any thread, so the handler says it is agile.</summary>
        [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IAgileObject { }

        sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
        {
            public readonly TaskCompletionSource<IAudioClient> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
            {
                activateOperation.GetActivateResult(out var result, out var activated);
                if (result < 0) Done.SetException(Marshal.GetExceptionForHR(result)!);
                else Done.SetResult((IAudioClient)activated);
            }
        }

        /// <summary>The virtual device has no mix format of its own: the engine converts to the
        /// one asked for.</summary>
        public readonly WaveFormat Format = new(48000, 16, 2);
        readonly AudioClient client;
        readonly AutoResetEvent ready = new(false);
        readonly Thread thread;
        volatile bool stopping;

        ProcessLoopback(AudioClient client, Action<byte[], int, WaveFormat> data, Action failed)
        {
            this.client = client;
            client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm,
                1_000_000, 0, Format, Guid.Empty);
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            thread = new Thread(() => Read(data, failed)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "process loopback" };
            client.Start();
            thread.Start();
        }

        public static async Task<ProcessLoopback> Start(int processId, bool include, Action<byte[], int, WaveFormat> data, Action failed)
        {
            var parameters = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
            var variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
            try
            {
                Marshal.StructureToPtr(new ActivationParams
                {
                    ActivationType = ActivationTypeProcessLoopback,
                    TargetProcessId = processId,
                    ProcessLoopbackMode = include ? IncludeTargetProcessTree : ExcludeTargetProcessTree,
                }, parameters, false);
                Marshal.StructureToPtr(new BlobVariant { Type = VT_BLOB, Size = Marshal.SizeOf<ActivationParams>(), Data = parameters }, variant, false);
                var completion = new Completion();
                ActivateAudioInterfaceAsync(VirtualDevice, typeof(IAudioClient).GUID, variant, completion, out _);
                return new ProcessLoopback(new AudioClient(await completion.Done.Task), data, failed);
            }
            finally
            {
                Marshal.FreeHGlobal(variant);
                Marshal.FreeHGlobal(parameters);
            }
        }

        void Read(Action<byte[], int, WaveFormat> data, Action failed)
        {
            var capture = client.AudioCaptureClient;
            var buffer = new byte[Format.AverageBytesPerSecond];
            try
            {
                while (!stopping)
                {
                    if (!ready.WaitOne(200)) continue;
                    while (!stopping && capture.GetNextPacketSize() > 0)
                    {
                        var packet = capture.GetBuffer(out var frames, out var flags);
                        var bytes = frames * Format.BlockAlign;
                        if (buffer.Length < bytes) buffer = new byte[bytes];
                        if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                        else Marshal.Copy(packet, buffer, 0, bytes);
                        capture.ReleaseBuffer(frames);
                        data(buffer, bytes, Format);
                    }
                }
            }
            catch (COMException) when (!stopping) { failed(); }   // the stream was invalidated under us
        }

        public void Stop()
        {
            stopping = true;
            ready.Set();
            thread.Join();
            try { client.Stop(); } catch (COMException) { }
            client.Dispose();
            ready.Dispose();
        }
    }
}
