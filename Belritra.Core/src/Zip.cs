using System.IO.Compression;

namespace Belritra;

// Entry names without the UTF-8 flag are read as cp866; the code pages provider is
// registered in the static constructor.
public sealed class Zip
{
    private readonly byte[] bytes;
    private readonly ZipArchive archive;

    // A part larger than this is never buffered.
    public const int MaxPartBytes = 200_000_000;

    /// <summary>
    /// Registered here too so Open can get cp866 even when Tables has not been loaded.
    /// </summary>
    static Zip()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    private readonly Dictionary<string, ZipArchiveEntry> entries = new();

    private Zip(byte[] bytes, ZipArchive archive)
    {
        this.bytes = bytes;
        this.archive = archive;
        // A repeated entry name keeps the last entry.
        foreach (var entry in archive.Entries)
            entries[entry.FullName] = entry;
    }

    /// <returns>The archive, or null when the data is not a readable zip.</returns>
    public static Zip? Open(byte[] data)
    {
        try
        {
            var archive = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read,
                leaveOpen: false, System.Text.Encoding.GetEncoding(866));
            return new Zip(data, archive);
        }
        catch
        {
            return null;
        }
    }

    public IReadOnlyCollection<string> Names => entries.Keys;

    /// <returns>The uncompressed size of a part, or null if absent — never loads the body.</returns>
    public int? Size(string name)
    {
        if (!entries.TryGetValue(name, out var entry))
            return null;
        // Length is the size the archive declares, clamped to int.MaxValue. Only exact names are
        // found here.
        return (int)Math.Min(entry.Length, int.MaxValue);
    }

    /// <returns>The part's bytes, or null when it is absent, encrypted, over the size cap,
    /// or fails to extract in full.</returns>
    public byte[]? Data(string name)
    {
        // Exact name first, then the first case-insensitive match.
        if (!entries.TryGetValue(name, out var entry))
            entry = entries
                .FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        if (entry == null || entry.IsEncrypted || entry.Length > MaxPartBytes)
            return null;
        try
        {
            // Entries share the archive's one stream, so extractions are serialized on it.
            lock (archive)
            using (var stream = entry.Open())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.Length == entry.Length ? ms.ToArray() : null;
            }
        }
        catch
        {
            return null;
        }
    }

    public Xml.Node? Xml(string name)
    {
        var data = Data(name);
        // Fully qualified because this method's name hides the Xml class.
        return data == null ? null : Belritra.Xml.Parse(data);
    }
}
