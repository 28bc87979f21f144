/*
 * Launches a staged installer executable as a hidden child process with quiet-install arguments.
 * It records the installer's id and start time in a lease file under the key store's state
 * directory, then starts a separate recovery process of the running executable that watches that
 * id. Staging is serialized by a one-slot semaphore that turns callers away rather than making
 * them wait. Launch, cancel and the running check share a monitor lock around the tracked process.
 * IsRunning checks the in-memory process first and then the lease file, so a service restarted
 * mid-install still sees the installer.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Extensions.Logging;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Stages a client installer whose SHA-256 matches the update request and whose signer matches
/// the running service, then launches it quietly in the background and tracks the installer
/// process until it exits.
/// </summary>
public sealed partial class ClientUpdateInstaller
{
    /// <summary>
    /// Only its StateDirectory is read here, to place the preservation marker and the lease file.
    /// </summary>
    private MachineWireGuardKeyStore keyStore;
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes; the L suffix keeps the product in long arithmetic.
    /// </summary>
    private const long MaximumInstallerSize = 512L * 1024 * 1024;

    /// <summary>
    /// Marker file whose content is an expiry in Unix seconds; it is deleted when it is consumed,
    /// when the installer exits and when a launch fails.
    /// </summary>
    private readonly string tunnelPreservationPath;
    /// <summary>
    /// Guards activeInstaller and the lease check. Monitor locks are reentrant, so LaunchStagedCore
    /// can call IsRunning and TrackInstaller can lock again while LaunchStaged already holds the
    /// lock.
    /// </summary>
    private readonly object installerLock = new();
    /// <summary>
    /// Initial and maximum count of 1: only one staging runs at a time, and a second caller is
    /// refused immediately.
    /// </summary>
    private readonly SemaphoreSlim stagingLock = new(1, 1);
    /// <summary>
    /// Process launched by this instance; its Exited handler clears it only if it is still the same
    /// object.
    /// </summary>
    private Process? activeInstaller;
    /// <summary>
    /// JSON InstallerLease that lets a later service instance recognize the installer after the
    /// Process object is gone.
    /// </summary>
    private readonly string installerLeasePath;

    private ILogger<ClientUpdateInstaller> logger;
    public ClientUpdateInstaller(
        MachineWireGuardKeyStore keyStore,
        ILogger<ClientUpdateInstaller> logger
    )
    {
        this.keyStore = keyStore;
        this.logger = logger;
        tunnelPreservationPath = Path.Combine(
            this.keyStore.StateDirectory,
            "preserve-user-tunnel-for-update"
        );
        installerLeasePath = Path.Combine(
            this.keyStore.StateDirectory,
            "updates",
            "installer-process.json"
        );
    }

    /// <summary>True while this service is still supervising a launched installer.</summary>
    public bool IsRunning
    {
        get
        {
            lock (installerLock)
            {
                // A live in-memory handle answers the question without touching the disk.
                if (activeInstaller is not null && !activeInstaller.HasExited)
                {
                    return true;
                }

                try
                {
                    if (!File.Exists(installerLeasePath))
                    {
                        return false;
                    }

                    // Example: a lease of {ProcessId: 4120, StartTimeUtcTicks: T} counts as
                    // running only if process 4120 exists, has not exited and started at exactly
                    // T. This rules out a reused process id.
                    InstallerLease? lease = JsonSerializer.Deserialize<InstallerLease>(
                        File.ReadAllText(installerLeasePath)
                    );
                    // A file holding JSON null deserializes to null; that case is treated as
                    // running, so a new launch is refused.
                    if (lease is null)
                    {
                        return true;
                    }

                    using Process process = Process.GetProcessById(lease.ProcessId);
                    return !process.HasExited
                        && process.StartTime.ToUniversalTime().Ticks == lease.StartTimeUtcTicks;
                }
                catch (ArgumentException)
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // means the leased installer is gone.
                    return false;
                }
                catch (Exception error)
                    when (error
                            is IOException
                                or JsonException
                                or Win32Exception
                    )
                {
                    // An unreadable lease, malformed JSON or a start time that can't be read all
                    // count as running, so a launch is refused rather than run beside an unknown
                    // installer.
                    return true;
                }
            }
        }
    }

    public async Task<TunnelServiceResponse> InstallAsync(
        ClientUpdateInstallation update,
        CancellationToken cancellationToken
    )
    {
        // Launch happens only when staging succeeded and produced a path; otherwise the staging
        // response is returned unchanged.
        TunnelServiceResponse staged = await StageAsync(update, cancellationToken);
        return staged.Succeeded && staged.StagedInstallerPath is not null
            ? LaunchStaged(staged.StagedInstallerPath, update.TargetVersion, update.Repair)
            : staged;
    }

    public async Task<TunnelServiceResponse> StageAsync(
        ClientUpdateInstallation update,
        CancellationToken cancellationToken
    )
    {
        // A zero timeout makes WaitAsync return false at once if another staging holds the
        // semaphore; a canceled token throws instead.
        if (!await stagingLock.WaitAsync(0, cancellationToken))
            return Failure("A client update is already being staged.");

        try
        {
            return await StageCoreAsync(update, cancellationToken);
        }
        finally
        {
            // Reached only after the semaphore was acquired, because the early return sits before
            // the try.
            stagingLock.Release();
        }
    }

    public TunnelServiceResponse LaunchStaged(
        string protectedPath,
        string targetVersion,
        bool repair = false
    )
    {
        lock (installerLock)
        {
            // Holding installerLock across the running check and the start keeps two concurrent
            // launches from both passing IsRunning.
            return LaunchStagedCore(protectedPath, targetVersion, repair);
        }
    }

    private TunnelServiceResponse LaunchStagedCore(
        string protectedPath,
        string targetVersion,
        bool repair
    )
    {
        if (IsRunning)
            return Failure("A client installer is already running.");

        Process? startedInstaller = null;
        try
        {
            // The log goes beside the staged installer with a yyyyMMddHHmmss UTC stamp, so two
            // launches within the same second share one log name.
            string logPath = Path.Combine(
                Path.GetDirectoryName(protectedPath)!,
                "drive-vpn-update-"
                    + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss")
                    + ".log"
            );

            // With UseShellExecute off, the file is started directly; repair prepends /repair to
            // the fixed argument string. A null result becomes InvalidOperationException so that
            // the catch below cleans up.
            startedInstaller = Process.Start(
                new ProcessStartInfo
                {
                    FileName = protectedPath,
                    Arguments =
                        (repair ? "/repair " : string.Empty)
                        + "/quiet /norestart PURGEPROGRAMDATA=0 LAUNCHTRAY=0 " + "/log \"" + logPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            ) ?? throw new InvalidOperationException("The client installer could not be started.");

            // The lease is written before the recovery helper starts. UTC ticks match the
            // comparison made in IsRunning.
            DurableEnrollmentFile.Write(
                installerLeasePath,
                JsonSerializer.Serialize(
                    new InstallerLease(
                        startedInstaller.Id,
                        startedInstaller.StartTime.ToUniversalTime().Ticks
                    )
                ),
                CancellationToken.None
            );
            // The helper waits on the installer id and restarts the service afterwards; if it
            // can't be started, the installer is killed and the launch fails.
            Process? recovery = ClientUpdateServiceRecovery.Start(startedInstaller.Id);
            if (recovery is null)
            {
                if (!startedInstaller.HasExited)
                    startedInstaller.Kill(entireProcessTree: true);
                throw new InvalidOperationException(
                    "The client update service recovery monitor could not be started."
                );
            }
            // Disposing the handle does not stop the helper; only its successful start matters
            // here.
            recovery.Dispose();
            // The id is read first: an installer that has already exited is disposed by the
            // tracking's exit handler, after which its id can no longer be read.
            int installerId = startedInstaller.Id;
            TrackInstaller(startedInstaller);
            return new TunnelServiceResponse(
                true,
                repair
                    ? $"The verified {targetVersion} installer was launched in background repair mode."
                    : $"The verified {targetVersion} installer was launched in the background.",
                ClientUpdateProcessId: installerId
            );
        }
        catch (Exception error)
            when (error
                    is IOException
                        or UnauthorizedAccessException
                        or Win32Exception
                        or InvalidOperationException
            )
        {
            // Any failure after Process.Start stops the installer and removes the staged file and
            // the preservation marker.
            if (startedInstaller is not null)
            {
                try
                {
                    // HasExited or Kill can throw if the process is inaccessible or already gone;
                    // that is logged and cleanup continues.
                    if (!startedInstaller.HasExited)
                        startedInstaller.Kill(entireProcessTree: true);
                }
                catch (Exception cleanupError)
                    when (cleanupError is InvalidOperationException or Win32Exception)
                {
                    logger.LogWarning(
                        cleanupError,
                        "Failed to stop an installer whose launch could not be tracked."
                    );
                }
                startedInstaller.Dispose();
            }
            TryDelete(protectedPath);
            TryDelete(tunnelPreservationPath);
            return Failure("The staged client update could not be launched: " + error.Message);
        }
    }

    /// <summary>
    /// True when an unexpired tunnel preservation marker exists. The marker is removed whether
    /// or not it is still valid.
    /// </summary>
    public bool ConsumeTunnelPreservationRequest()
    {
        try
        {
            if (!File.Exists(tunnelPreservationPath))
                return false;

            // The content must parse as a long number of Unix seconds later than now. For example,
            // a value 60 seconds ahead returns true, while a past or non-numeric value returns
            // false.
            return long.TryParse(File.ReadAllText(tunnelPreservationPath), out long expiresAtUnixSeconds)
                && DateTimeOffset.FromUnixTimeSeconds(expiresAtUnixSeconds)
                    > DateTimeOffset.UtcNow;
        }
        catch (Exception error)
            when (error
                    is IOException
                        or UnauthorizedAccessException
                        or ArgumentOutOfRangeException
            )
        {
            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for values outside its range;
            // like read failures, that counts as no request.
            return false;
        }
        finally
        {
            // The marker is single-use.
            TryDelete(tunnelPreservationPath);
        }
    }

    /// <summary>Stops the most recently launched installer.</summary>
    public TunnelServiceResponse Cancel()
    {
        lock (installerLock)
        {
            // Only the in-memory process is checked; an installer known only through the lease
            // file is reported as not running.
            if (activeInstaller is null || activeInstaller.HasExited)
            {
                return new TunnelServiceResponse(true, "No client installer is currently running.");
            }

            // The whole tree is killed so that child processes spawned by the installer stop too;
            // the Exited handler then clears activeInstaller.
            activeInstaller.Kill(entireProcessTree: true);
            return new TunnelServiceResponse(true, "The client installer was canceled.");
        }
    }

    private void TrackInstaller(Process installer)
    {
        lock (installerLock)
        {
            // Set before subscribing, so the handler's identity check finds this installer.
            activeInstaller = installer;
        }

        // Exited fires only with EnableRaisingEvents on; for an already exited process the handler
        // may run at once.
        installer.EnableRaisingEvents = true;
        installer.Exited += (_, _) =>
        {
            TryDelete(tunnelPreservationPath);
            lock (installerLock)
            {
                // The identity check keeps a late exit from clearing the slot of a newer
                // installer.
                if (ReferenceEquals(activeInstaller, installer))
                {
                    activeInstaller = null;
                }
            }
            // The handler owns the Process from here on and disposes it.
            installer.Dispose();
        };
    }

    /// <summary>
    /// Requires a non-blank path of at most 1024 chars, a version of 1 to 64 ASCII letters, digits
    /// or . - + _, and exactly 64 hex digits in either case. For example, 1.2.3-beta+7 passes,
    /// while 1.2 3 fails on the space.
    /// </summary>
    private static bool IsValidMetadata(ClientUpdateInstallation update) =>
        !string.IsNullOrWhiteSpace(update.SourcePath)
        && update.SourcePath.Length <= 1024
        && update.TargetVersion is { Length: > 0 and <= 64 }
        && update.TargetVersion.All(character =>
            char.IsAsciiLetterOrDigit(character)
            || character is '.' or '-' or '+' or '_'
        )
        && update.Sha256.Length == 64
        && update.Sha256.All(Uri.IsHexDigit);

    /// <summary>
    /// Both the installer and the running executable must pass WinVerifyTrust, and their signer
    /// certificates must have the same hash, compared case-insensitively. A null ProcessPath fails
    /// the check.
    /// </summary>
    private static bool HasTrustedMatchingSigner(string installerPath)
    {
        string? runningPath = Environment.ProcessPath;
        if (
            runningPath is null
            || !WinTrustVerifier.IsTrusted(installerPath)
            || !WinTrustVerifier.IsTrusted(runningPath)
        )
        {
            return false;
        }

        try
        {
            using X509Certificate installerCertificate =
                X509Certificate.CreateFromSignedFile(installerPath);
            using X509Certificate runningCertificate =
                X509Certificate.CreateFromSignedFile(runningPath);
            return string.Equals(
                installerCertificate.GetCertHashString(),
                runningCertificate.GetCertHashString(),
                StringComparison.OrdinalIgnoreCase
            );
        }
        catch (CryptographicException)
        {
            // CreateFromSignedFile throws CryptographicException for a file without a usable
            // embedded signature.
            return false;
        }
    }

    private static TunnelServiceResponse Failure(string message) =>
        new(false, message);

    /// <summary>
    /// A process id together with its UTC start ticks identifies one process even after the id is
    /// reused.
    /// </summary>
    private sealed record InstallerLease(int ProcessId, long StartTimeUtcTicks);

    /// <summary>
    /// Deletes drive-vpn-*.exe files created more than seven days ago, comparing UTC creation time;
    /// files that can't be deleted are skipped by TryDelete.
    /// </summary>
    private static void PruneStaleInstallers(string directory)
    {
        foreach (
            string path in Directory
                .EnumerateFiles(directory, "drive-vpn-*.exe")
                .Where(path => File.GetCreationTimeUtc(path) < DateTime.UtcNow.AddDays(-7))
        )
        {
            TryDelete(path);
        }
    }

    /// <summary>
    /// Swallows only IO and access errors, so cleanup never replaces the failure being reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static class WinTrustVerifier
    {
        private static readonly Guid ActionGenericVerifyV2 = new(
            "00AAC56B-CD44-11D0-8CC2-00C04FC295EE"
        );

        [DllImport(
            "wintrust.dll",
            CharSet = CharSet.Unicode,
            ExactSpelling = true,
            SetLastError = false
        )]
        private static extern int WinVerifyTrust(
            IntPtr windowHandle,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
            IntPtr trustData
        );

        /// <summary>
        /// A zero return means the signature verified; any other value is treated as untrusted. The
        /// using declarations free the trust data first and then the file info.
        /// </summary>
        public static bool IsTrusted(string path)
        {
            using WinTrustFileInfo fileInfo = new(path);
            using WinTrustData trustData = new(fileInfo.Pointer);
            return WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, trustData.Pointer) == 0;
        }

        /// <summary>
        /// The field order and sizes must match the native structure exactly; Size tells the native
        /// side how large a structure it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeFileInfo
        {
            public uint Size;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeTrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UserInterfaceChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UserContext;
            public IntPtr SignatureSettings;
        }

        private sealed class WinTrustFileInfo : IDisposable
        {
            public WinTrustFileInfo(string path)
            {
                // The path is copied into CoTaskMem and its pointer is stored in the structure;
                // Dispose reads it back to free it.
                IntPtr filePath = Marshal.StringToCoTaskMemUni(path);
                Pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeFileInfo>());
                // false because the freshly allocated block holds no earlier structure that would
                // need freeing.
                Marshal.StructureToPtr(
                    new NativeFileInfo
                    {
                        Size = (uint)Marshal.SizeOf<NativeFileInfo>(),
                        FilePath = filePath,
                    },
                    Pointer,
                    false
                );
            }

            public IntPtr Pointer { get; }

            public void Dispose()
            {
                // The string block is freed before the structure block that holds its pointer.
                Marshal.FreeCoTaskMem(Marshal.PtrToStructure<NativeFileInfo>(Pointer).FilePath);
                Marshal.FreeCoTaskMem(Pointer);
            }
        }

        private sealed class WinTrustData : IDisposable
        {
            public WinTrustData(IntPtr fileInfo)
            {
                // The caller's file info pointer is only referenced here; its memory is freed by
                // WinTrustFileInfo, not by this class.
                Pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeTrustData>());
                Marshal.StructureToPtr(
                    new NativeTrustData
                    {
                        Size = (uint)Marshal.SizeOf<NativeTrustData>(),
                        UserInterfaceChoice = 2, // WTD_UI_NONE
                        RevocationChecks = 0, // WTD_REVOKE_NONE
                        UnionChoice = 1, // WTD_CHOICE_FILE
                        FileInfo = fileInfo,
                        StateAction = 0, // WTD_STATEACTION_IGNORE
                        ProviderFlags = 0x10, // WTD_REVOCATION_CHECK_NONE
                        UserContext = 0, // WTD_UICONTEXT_EXECUTE
                    },
                    Pointer,
                    false
                );
            }

            public IntPtr Pointer { get; }

            public void Dispose()
            {
                Marshal.FreeCoTaskMem(Pointer);
            }
        }
    }
}
