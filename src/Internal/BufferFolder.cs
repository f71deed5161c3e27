using System.Security.Cryptography;
using System.Text;

namespace Serilog.Sinks.AlteNor.Internal;

/// <summary>
/// Where the disk buffer lives. Every file in it is named after <see cref="KeyId"/>, so sinks with
/// other keys can share the folder without ever sending each other's events.
/// </summary>
internal static class BufferFolder
{
    /// <summary>A hash of the key, so that the key itself never appears on disk.</summary>
    public static string KeyId(string ingestKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ingestKey)), 0, 8);

    /// <summary>
    /// The first folder that can be created and written: <paramref name="bufferPath"/>, else one
    /// under the user's local application data, else one under <paramref name="tempRoot"/> (the
    /// system's temp folder when null). <paramref name="failure"/> says why the first failed.
    /// </summary>
    public static string? ResolveWritable(string? bufferPath, string keyId, out string? failure, string? tempRoot)
    {
        failure = null;
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var first = bufferPath ?? (localData.Length > 0 ? Path.Combine(localData, "AlteNor", "buffer") : null);
        var fallback = Path.Combine(tempRoot ?? Path.GetTempPath(), "AlteNor", "buffer");

        foreach (var folder in new[] { first, fallback })
        {
            if (folder is null) continue;
            try
            {
                var full = Path.GetFullPath(folder);
                Probe(full, keyId);
                return full;
            }
            catch (Exception ex)
            {
                failure ??= folder + ": " + ExceptionText.Describe(ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Creates the folder and a file in it, or throws. The file is deleted on close; one left by a
    /// crash ends in ".tmp" and is swept with the buffer's other temporary files.
    /// </summary>
    public static void Probe(string folder, string keyId)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, keyId + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        using var probe = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        probe.WriteByte(0);
    }
}
