namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Writes a state file so that a crash leaves either the old or the new text, never a torn file.
/// The previous text is kept as "&lt;path&gt;.bak".
/// </summary>
public static class DurableEnrollmentFile
{
    /// <summary>
    /// Returns null when neither the file nor its backup exists. A replace that stopped after the
    /// old file was renamed leaves only the backup, which is then read.
    /// </summary>
    public static string? Read(string path)
    {
        if (File.Exists(path))
        {
            return File.ReadAllText(path);
        }
        var backupPath = path + ".bak";
        return File.Exists(backupPath) ? File.ReadAllText(backupPath) : null;
    }

    /// <summary>
    /// Deletes the file and its backup, so that Read does not bring the state back.
    /// </summary>
    public static void Delete(string path)
    {
        File.Delete(path);
        File.Delete(path + ".bak");
    }

    public static void Write(string path, string text, CancellationToken cancellationToken = default)
    {
        // The temporary file sits beside the target so the replace stays on one volume.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
                stream.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, path + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
