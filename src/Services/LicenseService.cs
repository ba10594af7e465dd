/*
 * Stores the activated client name and code as two Base64 lines in a file under the user's local
 * application data. Activate writes the file only after the pair validates against this machine's
 * ID. IsActivated reloads the file and validates it again on every call.
 */
using System.IO;
using System.Text;

namespace ValvoDex.Services;

/// <summary>Persists and checks the install's license (client name + code).</summary>
public static class LicenseService
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoDex");
    private static string FilePath => Path.Combine(Dir, "license.dat");

    public static (string Name, string Code)? Load()
    {
        try
        {
            // A missing file, a file with fewer than two lines, or bad Base64 yields null instead
            // of an exception.
            if (!File.Exists(FilePath)) return null;
            var lines = File.ReadAllLines(FilePath);
            if (lines.Length < 2) return null;
            return (Decode(lines[0]), Decode(lines[1]));
        }
        catch { return null; }
    }

    public static bool IsActivated()
    {
        var l = Load();
        // Because validation repeats here, a copied file passes only if its code is unlocked or
        // locked to this machine's ID.
        return l is { } v && ValvoDex.Licensing.JalvatecLicense.Validate(v.Name, v.Code, ValvoDex.Licensing.JalvatecLicense.MachineId());
    }

    public static string LicensedName() => Load()?.Name ?? string.Empty;

    public static string MachineId() => ValvoDex.Licensing.JalvatecLicense.MachineId();

    public static bool Activate(string name, string code)
    {
        if (!ValvoDex.Licensing.JalvatecLicense.Validate(name, code, ValvoDex.Licensing.JalvatecLicense.MachineId()))
            return false;
        Directory.CreateDirectory(Dir);
        // Name and code are trimmed before saving; validation already ignores the surrounding
        // whitespace.
        File.WriteAllLines(FilePath, new[] { Encode(name.Trim()), Encode(code.Trim()) });
        return true;
    }

    private static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    private static string Decode(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
}
