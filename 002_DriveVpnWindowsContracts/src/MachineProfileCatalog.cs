/*
 * Keeps the server-issued VPN profile catalog for a machine, with one stored state per deployment,
 * and answers per-caller authorization questions against the state of the selected deployment. The
 * constructor and SelectDeployment copy a stored CatalogState into the live fields: profiles,
 * lease, policy block, and the authority and concurrency flags. Replace updates those fields from
 * a check-in response, and Save copies them back into the per-deployment dictionary.
 * ReplaceDeployment and RemoveDeployment edit the dictionary's entries directly. Most public
 * members take the sync lock, and the private helpers assume it is already held. When a state path
 * is given, the mutating calls other than SelectDeployment rewrite the whole dictionary as schema
 * version 2 JSON through a temporary file.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Drive.Vpn.Windows.Contracts;

public sealed class MachineProfileCatalog
{
    /// <summary>
    /// Written into every saved file. The constructor treats a Catalogs-format file with any other
    /// version as unreadable.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Guards the live fields and the catalogs dictionary. A C# lock is reentrant, so
    /// ReplaceDeployment can call Replace while holding it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Null keeps everything in memory, because Save and SaveCatalogs then return without writing.
    /// </summary>
    private readonly string? statePath;

    /// <summary>
    /// Stored state for each deployment id. The selected deployment's entry is refreshed only by
    /// Save, and only while the catalog is authoritative; otherwise Save removes it.
    /// </summary>
    private Dictionary<Guid, CatalogState> catalogs = [];
    /// <summary>
    /// Guid.Empty means no deployment is selected. It is also the key under which a single-state
    /// file is loaded.
    /// </summary>
    private Guid deploymentId;
    /// <summary>
    /// Keyed by ProfileId. It is always replaced with a new dictionary and never edited in place.
    /// </summary>
    private IReadOnlyDictionary<Guid, MachineVpnProfileConfiguration> profiles = new Dictionary<Guid, MachineVpnProfileConfiguration>();
    /// <summary>
    /// MinValue means already expired, so every lease check against UtcNow fails.
    /// </summary>
    private DateTimeOffset leaseExpiresAtUtc;
    /// <summary>
    /// Any non-blank value makes TryGetAuthorizedProfile fail with this text as the error.
    /// </summary>
    private string? policyBlockReason;

    public MachineProfileCatalog(string? statePath = null, Guid? deploymentId = null)
    {
        this.statePath = statePath;
        this.deploymentId = deploymentId ?? Guid.Empty;
        // Without a readable file, the catalog starts non-authoritative and empty.
        if (statePath is null || !File.Exists(statePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(statePath);
            using var document = JsonDocument.Parse(json);
            CatalogState? snapshot;
            // A root Catalogs property marks the multi-deployment format. Otherwise the root is
            // read as a single CatalogState.
            if (document.RootElement.TryGetProperty(nameof(PersistedCatalogs.Catalogs), out _))
            {
                var persisted = JsonSerializer.Deserialize<PersistedCatalogs>(json);
                // A null result also fails here, since null differs from CurrentSchemaVersion, and
                // the thrown JsonException lands in the catch below.
                if (persisted?.SchemaVersion != CurrentSchemaVersion)
                {
                    throw new JsonException("The machine profile catalog schema is not supported.");
                }
                // The whole dictionary is kept, so entries for other deployments survive and can
                // be selected later.
                catalogs = persisted.Catalogs;
                // snapshot stays null when the selected deployment has no entry, which leaves the
                // catalog non-authoritative.
                catalogs.TryGetValue(this.deploymentId, out snapshot);
            }
            else
            {
                snapshot = JsonSerializer.Deserialize<CatalogState>(json);
                if (snapshot is not null)
                {
                    // A single-state file is adopted under the constructor's deployment id and is
                    // written in the multi-deployment format on the next save.
                    catalogs[this.deploymentId] = snapshot;
                }
            }
            if (snapshot?.IsAuthoritative != true)
            {
                return;
            }
            // A profile without Authorization makes the state authoritative but empty, with an
            // expired lease, so authorization checks fail rather than the catalog falling back to
            // non-authoritative. The policy block and concurrency flag stay unset in this case.
            if (snapshot.Profiles.Any(static profile => profile.Authorization is null))
            {
                IsAuthoritative = true;
                leaseExpiresAtUtc = DateTimeOffset.MinValue;
                return;
            }
            profiles = snapshot.Profiles.ToDictionary(static profile => profile.ProfileId);
            leaseExpiresAtUtc = snapshot.LeaseExpiresAtUtc;
            policyBlockReason = snapshot.PolicyBlockReason;
            AllowConcurrentVpnConnections = snapshot.AllowConcurrentVpnConnections;
            IsAuthoritative = true;
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // An unreadable or unsupported file gives the same result: authoritative, no profiles,
            // expired lease. Exception types other than IO and JSON errors are not caught here.
            IsAuthoritative = true;
            leaseExpiresAtUtc = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Read without taking the lock.
    /// </summary>
    public bool IsAuthoritative { get; private set; }
    public bool AllowConcurrentVpnConnections { get; private set; }
    /// <summary>
    /// Returns one entry per profile, ordered by display name. WireGuard fields are null, and lists
    /// empty, when a profile has no WireGuard settings yet.
    /// </summary>
    public IReadOnlyList<ClientProfileInformation> GetClientProfileInformation()
    {
        lock (sync)
        {
            return [.. profiles.Values.OrderBy(static profile => profile.DisplayName)
                .Select(static profile => new ClientProfileInformation(profile.ProfileId, profile.DisplayName,
                    profile.ExecutionScope, profile.ConnectionTrigger, profile.AutoConnect, profile.ProvisioningState,
                    profile.WireGuard?.EndpointHost, profile.WireGuard?.EndpointPort,
                    profile.WireGuard?.InterfaceAddresses ?? Array.Empty<string>(),
                    profile.WireGuard?.DnsServers ?? Array.Empty<string>(),
                    profile.WireGuard?.AllowedIps ?? Array.Empty<string>(),
                    profile.WireGuard?.DnsSearchDomains ?? Array.Empty<string>(),
                    profile.WireGuard?.Mtu))];
        }
    }
    public DateTimeOffset AuthoritativeLeaseExpiresAtUtc
    {
        get { lock (sync) { return leaseExpiresAtUtc; } }
    }
    /// <summary>
    /// Guid.Empty is reported as null.
    /// </summary>
    public Guid? DeploymentId => deploymentId == Guid.Empty ? null : deploymentId;

    /// <summary>
    /// Builds a detached catalog holding only the target deployment's state. It has no state path,
    /// so its saves never touch the file. For the selected authoritative deployment the live fields
    /// are used, so unsaved changes are included; otherwise the stored entry is used, if there is
    /// one.
    /// </summary>
    public MachineProfileCatalog CreateDeploymentSnapshot(Guid targetDeploymentId)
    {
        lock (sync)
        {
            var result = new MachineProfileCatalog();
            var snapshot = targetDeploymentId == deploymentId && IsAuthoritative
                ? new CatalogState(true, leaseExpiresAtUtc, [.. profiles.Values], policyBlockReason, AllowConcurrentVpnConnections)
                : catalogs.GetValueOrDefault(targetDeploymentId);
            if (snapshot is not null)
            {
                // Serializing and then deserializing makes a deep copy, so the snapshot shares no
                // profile objects with this catalog.
                result.catalogs[targetDeploymentId] = JsonSerializer.Deserialize<CatalogState>(
                    JsonSerializer.Serialize(snapshot))!;
            }
            // Loads the copied entry into the new catalog's live fields with the same checks used
            // here. With no entry, the new catalog stays non-authoritative.
            result.SelectDeployment(targetDeploymentId);
            return result;
        }
    }

    /// <summary>
    /// Builds a diagnostic line. The caller-permission flag checks only profile membership and the
    /// caller's SID, not lease expiry or the policy block, and the block reason text itself is not
    /// included.
    /// </summary>
    public string DescribeAuthorization(string callerSecurityIdentifier, Guid? profileId)
    {
        lock (sync)
        {
            var profileExists = profileId is not null && profiles.ContainsKey(profileId.Value);
            var callerAllowed = profileExists &&
                IsAuthorizedUserProfile(profiles[profileId!.Value], callerSecurityIdentifier);
            return $"Catalog authoritative: {IsAuthoritative}; catalog lease: {leaseExpiresAtUtc:O}; " +
                $"active profile in catalog: {profileExists}; calling Windows account permitted: {callerAllowed}; " +
                $"policy block present: {!string.IsNullOrWhiteSpace(policyBlockReason)}";
        }
    }

    /// <summary>
    /// Resets the live fields first, so a missing or non-authoritative entry leaves the catalog
    /// empty and non-authoritative. Nothing is saved.
    /// </summary>
    public void SelectDeployment(Guid? selectedDeploymentId)
    {
        lock (sync)
        {
            deploymentId = selectedDeploymentId ?? Guid.Empty;
            profiles = new Dictionary<Guid, MachineVpnProfileConfiguration>();
            leaseExpiresAtUtc = DateTimeOffset.MinValue;
            policyBlockReason = null;
            IsAuthoritative = false;
            AllowConcurrentVpnConnections = false;
            if (!catalogs.TryGetValue(deploymentId, out var snapshot) || !snapshot.IsAuthoritative)
            {
                return;
            }
            // Unlike the constructor, this takes the concurrency flag even when the entry is then
            // rejected for a profile that lacks Authorization.
            AllowConcurrentVpnConnections = snapshot.AllowConcurrentVpnConnections;
            if (snapshot.Profiles.Any(static profile => profile.Authorization is null))
            {
                IsAuthoritative = true;
                return;
            }
            profiles = snapshot.Profiles.ToDictionary(static profile => profile.ProfileId);
            leaseExpiresAtUtc = snapshot.LeaseExpiresAtUtc;
            policyBlockReason = snapshot.PolicyBlockReason;
            IsAuthoritative = true;
        }
    }

    /// <summary>
    /// The parameter shadows the field, so this.deploymentId is the selected deployment. Removing a
    /// non-selected deployment only rewrites the file; removing the selected one also clears the
    /// live state and leaves no deployment selected.
    /// </summary>
    public void RemoveDeployment(Guid deploymentId)
    {
        lock (sync)
        {
            catalogs.Remove(deploymentId);
            if (this.deploymentId != deploymentId)
            {
                SaveCatalogs();
                return;
            }
            this.deploymentId = Guid.Empty;
            profiles = new Dictionary<Guid, MachineVpnProfileConfiguration>();
            leaseExpiresAtUtc = DateTimeOffset.MinValue;
            policyBlockReason = null;
            IsAuthoritative = false;
            AllowConcurrentVpnConnections = false;
            SaveCatalogs();
        }
    }

    /// <summary>
    /// Applies a check-in response to the selected deployment. A non-authoritative response cannot
    /// overwrite authoritative state. A non-authoritative response on a non-authoritative catalog
    /// replaces the live fields, but Save then drops the stored entry, so that state lives only in
    /// memory.
    /// </summary>
    public void Replace(MachineControlCheckInResponse response)
    {
        lock (sync)
        {
            if (IsAuthoritative && !response.ProfileCatalogAuthoritative) { return; }
            if (response.ProfileCatalogAuthoritative)
            {
                // Same rule as at load: any profile lacking Authorization empties the catalog and
                // expires the lease. The policy block and concurrency flag are left as they were.
                if (response.Profiles.Any(static profile => profile.Authorization is null))
                {
                    IsAuthoritative = true;
                    leaseExpiresAtUtc = DateTimeOffset.MinValue;
                    profiles = new Dictionary<Guid, MachineVpnProfileConfiguration>();
                    Save();
                    return;
                }
            }
            profiles = response.Profiles.ToDictionary(static profile => profile.ProfileId);
            leaseExpiresAtUtc = response.LeaseExpiresAtUtc;
            // Blank reasons become null so they do not count as a block.
            policyBlockReason = string.IsNullOrWhiteSpace(response.PolicyBlockReason) ? null : response.PolicyBlockReason;
            IsAuthoritative = response.ProfileCatalogAuthoritative;
            // Concurrent connections are allowed only if the server allows them and does not
            // require exclusive enrollment. For example, allow true with exclusive true gives
            // false.
            AllowConcurrentVpnConnections = response.AllowConcurrentVpnConnections &&
                !response.RequireExclusiveEnrollment;
            Save();
        }
    }

    /// <summary>
    /// A response for the selected deployment goes through Replace so the live fields change. Other
    /// deployments only have their stored entry updated.
    /// </summary>
    public void ReplaceDeployment(Guid target, MachineControlCheckInResponse response)
    {
        lock (sync)
        {
            if (target == deploymentId)
            {
                Replace(response);
                return;
            }
            // As in Replace, a non-authoritative response never replaces an authoritative entry.
            if (!response.ProfileCatalogAuthoritative &&
                catalogs.TryGetValue(target, out var stored) && stored.IsAuthoritative) { return; }
            // Otherwise deployments that are not selected store the response as received. The
            // Authorization check is applied only when SelectDeployment loads the entry.
            catalogs[target] = new CatalogState(
                response.ProfileCatalogAuthoritative,
                response.LeaseExpiresAtUtc,
                response.Profiles,
                response.PolicyBlockReason,
                response.AllowConcurrentVpnConnections && !response.RequireExclusiveEnrollment);
            SaveCatalogs();
        }
    }

    /// <summary>
    /// Exact, case-sensitive comparison of the server's registered key with the local one.
    /// </summary>
    public static bool ConfirmsPendingMachineBinding(MachineControlCheckInResponse response, string publicKey) =>
        string.Equals(response.RegisteredMachineManagementPublicKey, publicKey, StringComparison.Ordinal);

    /// <summary>
    /// Empties the live catalog and, through Save, drops the selected deployment's stored entry.
    /// The selected deployment and the concurrency flag are left unchanged.
    /// </summary>
    public void Clear()
    {
        lock (sync)
        {
            profiles = new Dictionary<Guid, MachineVpnProfileConfiguration>();
            leaseExpiresAtUtc = DateTimeOffset.MinValue;
            policyBlockReason = null;
            IsAuthoritative = false;
            Save();
        }
    }

    /// <summary>
    /// Returns the caller's profile ids in Guid order. It checks only membership and the caller's
    /// SID, not authority, lease or policy block.
    /// </summary>
    public IReadOnlyList<Guid> AuthorizedProfileIds(string callerSecurityIdentifier)
    {
        lock (sync)
        {
            return profiles.Values
                .Where(profile => IsAuthorizedUserProfile(profile, callerSecurityIdentifier))
                .Select(static profile => profile.ProfileId)
                .Order()
                .ToArray();
        }
    }

    public IReadOnlyList<Guid> AssignedProfileIds(IEnumerable<Guid> requestedProfileIds)
    {
        lock (sync)
        {
            // Keeps the requested ids present in the catalog, removes duplicates and sorts. For
            // example, B, A, B and an unknown X give A, B.
            return [.. requestedProfileIds.Where(profiles.ContainsKey).Distinct().Order()];
        }
    }

    public bool HasAuthorizedUserProfile(string callerSecurityIdentifier)
    {
        lock (sync)
        {
            // Requires authority and an unexpired lease but does not consult the policy block.
            return IsAuthoritative && leaseExpiresAtUtc > DateTimeOffset.UtcNow && profiles.Values.Any(profile => IsAuthorizedUserProfile(profile, callerSecurityIdentifier));
        }
    }

    /// <summary>
    /// Does not depend on the caller. Returns true when the profile is issued, has WireGuard
    /// settings and grants access to someone: any signed-in user, pre-logon, administrators, or at
    /// least one listed SID. The policy block is not consulted.
    /// </summary>
    public bool CanKeepActiveProfile(Guid profileId)
    {
        lock (sync)
        {
            return IsAuthoritative && leaseExpiresAtUtc > DateTimeOffset.UtcNow &&
                profiles.TryGetValue(profileId, out var profile) &&
                string.Equals(profile.ProvisioningState, "Issued", StringComparison.Ordinal) &&
                profile.WireGuard is not null &&
                (profile.Authorization?.AllowAnySignedInUser == true ||
                    profile.Authorization?.AllowPreLogon == true ||
                    profile.Authorization?.AllowAdministrator == true ||
                    profile.Authorization?.AuthorizedWindowsSecurityIdentifiers.Count > 0);
        }
    }

    /// <summary>
    /// Pre-logon access skips the caller check. It needs authority, an unexpired lease, no policy
    /// block, AllowPreLogon, and an issued profile with WireGuard settings. On failure the out
    /// value is null.
    /// </summary>
    public bool TryGetLeasedPreLogonProfile(Guid profileId, out MachineVpnProfileConfiguration profile)
    {
        lock (sync)
        {
            profile = null!;
            if (!IsAuthoritative || leaseExpiresAtUtc <= DateTimeOffset.UtcNow ||
                !string.IsNullOrWhiteSpace(policyBlockReason) ||
                !profiles.TryGetValue(profileId, out var candidate) ||
                candidate.Authorization?.AllowPreLogon != true ||
                candidate.ProvisioningState != "Issued" ||
                candidate.WireGuard is null)
            {
                return false;
            }
            profile = candidate;
            return true;
        }
    }

    /// <summary>
    /// The lease is copied out before any check, so callers receive it even when authorization
    /// fails.
    /// </summary>
    public bool TryAuthorizeActivation(
        string callerSecurityIdentifier,
        Guid? profileId,
        out MachineVpnProfileConfiguration profile,
        out DateTimeOffset leaseExpiresAtUtc,
        out string error)
    {
        lock (sync)
        {
            leaseExpiresAtUtc = this.leaseExpiresAtUtc;
            if (!TryGetAuthorizedProfile(callerSecurityIdentifier, profileId, out profile, out error))
            {
                return false;
            }
            if (!string.Equals(profile.ProvisioningState, "Issued", StringComparison.Ordinal) ||
                profile.WireGuard is null)
            {
                error = "The server has not issued this VPN profile.";
                return false;
            }
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets the error: caller authorization,
    /// local connect permission, the active profile's switch-away permission, identity
    /// reverification, then issuance.
    /// </summary>
    public bool AuthorizeLocalActivation(
        string callerSecurityIdentifier,
        Guid? profileId,
        Guid? activeProfileId,
        out MachineVpnProfileConfiguration profile,
        out DateTimeOffset leaseExpiresAtUtc,
        out string error)
    {
        lock (sync)
        {
            leaseExpiresAtUtc = this.leaseExpiresAtUtc;
            if (!TryGetAuthorizedProfile(callerSecurityIdentifier, profileId, out profile, out error))
            {
                return false;
            }
            if (profile.Authorization?.AllowLocalConnect != true)
            {
                error = "This VPN profile does not allow local user connection control.";
                return false;
            }
            // The switch-away check applies only when a different profile is active and that
            // profile is still in the catalog. An active id not found here passes this check.
            if (activeProfileId is { } activeId && activeId != profile.ProfileId &&
                profiles.TryGetValue(activeId, out var activeProfile) &&
                activeProfile.Authorization?.AllowLocalSwitchAway != true)
            {
                error = "The active VPN profile does not allow users to switch away locally.";
                return false;
            }
            // A due time equal to now already counts as due.
            if (profile.Authorization?.ReverificationDueAtUtc is { } reverificationDueAtUtc &&
                reverificationDueAtUtc <= DateTimeOffset.UtcNow)
            {
                error = "Identity reverification is required before this VPN profile can be activated.";
                return false;
            }
            if (!string.Equals(profile.ProvisioningState, "Issued", StringComparison.Ordinal) ||
                profile.WireGuard is null)
            {
                error = "The server has not issued this VPN profile.";
                return false;
            }
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Allowed only for a caller authorized for the profile, and only when the profile's
    /// Authorization sets AllowLocalDisconnect.
    /// </summary>
    public bool AuthorizeLocalDisconnect(string callerSecurityIdentifier, Guid profileId, out string error)
    {
        lock (sync)
        {
            if (!TryGetAuthorizedProfile(callerSecurityIdentifier, profileId, out var profile, out error))
            {
                return false;
            }
            if (profile.Authorization?.AllowLocalDisconnect == true)
            {
                error = string.Empty;
                return true;
            }
            error = "The active VPN profile does not allow local user disconnect.";
            return false;
        }
    }

    public bool AuthorizeProfileOperation(
        string callerSecurityIdentifier,
        Guid? profileId,
        DateTimeOffset? requestedLease,
        out string error)
    {
        lock (sync)
        {
            if (!TryGetAuthorizedProfile(callerSecurityIdentifier, profileId, out _, out error))
            {
                return false;
            }
            // A null requested lease skips this check. A given lease must lie in the future and
            // within the catalog lease.
            if (requestedLease is DateTimeOffset lease &&
                (lease <= DateTimeOffset.UtcNow || lease > leaseExpiresAtUtc))
            {
                error = "The requested tunnel lease is outside the server-issued authorization lease.";
                return false;
            }
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Shared first stage for the Authorize methods, run with sync already held. The order of
    /// checks decides which error the caller sees: authority, then policy block (whose text becomes
    /// the error), then lease, then profile membership and caller SID. A lease equal to now counts
    /// as expired.
    /// </summary>
    private bool TryGetAuthorizedProfile(string callerSecurityIdentifier, Guid? profileId, out MachineVpnProfileConfiguration profile, out string error)
    {
        profile = null!;
        if (!IsAuthoritative)
        {
            error = "The machine profile catalog is not authoritative.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(policyBlockReason))
        {
            error = policyBlockReason;
            return false;
        }
        if (leaseExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            error = "The machine profile catalog lease has expired.";
            return false;
        }
        if (profileId is null || !profiles.TryGetValue(profileId.Value, out var candidate) || !IsAuthorizedUserProfile(candidate, callerSecurityIdentifier))
        {
            error = "This Windows user is not authorized for the requested VPN profile.";
            return false;
        }
        profile = candidate;
        error = string.Empty;
        return true;
    }

    public bool AuthorizeConnect(string callerSecurityIdentifier, TunnelServiceRequest request, out string error)
    {
        lock (sync)
        {
            if (!TryGetAuthorizedProfile(callerSecurityIdentifier, request.ProfileId, out var profile, out error))
            {
                return false;
            }
            // User tunnel requests must not be pre-logon and must carry both a configuration and a
            // lease.
            if (request.PreLogon || request.Configuration is null ||
                request.EnablementLeaseExpiresAtUtc is not DateTimeOffset)
            {
                error = "The user tunnel request is incomplete or has an invalid execution scope.";
                return false;
            }
            if (!string.Equals(profile.ProvisioningState, "Issued", StringComparison.Ordinal) ||
                profile.WireGuard is null)
            {
                error = "The server has not issued this VPN profile.";
                return false;
            }
            // The revision must match exactly. The WireGuard settings are compared by their JSON
            // serialization, so any differing value rejects the request.
            if (!string.Equals(
                    profile.TunnelConfigurationRevision,
                    request.TunnelConfigurationRevision,
                    StringComparison.Ordinal) ||
                JsonSerializer.Serialize(profile.WireGuard) != JsonSerializer.Serialize(request.Configuration))
            {
                error = "The requested tunnel configuration does not match the server-issued profile catalog.";
                return false;
            }
            // The requested lease must lie in the future and within the catalog lease.
            if (request.EnablementLeaseExpiresAtUtc is not { } requestedLease ||
                requestedLease <= DateTimeOffset.UtcNow || requestedLease > leaseExpiresAtUtc)
            {
                error = "The requested tunnel lease is outside the server-issued authorization lease.";
                return false;
            }
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// A null Authorization authorizes nobody. SIDs match case-insensitively. Pre-logon and
    /// administrator grants do not count here.
    /// </summary>
    private static bool IsAuthorizedUserProfile(MachineVpnProfileConfiguration profile, string callerSecurityIdentifier)
    {
        return profile.Authorization?.AllowAnySignedInUser == true ||
            profile.Authorization?.AuthorizedWindowsSecurityIdentifiers.Contains(
                callerSecurityIdentifier,
                StringComparer.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Must run with sync held. When authoritative, copies the live state into the selected
    /// deployment's entry, with profiles sorted by id so output order does not depend on dictionary
    /// order. Otherwise removes the entry. Then rewrites the file.
    /// </summary>
    private void Save()
    {
        if (IsAuthoritative)
        {
            catalogs[deploymentId] = new CatalogState(true, leaseExpiresAtUtc,
                profiles.Values.OrderBy(static profile => profile.ProfileId).ToArray(), policyBlockReason,
                AllowConcurrentVpnConnections);
        }
        else
        {
            catalogs.Remove(deploymentId);
        }
        if (statePath is null) { return; }
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        // Writing to a temporary file first and then moving it means an interrupted write leaves
        // the previous state file in place.
        var temporaryPath = statePath + ".tmp";
        WriteCatalogs(temporaryPath);
        File.Move(temporaryPath, statePath, overwrite: true);
    }

    /// <summary>
    /// Writes the dictionary as it stands, without copying the live fields into it. It is used when
    /// only other entries changed or the selected entry was removed.
    /// </summary>
    private void SaveCatalogs()
    {
        if (statePath is null)
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        var temporaryPath = statePath + ".tmp";
        WriteCatalogs(temporaryPath);
        File.Move(temporaryPath, statePath, overwrite: true);
    }

    /// <summary>
    /// Always writes the full multi-deployment format at the current schema version.
    /// </summary>
    private void WriteCatalogs(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(new PersistedCatalogs(CurrentSchemaVersion, catalogs)));

    /// <summary>
    /// The saved top-level shape. Its Catalogs property name is what the constructor looks for to
    /// tell the two formats apart.
    /// </summary>
    private sealed record PersistedCatalogs(
        int SchemaVersion,
        Dictionary<Guid, CatalogState> Catalogs);

    /// <summary>
    /// The stored state of one deployment, and also the root of a single-state file. The optional
    /// members take their defaults when absent from the JSON.
    /// </summary>
    private sealed record CatalogState(
        bool IsAuthoritative,
        DateTimeOffset LeaseExpiresAtUtc,
        IReadOnlyList<MachineVpnProfileConfiguration> Profiles,
        string? PolicyBlockReason = null,
        bool AllowConcurrentVpnConnections = false);
}
