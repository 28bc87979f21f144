using System.Security.Cryptography;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

public sealed partial class ClientUpdateInstaller
{
    /// <summary>
    /// Copies the installer into the protected updates folder first, so the hash and signer are
    /// checked on the very file that LaunchStaged later runs. Any failure removes the copy.
    /// </summary>
    private async Task<TunnelServiceResponse> StageCoreAsync(
        ClientUpdateInstallation update,
        CancellationToken cancellationToken
    )
    {
        if (!IsValidMetadata(update))
            return Failure("The client update metadata is invalid.");

        string directory = Path.Combine(keyStore.StateDirectory, "updates");
        Directory.CreateDirectory(directory);
        PruneStaleInstallers(directory);
        string protectedPath = Path.Combine(
            directory,
            $"drive-vpn-{update.TargetVersion}-{Guid.NewGuid():N}.exe"
        );
        bool staged = false;
        try
        {
            // FileShare.Read keeps other writers out while the source is measured and copied.
            await using (FileStream source = new(update.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (source.Length > MaximumInstallerSize)
                    return Failure("The client update exceeds the 512 MiB limit.");
                await using FileStream target = new(protectedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await source.CopyToAsync(target, cancellationToken);
                target.Flush(flushToDisk: true);
            }

            byte[] hash;
            await using (FileStream stagedStream = File.OpenRead(protectedPath))
                hash = await SHA256.HashDataAsync(stagedStream, cancellationToken);
            if (!string.Equals(Convert.ToHexString(hash), update.Sha256, StringComparison.OrdinalIgnoreCase))
                return Failure("The client update failed SHA-256 verification.");
            if (!HasTrustedMatchingSigner(protectedPath))
                return Failure("The client update is not signed by the publisher of this service.");

            staged = true;
            return new TunnelServiceResponse(
                true,
                $"The verified {update.TargetVersion} installer was staged.",
                StagedInstallerPath: protectedPath
            );
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Failure("The client update could not be staged: " + error.Message);
        }
        finally
        {
            if (!staged)
                TryDelete(protectedPath);
        }
    }
}
