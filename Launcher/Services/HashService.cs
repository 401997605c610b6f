/*
 * Returns a file's SHA-256 as 64 lowercase hex characters.
 */
using System.IO;
using System.Security.Cryptography;

namespace Launcher.Services;

public sealed class HashService
{
    public string ComputeSha256 ( string filePath )
    {
        using var stream = File.OpenRead ( filePath );
        using var sha256 = SHA256.Create ();
        var hash = sha256.ComputeHash ( stream );
        return Convert.ToHexString ( hash ).ToLowerInvariant ();
    }
}
