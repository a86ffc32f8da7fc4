/*
 * Unpacks a ZIP archive after checking the archive size and the summed entry sizes against caps,
 * then writes each usable entry into its own numbered subfolder of a new GUID folder under a
 * shared temp root. Entries are sorted ordinally and filtered through FileName and Skipped. Nested
 * archives, oversized entries and unreadable entries become messages instead of files. The result
 * comes back as an Unpacked object, and CleanUp removes the whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belritra;

/// <summary>
/// ZIP archives: unpacked into a temporary folder so that their files
/// can be added one by one.
/// </summary>
public static class Archive {
    public const int MaxArchiveBytes = 10_000_000;
    public const int MaxUnpackedBytes = 25_000_000;

    public static bool IsArchive(string path) => Documents.Ext(path) == "zip";

    public sealed class Unpacked {
        public List<string> Files = [];
        public List<string> TooLarge = [];
        public List<string> Problems = [];
        /// <summary>
        /// When set, the method returned before writing anything, so the three lists stay empty.
        /// </summary>
        public string? OverLimit;
    }

    public static string Root => Path.Combine(Paths.Temp, "Belritra-zip");

    public static Unpacked Unpack(string path) {
        var unpacked = new Unpacked();
        var name = Path.GetFileName(path);
        long size;
        // An unreadable length counts as 0, so the failure is reported by the read below instead.
        try { size = new FileInfo(path).Length; } catch { size = 0; }
        if (size > MaxArchiveBytes) {
            unpacked.OverLimit = Converter.MB(size) + " — archives up to " + Converter.MB(MaxArchiveBytes);
            return unpacked;
        }
        Zip? zip = null;
        // Any exception, or a null from Open, leaves zip null and yields a single problem message.
        try { zip = Zip.Open(File.ReadAllBytes(path)); } catch { }
        if (zip is null) {
            unpacked.Problems.Add(name + ": can’t be read — the archive may be damaged or in a format the app doesn’t open");
            return unpacked;
        }
        var entries = zip.Names.OrderBy(n => n, StringComparer.Ordinal)
            .Select(p => (path: p, name: FileName(p))).Where(e => e.name.Length > 0 && !Skipped(e.path)).ToList();
        // Entries with an unknown size count as 0 towards the unpacked cap.
        long total = entries.Sum(e => zip.Size(e.path) ?? 0);
        if (total > MaxUnpackedBytes) {
            unpacked.OverLimit = Converter.MB(total) + " unpacked — archives up to " + Converter.MB(MaxUnpackedBytes) + " unpacked";
            return unpacked;
        }

        var folder = Path.Combine(Root, Guid.NewGuid().ToString());
        for (int i = 0; i < entries.Count; i++) {
            var (entryPath, entryName) = entries[i];
            // The index subfolder keeps equal names apart: a/x.txt and b/x.txt become
            // folder/0/x.txt and folder/1/x.txt.
            var file = Path.Combine(folder, i.ToString(), entryName);
            if (IsArchive(file)) {
                unpacked.Problems.Add(entryName + ": an archive inside the archive — unpack it and add its files");
                continue;
            }
            // Files Converter calls unsupported are listed in Files without being written.
            if (Converter.Unsupported(file) is not null) {
                unpacked.Files.Add(file);
                continue;
            }
            // This check uses the size the archive declares, before any bytes are read.
            if (Converter.TooLarge(file, zip.Size(entryPath) ?? 0) is { } tooLarge) {
                unpacked.TooLarge.Add(entryName + ": " + tooLarge);
                continue;
            }
            try {
                // A null result is turned into an exception so that the catch below reports it.
                var bytes = zip.Data(entryPath) ?? throw new IOException();
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, bytes);
                unpacked.Files.Add(file);
            }
            catch {
                unpacked.Problems.Add(entryName + ": can’t be unpacked — it may be encrypted or packed in a way the app doesn’t open");
            }
        }
        // This also covers archives whose entries were all skipped or had no usable name.
        if (unpacked.Files.Count == 0 && unpacked.TooLarge.Count == 0 && unpacked.Problems.Count == 0)
            unpacked.Problems.Add(name + ": no files inside");
        return unpacked;
    }

    /// <summary>
    /// The usable name of an entry inside an archive, '/'-separated on
    /// every platform: the last part of the path without directory
    /// parts, and empty when there’s no name that could be saved
    /// (a folder entry, '.'/'..' parts).
    /// </summary>
    public static string FileName(string path) {
        // For "docs/report.pdf" this gives "report.pdf", while "docs/" returns "" on the next
        // line.
        var name = path.Split(['/', '\\']).LastOrDefault(p => p.Length > 0) ?? "";
        if (path.EndsWith('/') || path.EndsWith('\\')) return "";
        // characters no file system accepts, and "." / ".." can’t even be a file alone
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*']).ToHashSet();
        // For example, "a:b." becomes "a_b": the colon is replaced and the trailing dot is
        // trimmed.
        var safe = new string(name.Select(c => invalid.Contains(c) || c < ' ' ? '_' : c).ToArray())
            .TrimEnd('.', ' ');
        return safe is "." or ".." ? "" : safe;
    }

    /// <summary>Folder entries, what the Mac wrote along (__MACOSX) and hidden files.</summary>
    public static bool Skipped(string path) {
        var parts = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // A path made only of separators counts as skipped.
        if (parts.Length == 0) return true;
        var last = parts[^1].ToLowerInvariant();
        // The __MACOSX match is case-sensitive, while the hidden-file and system-file checks use
        // the lowercased last part.
        return path.EndsWith('/') || parts.Contains("__MACOSX")
            || last.StartsWith('.') || last is "thumbs.db" or "desktop.ini";
    }

    /// <summary>Called when the app closes.</summary>
    public static void CleanUp() {
        // Failures such as a file still in use are ignored, which leaves the folder in place.
        try { if (Directory.Exists(Root)) Directory.Delete(Root, true); } catch { }
    }
}
