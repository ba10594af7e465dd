/*
 * Authenticates technicians against stored PBKDF2-SHA256 password hashes and produces those
 * hashes. Login opens a short-lived context from the factory and looks up an active technician by
 * exact username. It checks the password with VerifyPassword and, on success, stamps LastLoginAt
 * in UTC and saves. HashPassword packs iterations, salt and key into one dot-separated string that
 * VerifyPassword splits apart again, so both must keep that format.
 */
using System.Security.Cryptography;
using ValvoDex.Data;
using ValvoDex.Models;
using Microsoft.EntityFrameworkCore;

namespace ValvoDex.Services;

public class AuthService
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;

    public AuthService(IDbContextFactory<AppDbContext> factory) { _factory = factory; }

    /// <summary>Returns the active technician on success, null on bad credentials.</summary>
    public Technician? Login(string username, string password)
    {
        using var db = _factory.CreateDbContext();
        var tech = db.Technicians.FirstOrDefault(t => t.Username == username && t.IsActive);
        // Unknown, inactive and wrong-password logins all return the same null, so callers cannot
        // tell them apart.
        if (tech == null || !VerifyPassword(password, tech.PasswordHash)) return null;
        tech.LastLoginAt = DateTime.UtcNow;
        db.SaveChanges();
        return tech;
    }

    /// <summary>PBKDF2-SHA256 hash, stored as "&lt;iterations&gt;.&lt;saltB64&gt;.&lt;hashB64&gt;".</summary>
    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    public static bool VerifyPassword(string password, string stored)
    {
        var parts = stored.Split('.');
        if (parts.Length != 3) return false;
        // A non-numeric iteration field or invalid Base64 throws here instead of returning false.
        var iterations = int.Parse(parts[0]);
        var salt = Convert.FromBase64String(parts[1]);
        var expected = Convert.FromBase64String(parts[2]);
        // The iteration count and key length come from the stored string rather than the
        // constants, so hashes made with other settings still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
