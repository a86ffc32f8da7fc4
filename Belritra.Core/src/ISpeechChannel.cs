/*
 * Per-speaker sink that receives raw audio buffers and stops asynchronously.
 */
namespace Belritra;

public interface ISpeechChannel
{
    string Speaker { get; }
    void Feed(float[] samples, int count, int channels, int sampleRate);
    Task Stop();
}
