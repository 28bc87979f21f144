/*
 * Obtains a Microsoft Entra ID token through MSAL's Windows broker. The token cache is kept in a
 * separate file for each tenant and application pair, encrypted with DPAPI for the current Windows
 * user. AcquireIdTokenAsync checks the IDs, builds a public-client application wired to that
 * scoped file, and first tries a silent request for the first cached account, or the
 * operating-system account if none is cached. When MSAL needs UI and the caller allows it, it
 * falls back to an interactive prompt. On success it removes every other cached account; the
 * handled errors come back as failure results, not exceptions.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Wraps MSAL's broker-enabled public-client API. MSAL owns account/session state in its encrypted
/// user cache; this adapter only returns the ID token issued for the signed-in account.
/// </summary>
internal sealed class EntraAuthenticationClient
{
    // Silent token acquisition is bounded so a slow identity provider fails the attempt instead of
    // waiting for MSAL's much longer defaults. The interactive allowance includes the user typing their
    // password and completing required MFA; it remains bounded so a hidden/abandoned prompt cannot
    // keep the sign-in waiting indefinitely.
    private static readonly TimeSpan SilentTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Base path whose directory, file name and extension are reused to build the scoped partition
    /// files; the public ClearCache also deletes this file itself.
    /// </summary>
    private readonly string cachePath;
    /// <summary>
    /// Called only when a prompt is about to open, so it yields the handle current at that moment;
    /// zero means the prompt gets no parent window.
    /// </summary>
    private readonly Func<nint> parentWindowProvider;

    public EntraAuthenticationClient(string cachePath, Func<nint> parentWindowProvider)
    {
        this.cachePath = cachePath;
        this.parentWindowProvider = parentWindowProvider;
    }

    public async Task<EntraAuthenticationResult> AcquireIdTokenAsync(
        string tenantId,
        string clientId,
        bool forceInteractive,
        bool allowInteractiveFallback = true,
        bool selectAlternateAccount = false)
    {
        // The client ID must parse as a GUID, but the tenant only has to be non-blank, so a domain
        // name is accepted; this failure returns before any cache file is touched.
        if (string.IsNullOrWhiteSpace(tenantId) || !Guid.TryParse(clientId, out _))
        {
            return EntraAuthenticationResult.Failure("Microsoft Entra tenant and application IDs have not been delivered by the control plane.");
        }

        try
        {
            var scopedCachePath = GetScopedCachePath(tenantId, clientId);
            if (selectAlternateAccount)
            {
                // Deleting the partition before the application is built leaves GetAccountsAsync
                // with no cached account, so the previous user is not silently reused.
                ClearCache(scopedCachePath);
            }

            var application = PublicClientApplicationBuilder
                .Create(clientId)
                .WithAuthority($"https://login.microsoftonline.com/{tenantId}", validateAuthority: true)
                .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows))
                .Build();
            // This must happen before the first GetAccountsAsync, because the before-access
            // callback is what loads the encrypted file into MSAL.
            ConfigureCache(application.UserTokenCache, scopedCachePath);

            var accounts = await application.GetAccountsAsync().ConfigureAwait(false);
            // With an empty cache, OperatingSystemAccount asks the broker for the account signed
            // in to Windows.
            var account = accounts.FirstOrDefault() ?? PublicClientApplication.OperatingSystemAccount;

            AuthenticationResult result;
            try
            {
                // Throwing here sends the forced case through the same catch branch, so the
                // interactive request is built in one place.
                if (forceInteractive)
                {
                    // An explicit interactive attempt goes straight to the user-visible prompt.
                    throw new MsalUiRequiredException("interaction_required", "The VPN profile requires interactive user authentication.");
                }

                using var silentTimeout = new CancellationTokenSource(SilentTimeout);
                result = await application.AcquireTokenSilent(["User.Read"], account)
                    .ExecuteAsync(silentTimeout.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only the silent deadline reaches this handler; an exception thrown inside the
                // sibling MsalUiRequiredException catch is not caught here, which is why the
                // interactive path has its own handler.
                return EntraAuthenticationResult.Failure("Microsoft Entra did not respond to the silent sign-in request in time.");
            }
            catch (MsalUiRequiredException)
            {
                // Background reconnects pass false, so they report that sign-in is needed instead
                // of opening a window nobody asked for.
                if (!allowInteractiveFallback)
                {
                    return EntraAuthenticationResult.Failure("Microsoft Entra sign-in is required before this profile can connect automatically.");
                }

                var interactiveRequest = application.AcquireTokenInteractive(["User.Read"]);
                if (!selectAlternateAccount)
                {
                    // The account hint is left out when picking another account, so the prompt is
                    // not tied to the account just removed.
                    interactiveRequest = interactiveRequest.WithAccount(account);
                }

                if (forceInteractive || selectAlternateAccount)
                {
                    // SelectAccount shows the account picker even when a usable session exists.
                    interactiveRequest = interactiveRequest.WithPrompt(Prompt.SelectAccount);
                }

                var parentWindow = parentWindowProvider();
                if (parentWindow != IntPtr.Zero)
                {
                    interactiveRequest = interactiveRequest.WithParentActivityOrWindow(parentWindow);
                }

                using var interactiveTimeout = new CancellationTokenSource(InteractiveTimeout);
                try
                {
                    result = await interactiveRequest.ExecuteAsync(interactiveTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return EntraAuthenticationResult.Failure("The Microsoft Entra sign-in prompt did not complete in time. Try signing in again.");
                }
            }

            // The account list is read again because an interactive sign-in may have added a new
            // account. For example, if the cache held A and the user chose B, A is removed below.
            accounts = await application.GetAccountsAsync().ConfigureAwait(false);
            foreach (var cachedAccount in accounts)
            {
                // Keep exactly one active account in the local cache: every other cached account is removed.
                if (!string.Equals(cachedAccount.HomeAccountId?.Identifier, result.Account.HomeAccountId?.Identifier, StringComparison.Ordinal))
                {
                    await application.RemoveAsync(cachedAccount).ConfigureAwait(false);
                }
            }

            // A successful call with a blank ID token is still reported as a failure, so callers
            // never receive an empty token.
            return string.IsNullOrWhiteSpace(result.IdToken)
                ? EntraAuthenticationResult.Failure("Microsoft Entra did not return an identity token.")
                : EntraAuthenticationResult.Success(result.IdToken);
        }
        catch (MsalException exception) when (string.Equals(exception.ErrorCode, "authentication_canceled", StringComparison.OrdinalIgnoreCase))
        {
            return EntraAuthenticationResult.Failure("Microsoft Entra sign-in was canceled.");
        }
        catch (MsalException exception)
        {
            // Any MsalException other than a user cancel lands here, and only its error code is
            // shown.
            return EntraAuthenticationResult.Failure($"Microsoft Entra sign-in failed: {exception.ErrorCode}.");
        }
        catch (CryptographicException)
        {
            // Raised when ProtectedData.Unprotect cannot decrypt the file for this Windows user,
            // for example when the bytes are damaged.
            return EntraAuthenticationResult.Failure("The local Microsoft Entra token cache could not be opened.");
        }
        catch (IOException)
        {
            return EntraAuthenticationResult.Failure("The local Microsoft Entra token cache could not be updated.");
        }
    }

    private string GetScopedCachePath(string tenantId, string clientId)
    {
        // Isolating the cache file by tenant and application ID keeps tokens of one tenant/application
        // pair from becoming visible under another.
        var directory = Path.GetDirectoryName(cachePath)!;
        var fileName = Path.GetFileNameWithoutExtension(cachePath);
        var extension = Path.GetExtension(cachePath);
        // Example: a cache path of C:\data\msal.bin with tenant "Tenant1" becomes
        // C:\data\msal-tenant1-<lowercased client id>.bin; lowercasing maps IDs that differ only
        // in case to one file.
        return Path.Combine(directory, $"{fileName}-{tenantId.ToLowerInvariant()}-{clientId.ToLowerInvariant()}{extension}");
    }

    private static void ConfigureCache(ITokenCache tokenCache, string scopedCachePath)
    {
        tokenCache.SetBeforeAccess(arguments =>
        {
            // A missing file simply means an empty cache, such as on first sign-in or after
            // ClearCache.
            if (!File.Exists(scopedCachePath))
            {
                return;
            }

            var protectedBytes = File.ReadAllBytes(scopedCachePath);
            var serialized = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            // Passing false merges the file into whatever MSAL already holds in memory instead of
            // discarding it.
            arguments.TokenCache.DeserializeMsalV3(serialized, shouldClearExistingCache: false);
        });

        tokenCache.SetAfterAccess(arguments =>
        {
            // Skipping unchanged state avoids rewriting and re-encrypting the file on every
            // read-only access.
            if (!arguments.HasStateChanged)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(scopedCachePath)!);
            var serialized = arguments.TokenCache.SerializeMsalV3();
            var protectedBytes = ProtectedData.Protect(serialized, null, DataProtectionScope.CurrentUser);
            // The whole encrypted blob replaces the file on each write.
            File.WriteAllBytes(scopedCachePath, protectedBytes);
        });
    }

    /// <summary>
    /// Used only for alternate-account sign-in; a failed delete is ignored, so the sign-in still
    /// goes ahead with the old partition.
    /// </summary>
    private static void ClearCache(string scopedCachePath)
    {
        try
        {
            if (File.Exists(scopedCachePath))
            {
                File.Delete(scopedCachePath);
            }
        }
        catch (IOException)
        {
            // Retaining one stale cache is safer than failing the sign-in because the file could not be deleted.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Removes every scoped partition plus the base file, for example when signing out; an error
    /// part-way through leaves the remaining files in place.
    /// </summary>
    public void ClearCache()
    {
        try
        {
            var directory = Path.GetDirectoryName(cachePath)!;
            var fileName = Path.GetFileNameWithoutExtension(cachePath);
            var extension = Path.GetExtension(cachePath);
            // The pattern matches the names GetScopedCachePath produces, so partitions for every
            // tenant and application are removed.
            foreach (var partition in Directory.EnumerateFiles(directory, fileName + "-*" + extension))
            {
                File.Delete(partition);
            }

            if (File.Exists(cachePath))
            {
                File.Delete(cachePath);
            }
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Success always carries the fixed success message and a token; Failure always carries a null
/// token.
/// </summary>
internal sealed record EntraAuthenticationResult(bool Succeeded, string Message, string? IdToken)
{
    public static EntraAuthenticationResult Success(string idToken) => new(true, "Microsoft Entra sign-in succeeded.", idToken);
    public static EntraAuthenticationResult Failure(string message) => new(false, message, null);
}
