/*
 * Keeps one small text state file per automatic comanda print job, named by a SHA-256 key. The key
 * comes from the app URL, the comanda's key and its destination. Non-automatic requests get an
 * empty key, which Read and Write treat as having no entry.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZentaVia.Models;

namespace ZentaVia.Services;

public sealed class DirectPrintJobJournal(string directory)
{
    /// <summary>
    /// Uses UniqueKey, or IdComanda when UniqueKey is blank, and throws when both are blank. The
    /// JSON array keeps the three parts separate before hashing, and the hex result is 64
    /// characters long, as GetPath requires.
    /// </summary>
    public static string GetJobKey(
        PrintRequest request,
        string appUrl)
    {
        if (!request.IsAutomaticComanda)
        {
            return string.Empty;
        }

        var itemKey = request.UniqueKey.Trim();
        if (itemKey.Length == 0)
        {
            if (string.IsNullOrWhiteSpace(request.IdComanda))
            {
                throw new InvalidOperationException(
                    "La comanda necesita una clave unica o su identificador antes de imprimir.");
            }

            itemKey = request.IdComanda.Trim();
        }

        var context = JsonSerializer.Serialize(new[]
        {
            appUrl.TrimEnd('/').ToLowerInvariant(),
            itemKey,
            request.Destination.Trim().ToUpperInvariant()
        });
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(context));
        return Convert.ToHexString(hash);
    }

    public string? Read(string key)
    {
        if (key.Length == 0)
        {
            return null;
        }

        var path = GetPath(key);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Write(
        string key,
        string state)
    {
        if (key.Length == 0)
        {
            return;
        }

        // State is written and flushed to disk in a .tmp file, then moved over the .state file, so
        // the .state file is only ever replaced by a fully written one.
        Directory.CreateDirectory(directory);
        var path = GetPath(key);
        var securedTemporaryPath = path + ".tmp";

        using (var file = new FileStream(
                   securedTemporaryPath,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.None))
        {
            file.Write(System.Text.Encoding.UTF8.GetBytes(state));
            file.Flush(true);
        }

        File.Move(securedTemporaryPath, path, true);
    }

    /// <summary>
    /// Requiring exactly 64 hex characters means the key never contains separators or dots. A
    /// non-empty invalid key throws from both Read and Write.
    /// </summary>
    private string GetPath(string key)
    {
        if (key.Length != 64 || !key.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Clave de impresion invalida.", nameof(key));
        }

        return Path.Combine(directory, key + ".state");
    }
}
