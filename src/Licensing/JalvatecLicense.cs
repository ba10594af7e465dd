/*
 * Derives short license codes from an HMAC-SHA256 over a normalized client name, optionally joined
 * with a normalized machine ID. The first 10 bytes of the MAC become 16 characters from a
 * 32-symbol alphabet, shown as four dash-separated groups of four. MachineId runs a SHA-256 hash
 * of the registry MachineGuid, or the machine name when that can't be read, through the same
 * encoding and grouping. Validate accepts a code that matches either the unlocked or the
 * machine-locked form, comparing after removing separators and case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValvoDex.Licensing;

/// <summary>
/// Offline license codes derived from the client name, optionally locked
/// to this computer's machine ID.
/// </summary>
public static class JalvatecLicense
{
    private const string Secret = "LICENSE-SECRET-PLACEHOLDER";
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";  // 32 chars, no I/L/O/U

    /// <summary>
    /// Trims, uppercases and collapses runs of whitespace to one space, so " north  shop" and
    /// "NORTH SHOP" yield the same code; null is treated as empty.
    /// </summary>
    public static string Normalize(string name) =>
        Regex.Replace((name ?? string.Empty).Trim().ToUpperInvariant(), @"\s+", " ");

    /// <summary>
    /// Keeps only letters and digits, uppercased, so "ab12-cd34" becomes "AB12CD34"; it is applied
    /// to both codes and machine IDs before they are compared.
    /// </summary>
    public static string NormalizeId(string s) =>
        new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// The "MG:" and "MN:" prefixes keep a GUID-based fingerprint apart from a name-based one; any
    /// registry failure falls back to the machine name.
    /// </summary>
    private static string MachineFingerprintRaw()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string g && !string.IsNullOrWhiteSpace(g))
                return "MG:" + g.Trim();
        }
        catch { /* fall through */ }
        return "MN:" + Environment.MachineName;
    }

    public static string MachineId()
    {
        using var sha = SHA256.Create();
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(MachineFingerprintRaw()));
        // 10 digest bytes give 80 bits, which is exactly 16 five-bit characters, so no padding
        // character is produced.
        return string.Join("-", Chunk(Base32(digest, 10), 4));
    }

    public static string Generate(string name) => Code(Normalize(name));
    /// <summary>
    /// The "|" separator keeps the name and the machine ID apart in the MAC input, and normalizing
    /// the ID means dashes or case in it don't change the code.
    /// </summary>
    public static string GenerateLocked(string name, string machineId) =>
        Code(Normalize(name) + "|" + NormalizeId(machineId));

    private static string Code(string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return string.Join("-", Chunk(Base32(mac, 10), 4));
    }

    public static bool Validate(string name, string code, string machineId)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(code)) return false;
        var given = NormalizeId(code);
        // A code passes if it equals either the unlocked code for the name or the code locked to
        // the given machine ID.
        return Eq(given, NormalizeId(Generate(name))) || Eq(given, NormalizeId(GenerateLocked(name, machineId)));
    }

    /// <summary>
    /// The loop ORs every character XOR into diff, so its time doesn't depend on where the first
    /// mismatch is; only a length mismatch returns early.
    /// </summary>
    private static bool Eq(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>
    /// Shifts bytes into an int buffer and emits 5 bits per character, high bits first. Masking
    /// with 31 ignores the stale high bits. For example, the single byte 0xFF gives index 31 "Z",
    /// then the last 3 bits padded to index 28 "W", so the result is "ZW".
    /// </summary>
    private static string Base32(byte[] data, int byteCount)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        for (int i = 0; i < byteCount; i++)
        {
            buffer = (buffer << 8) | data[i];
            bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static IEnumerable<string> Chunk(string s, int size)
    {
        // The last chunk is shorter when the length isn't a multiple of size.
        for (int i = 0; i < s.Length; i += size) yield return s.Substring(i, Math.Min(size, s.Length - i));
    }
}
