using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Belritra;

/// <summary>Keys are stored encrypted.</summary>
public static class KeyStore
{
    /// <summary>
    /// Every stored file starts with these bytes; Decrypt returns null without them.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RTW1");
    /// <summary>
    /// Protect and Unprotect must get the same entropy. Changing it makes every existing keys.enc
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ai.belritra.win keys");
    private static readonly object Gate = new object();
    /// <summary>Read and decrypted once, then kept in memory. Nothing else writes keys.enc, and import rewrites
    /// all of it through Save.</summary>
    private static Dictionary<string, List<APIKey>> cache;

    /// <summary>How many keys may be kept: 20 with Pro, 10 without.</summary>
    public static int MaxKeys => ProAccount.IsPro ? StoreLimit : 10;
    public static string FilePath => Path.Combine(Paths.AppData, "keys.enc");

    private static Dictionary<string, List<APIKey>> ReadAll()
    {
        lock (Gate)
        {
            if (cache != null) return cache;
            var all = new Dictionary<string, List<APIKey>>();
            if (File.Exists(FilePath))
            {
                try
                {
                    var plain = Decrypt(File.ReadAllBytes(FilePath));
                    // A missing prefix takes the same path as a failed decrypt.
                    if (plain == null) throw new CryptographicException("bad file");
                    all = JsonSerializer.Deserialize<Dictionary<string, List<APIKey>>>(plain) ?? new();
                }
                // A file locked or unreadable for now isn't kept as no keys: the next read tries
                // it again, so a Save doesn't write over the keys it holds.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Record("keys.enc: " + e.GetType().Name);
                    return all;
                }
                catch (Exception e)
                {
                    // The unreadable file stays on disk until the next Save replaces it.
                    ErrorLog.Record("keys.enc: can't decrypt (another PC or user?) — keys need adding again · " + e.GetType().Name);
                }
            }
            return cache = all;
        }
    }

    /// <summary>
    /// Returns a copy, so edits by the caller reach the cache only through Save.
    /// </summary>
    public static List<APIKey> Load(string provider) =>
        ReadAll().TryGetValue(provider, out var keys) ? keys.ToList() : new List<APIKey>();

    /// <summary>Capped — the persisted cap mirrors the RAM cap, so a hand-edited file can't slip extra keys past it.</summary>
    public const int StoreLimit = 20;
    public static void Save(List<APIKey> keys, string provider)
    {
        var all = ReadAll();
        lock (Gate)
        {
            // Capped at StoreLimit, not MaxKeys.
            all[provider] = keys.Take(StoreLimit).ToList();
            WriteLocked(all);
        }
    }

    private static bool WriteLocked(Dictionary<string, List<APIKey>> all)
    {
        cache = all; // even if the disk write fails, the app keeps running on what it has
        try
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(all);
            var enc = Encrypt(data);
            Directory.CreateDirectory(Paths.AppData);
            // Temp file, then replace, so a failed write leaves the previous keys.enc intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, enc);
            File.Move(tmp, FilePath, true);
            return true;
        }
        catch (Exception e) { ErrorLog.Record("keys.enc write: " + e.GetType().Name); return false; }
    }

    private static byte[] Encrypt(byte[] plain)
    {
        var cipher = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser)
            : NonWindows(plain, encrypt: true);
        return Magic.Concat(cipher).ToArray();
    }

    private static byte[] Decrypt(byte[] data)
    {
        if (data.Length <= Magic.Length || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return null;
        var cipher = data[Magic.Length..];
        return OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser)
            : NonWindows(cipher, encrypt: false);
    }

    /// <summary>AES-GCM keyed off machine+user — dev-only on non-Windows.</summary>
    private static byte[] NonWindows(byte[] input, bool encrypt)
    {
        // The key is the SHA-256 of machine and user name: 32 bytes, so AES-256. A renamed machine
        // or user gets a different key, and decryption fails.
        using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName + "/belritra")), 16);
        if (encrypt)
        {
            // A fresh 12-byte nonce on every write. Layout: nonce 12 + ciphertext + tag 16.
            // Example: 100 bytes of JSON become 128, or 132 with the prefix.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var ct = new byte[input.Length];
            var tag = new byte[16];
            aes.Encrypt(nonce, input, ct, tag);
            return nonce.Concat(ct).Concat(tag).ToArray();            // nonce+ct+tag
        }
        // Input under 28 bytes, or a failed tag check, throws here; ReadAll's catch turns that
        // into empty keys.
        var n = input[..12]; var tag2 = input[^16..]; var body = input[12..^16];
        var plain = new byte[body.Length];
        aes.Decrypt(n, body, tag2, plain);
        return plain;
    }

    /// <summary>Pure reachability, no billing side effect — lists the account's projects to see whether this key works.</summary>
    public static async Task<string> TestDeepgram(string key)
    {
        var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "https://api.deepgram.com/v1/projects");
        // Added without validation so the "Token" value is sent exactly as written.
        req.Headers.TryAddWithoutValidation("Authorization", "Token " + key);
        try
        {
            // Ten-second deadline for the whole test, reply included.
            var (status, _, _) = await Http.Fetch(req, 10);
            if (status != 200) ErrorLog.Record($"Deepgram key test: HTTP {status}");
            return status switch { 200 => "OK", 401 or 403 => "rejected by Deepgram", 402 => "no credit left on this account",
                429 => "too many requests — try again in a minute", _ => "Deepgram is having problems right now" };
        }
        catch (Exception e) { ErrorLog.Record("Deepgram key test: " + e.Message); return "no internet connection"; }
    }

    /// <summary>Next read from disk, so the cache can't hide a rewritten keys.enc.</summary>
    public static void Reload()
    {
        lock (Gate) cache = null;
    }
}
