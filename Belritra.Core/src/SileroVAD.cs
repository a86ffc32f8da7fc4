using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Belritra;

/// <summary>
/// The Silero VAD model for 16 kHz audio, running on its weights in
/// silero_vad.bin.
/// </summary>
public sealed class SileroVAD {
    /// <summary>
    /// Frames are exactly 512 samples. Each instance carries h, c and the 64-sample context from
    /// call to call, so one instance serves one stream, fed in order.
    /// </summary>
    public const int Frame = 512;
    const int ContextSize = 64;

    readonly Weights weights;
    float[] h = new float[128];
    float[] c = new float[128];
    float[] context = new float[ContextSize];

    SileroVAD(Weights weights) {
        this.weights = weights;
    }

    /// <summary>The bundled VAD, or null if the weights aren’t in the app folder.</summary>
    public static SileroVAD? Create(Weights? weights = null) {
        var w = weights ?? Weights.Bundled;
        // This is null only when no weights were passed and the bundled file didn't load.
        return w is null ? null : new SileroVAD(w);
    }

    /// <summary>Fresh LSTM state, e.g. at the start of a session.</summary>
    public void Reset() {
        // This also clears the carried context, so the next frame starts with zeros in front, as
        // on the first call.
        h = new float[128];
        c = new float[128];
        context = new float[ContextSize];
    }

    /// <summary>Speech probability of one 512-sample frame (32 ms at 16 kHz).</summary>
    public float Probability(ReadOnlySpan<float> samples) {
        if (samples.Length != Frame)
            throw new ArgumentException("512 samples");

        // 640 = 64 of context + 512 of audio + 64 of padding: Silero predicts
        // each frame together with the last 64 samples of the previous one
        var input = new float[ContextSize + Frame + ContextSize];
        context.CopyTo(input, 0);
        samples.CopyTo(input.AsSpan(ContextSize));

        // Reflection padding at the end, mirrored around the last sample
        int length = ContextSize + Frame;
        // This fills indices 576..639 from 574 down to 511, so input[576 + i] = input[574 - i].
        // Sample 575 is the mirror point and isn't repeated.
        for (int i = 0; i < ContextSize; i++) {
            input[length] = input[length - 2 - 2 * i];
            length++;
        }

        // This is taken after input is built, because input needs the previous frame's tail.
        // ToArray copies it, so the caller's buffer isn't kept.
        context = samples[^ContextSize..].ToArray();

        // Four 256-sample frames at hop 128 through the 258 × 256 DFT basis:
        // rows 0-128 are the real parts, rows 129-257 the imaginary ones,
        // giving magnitudes as 129 channels × 4 steps
        var frames = new float[256 * 4];
        // Column k of this 256 × 4 matrix is input[128k .. 128k + 255]. For k = 3 it ends at 639,
        // the last padded sample.
        for (int n = 0; n < 256; n++)
            for (int k = 0; k < 4; k++)
                frames[n * 4 + k] = input[k * 128 + n];
        var basis = MatMul(weights.Basis, frames, 258, 4, 256);

        // basis is 258 × 4 row-major, so i + 516 is the imaginary row 129 + i / 4 at the same
        // step. data stays channel-major (129 × 4), as Apply expects.
        var data = new float[516];
        for (int i = 0; i < 516; i++) {
            float re = basis[i], im = basis[i + 516];
            data[i] = MathF.Sqrt(re * re + im * im);
        }

        // Four Conv1d + ReLU blocks, stride 1 then 2, 2, 1
        int steps = 4;
        foreach (var conv in weights.Encoder)
            (data, steps) = Apply(conv, data, steps);

        // One LSTM step: gates ordered input, forget, cell, output
        var ih = MatMul(weights.Wih, data, 512, 1, 128);
        // This needs h from the previous frame, so it must run before the loop below overwrites h.
        var hh = MatMul(weights.Whh, h, 512, 1, 128);
        for (int i = 0; i < 512; i++)
            ih[i] += hh[i] + weights.Bias[i];

        var logit = weights.DecoderBias;
        for (int i = 0; i < 128; i++) {
            // c is updated first, because h uses the new cell value.
            c[i] = Sigmoid(ih[128 + i]) * c[i] + Sigmoid(ih[i]) * MathF.Tanh(ih[256 + i]);
            h[i] = Sigmoid(ih[384 + i]) * MathF.Tanh(c[i]);
            logit += weights.Decoder[i] * MathF.Max(h[i], 0); // ReLU, then the 128→1 Conv1d
        }
        return Sigmoid(logit);
    }

    /// <summary>a is m×p, b is p×n, both row-major.</summary>
    static float[] MatMul(float[] a, float[] b, int m, int n, int p) {
        var o = new float[m * n];
        for (int i = 0; i < m; i++) {
            var row = a.AsSpan(i * p, p);
            for (int j = 0; j < n; j++) {
                float sum = 0;
                // C# evaluates row[k] before k++ runs, so both factors use the same k.
                for (int k = 0; k < p;)
                    sum += row[k] * b[k++ * n + j];
                o[i * n + j] = sum;
            }
        }
        return o;
    }

    /// <summary>Conv1d(k=3, pad=1) + ReLU, via an im2col buffer for MatMul.</summary>
    static (float[] data, int length) Apply(Weights.Conv conv, float[] x, int length) {
        // With kernel 3 and padding 1, length 4 gives 4 at stride 1 and 2 at stride 2.
        int l2 = (length - 1) / conv.Stride + 1;
        var col = new float[conv.Cin * 3 * l2];
        for (int ic = 0; ic < conv.Cin; ic++)
            for (int k = 0; k < 3; k++)
                for (int t = 0; t < l2; t++) {
                    // Positions outside 0..length-1 stay zero, and that zero is the padding.
                    int src = t * conv.Stride + k - 1;
                    if (src >= 0 && src < length)
                        col[(ic * 3 + k) * l2 + t] = x[ic * length + src];
                }

        var o = MatMul(conv.W, col, conv.Cout, l2, conv.Cin * 3);
        for (int oc = 0; oc < conv.Cout; oc++)
            for (int t = 0; t < l2; t++)
                o[oc * l2 + t] = MathF.Max(o[oc * l2 + t] + conv.B[oc], 0);
        return (o, l2);
    }

    static float Sigmoid(float v) => 1 / (1 + MathF.Exp(-v));

    // Every tensor of the model, loaded once and shared between instances
    public sealed class Weights {
        /// <summary>
        /// The file holds 309,633 float32 values × 4 bytes, which must equal the total of every
        /// Next call below.
        /// </summary>
        const int ModelSize = 1_238_532;

        public readonly float[] Basis;
        public readonly Conv[] Encoder;
        public readonly float[] Wih;
        public readonly float[] Whh;
        public readonly float[] Bias;
        public readonly float[] Decoder;
        public readonly float DecoderBias;

        Weights(float[] all) {
            // Next slices the flat array in storage order, so the call order below is the file
            // layout.
            int at = 0;
            float[] Next(int n) {
                var slice = all.AsSpan(at, n).ToArray();
                at += n;
                return slice;
            }

            Basis = Next(258 * 256);
            // ToArray runs the Select at once: each conv takes its weights and then its bias, all
            // before Wih is read.
            Encoder = new (int cin, int cout, int stride)[] {
                    (129, 128, 1), (128, 64, 2), (64, 64, 2), (64, 128, 1)
                }
                .Select(s => new Conv(Next(s.cout * s.cin * 3), Next(s.cout), s.cin, s.cout, s.stride))
                .ToArray();
            Wih = Next(512 * 128);
            Whh = Next(512 * 128);
            var biasIh = Next(512);
            var biasHh = Next(512);
            // The two LSTM biases are only ever used as a sum, so they are added once here.
            Bias = biasIh.Zip(biasHh, (a, b) => a + b).ToArray();
            Decoder = Next(128);
            DecoderBias = Next(1)[0];
        }

        /// <summary>null if silero_vad.bin is missing or malformed.</summary>
        public static Weights? Load(string path) {
            try {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length != ModelSize) return null;
                // Floats are read in the machine's byte order.
                return new Weights(MemoryMarshal.Cast<byte, float>(bytes).ToArray());
            } catch {
                return null;
            }
        }

        public sealed record Conv(float[] W, float[] B, int Cin, int Cout, int Stride);

        public static Weights? Bundled => bundled.Value;
        /// <summary>
        /// Lazy caches the result, including null, so a missing file is looked for only once.
        /// </summary>
        static readonly Lazy<Weights?> bundled = new(() =>
            Load(Path.Combine(Paths.AppDirectory, "silero_vad.bin")));
    }
}
