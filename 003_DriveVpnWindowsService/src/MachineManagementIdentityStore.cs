/*
 * Keeps the machine's organization enrollments in one JSON catalog in the key store's state
 * directory, with at most one enrollment marked active and mirrored in the state field that the
 * single-enrollment members read. Each mutation takes stateLock and changes the in-memory catalog.
 * SaveAsync then reconciles update governance, validates the catalog and writes all of it. Several
 * paths snapshot the catalog or its governance as JSON first and restore that snapshot if anything
 * throws. Each enrollment holds a DPAPI machine-protected P-256 key that signs check-ins, user
 * session proofs and removal requests. If loading fails, the error is kept, IsConfigured and
 * SaveAsync throw, and the file stays untouched until RefreshConfigurationFromDiskAsync loads it
 * successfully.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineManagementIdentityStore
{
    /// <summary>
    /// ValidateCatalog rejects any loaded or saved catalog whose SchemaVersion differs from this
    /// value. A file with no SchemaVersion property keeps the property initializer's value and
    /// passes.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Set once when the type is initialized, so every instance reports the same start time.
    /// CreateCheckInRequest writes it over the governance report's own value on each check-in.
    /// </summary>
    private static readonly DateTimeOffset ServiceStartedAtUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Sent unchanged as the capability list in every check-in request.
    /// </summary>
    private static readonly IReadOnlyList<string> ClientCapabilities =
    [
        MachineControlProtocol.Capabilities.MachineIdentityPromotion,
        MachineControlProtocol.Capabilities.MachineProfileControl,
        MachineControlProtocol.Capabilities.ForegroundSessionReporting,
        MachineControlProtocol.Capabilities.AuthoritativeProfileCatalog,
        MachineControlProtocol.Capabilities.EffectiveProfileAuthorization
    ];
    /// <summary>
    /// In this class only its StateDirectory is read, to place the catalog file.
    /// </summary>
    private readonly MachineWireGuardKeyStore keyStore;
    private readonly string statePath;
    /// <summary>
    /// Supplies the protocol version put into each check-in for a given enrollment id.
    /// </summary>
    private readonly DeploymentIdentityContinuityVerifier deploymentIdentityVerifier;
    /// <summary>
    /// Its current value is passed to SharedReport, both for check-ins and for
    /// GetSharedUpdateAsync.
    /// </summary>
    private readonly ClientUpdateActivityStore updateActivity;
    /// <summary>
    /// Holds every enrollment plus the update governance state. It is replaced as a whole on load,
    /// clear and rollback.
    /// </summary>
    private MachineControlCatalog catalog;
    /// <summary>
    /// The active enrollment. It is the same object as the catalog entry whose id equals
    /// ActiveEnrollmentId, or a detached blank state when there is none; edits to that blank state
    /// are never saved.
    /// </summary>
    private MachineControlState state;
    /// <summary>
    /// Non-null after a failed constructor load. While it is set, IsConfigured and SaveAsync throw,
    /// so unreadable data is never overwritten.
    /// </summary>
    private Exception? loadFailure;
    /// <summary>
    /// One-slot semaphore guarding catalog and state. It is not reentrant, so code holding it may
    /// call only the private helpers, never another locking public member.
    /// </summary>
    private readonly SemaphoreSlim stateLock = new(1, 1);

    public MachineManagementIdentityStore(
        MachineWireGuardKeyStore keyStore,
        DeploymentIdentityContinuityVerifier deploymentIdentityVerifier,
        ClientUpdateActivityStore updateActivity)
    {
        this.keyStore = keyStore;
        this.deploymentIdentityVerifier = deploymentIdentityVerifier;
        this.updateActivity = updateActivity;
        // ClearAsync deletes this path along with the same path carrying the .bak and .legacy
        // suffixes.
        statePath = Path.Combine(keyStore.StateDirectory, "machine-control.json");
        try
        {
            // May also rewrite a single-enrollment file into catalog form before returning.
            catalog = LoadCatalog(statePath);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or JsonException or IOException
                  or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only the listed exception types land here; any other escapes the constructor. The
            // kept exception blocks SaveAsync, so the empty catalog below is never written over
            // the file.
            loadFailure = exception;
            catalog = new MachineControlCatalog();
        }
        // After a failed or empty load this is a detached blank state.
        state = GetActiveEnrollment(catalog);
        if (loadFailure is null)
        {
            // Reconcile once before exposing a catalog.
            ReconcileUpdateGovernance();
        }
    }

    /// <summary>
    /// Throws instead of returning false while a load failure is pending. This keeps callers from
    /// treating unreadable data as a machine that was never enrolled.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            if (loadFailure is not null)
            {
                throw new InvalidOperationException(
                    "Machine enrollment could not be loaded. Administrator recovery is required; enrollment data has been preserved.",
                    loadFailure);
            }

            // True only when the active enrollment has all four of server, device id, protected
            // private key and public key. Pending binding does not affect the result.
            return !string.IsNullOrWhiteSpace(state.ServerAddress) &&
                   !string.IsNullOrWhiteSpace(state.DeviceIdentifier) &&
                   !string.IsNullOrWhiteSpace(state.ProtectedPrivateKey) &&
                   !string.IsNullOrWhiteSpace(state.PublicKey);
        }
    }

    /// <summary>
    /// These accessors read state without taking stateLock and return an empty string in place of
    /// null.
    /// </summary>
    public string ServerAddress => state.ServerAddress ?? string.Empty;

    /// <summary>
    /// A blank enrollment id, as in the detached state used when nothing is active, is reported as
    /// null.
    /// </summary>
    public Guid? ActiveEnrollmentId => state.EnrollmentId == Guid.Empty ? null : state.EnrollmentId;

    public Guid? DeploymentId => state.DeploymentId;

    public string OrganizationName => state.OrganizationName ?? string.Empty;

    public string DeviceIdentifier => state.DeviceIdentifier ?? string.Empty;

    public string PublicKey => state.PublicKey ?? string.Empty;

    public bool IsBindingPending => state.BindingPending;

    /// <summary>
    /// Projects every enrollment into a summary and marks the active one. The list is ordered by
    /// organization name, then server address, case-insensitively; removal uses the same order to
    /// choose a new active enrollment.
    /// </summary>
    public IReadOnlyList<MachineEnrollmentSummary> GetEnrollments()
    {
        // Blocking wait, unlike the async members, but it still serializes with them on the same
        // semaphore.
        stateLock.Wait();
        try
        {
            return catalog.Enrollments
                .Select(item => new MachineEnrollmentSummary(
                    item.EnrollmentId,
                    item.DeploymentId,
                    item.OrganizationName ?? string.Empty,
                    item.ServerAddress ?? string.Empty,
                    item.DeviceIdentifier ?? string.Empty,
                    item.EnrollmentId == catalog.ActiveEnrollmentId,
                    item.BindingPending,
                    item.LastCheckInAtUtc,
                    item.LastError,
                    item.ReadyProfileCount,
                    item.AuthoritativeProfileCatalog,
                    item.HasAutomaticProfile,
                    item.RequireExclusiveEnrollment))
                .OrderBy(item => item.OrganizationName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.ServerAddress, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Returns only fully configured enrollments, in catalog order, each with its deployment
    /// signing key and an active flag.
    /// </summary>
    public async Task<IReadOnlyList<MachineControlEnrollmentContext>> GetEnrollmentContextsAsync(
        CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            // The filter guarantees ServerAddress is non-blank, which is why the projection can
            // use it with the null-forgiving operator.
            return catalog.Enrollments
                .Where(IsConfiguredEnrollment)
                .Select(item => new MachineControlEnrollmentContext(
                    item.EnrollmentId,
                    item.DeploymentId,
                    item.ServerAddress!,
                    item.DeploymentSigningPublicKey,
                    item.EnrollmentId == catalog.ActiveEnrollmentId))
                .ToList();
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Reduces the address to its scheme and authority, dropping path and query, before comparing
    /// case-insensitively. This matches how ConfigureAsync stores server addresses. An address that
    /// is not an absolute URI returns false without locking.
    /// </summary>
    public bool HasEnrollmentForServer(string serverAddress)
    {
        if (!Uri.TryCreate(serverAddress, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var normalized = uri.GetLeftPart(UriPartial.Authority);
        stateLock.Wait();
        try
        {
            return catalog.Enrollments.Any(item => string.Equals(
                item.ServerAddress,
                normalized,
                StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Selects by deployment id, not enrollment id, so an enrollment without a deployment id can
    /// never match. SingleOrDefault throws if two entries share the deployment id. The catalog is
    /// saved before the lock is released.
    /// </summary>
    public async Task SelectEnrollmentAsync(Guid deploymentId, CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var selected = catalog.Enrollments.SingleOrDefault(item => item.DeploymentId == deploymentId)
                ?? throw new InvalidOperationException("The requested organization enrollment does not exist.");
            // Setting both the catalog pointer and state keeps them naming the same object.
            catalog.ActiveEnrollmentId = selected.EnrollmentId;
            state = selected;
            await SaveAsync(cancellationToken);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Returns the deployment id of whatever is active after removal. That is the unchanged active
    /// enrollment if another entry was removed, or the next entry in name order if the active one
    /// was removed. It is null if nothing remains or the new active entry has no deployment id.
    /// </summary>
    public async Task<Guid?> RemoveEnrollmentAsync(Guid deploymentId, CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var removed = catalog.Enrollments.SingleOrDefault(item => item.DeploymentId == deploymentId)
                ?? throw new InvalidOperationException("The requested organization enrollment does not exist.");
            catalog.Enrollments.Remove(removed);
            if (catalog.ActiveEnrollmentId == removed.EnrollmentId)
            {
                // Example: removing the active 'Gamma' while 'beta' and 'Alpha' remain makes
                // 'Alpha' active, because the ordinal case-insensitive sort puts it first. Ties
                // fall back to server address.
                var next = catalog.Enrollments
                    .OrderBy(item => item.OrganizationName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.ServerAddress, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                catalog.ActiveEnrollmentId = next?.EnrollmentId;
                // With no enrollments left, state becomes a detached blank and the saved catalog
                // has no active id, which ValidateCatalog accepts for an empty list.
                state = next ?? new MachineControlState();
            }
            await SaveAsync(cancellationToken);
            return state.DeploymentId;
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Removes by enrollment id and reports the outcome instead of throwing. A missing id, or the
    /// active id when onlyIfInactive is set, returns false with no removed deployment plus the
    /// current active deployment, and nothing is saved.
    /// </summary>
    public async Task<MachineEnrollmentRemovalResult> RemoveEnrollmentByIdAsync(
        Guid enrollmentId,
        bool onlyIfInactive,
        CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var removed = catalog.Enrollments.SingleOrDefault(item => item.EnrollmentId == enrollmentId);
            if (removed is null || (onlyIfInactive && catalog.ActiveEnrollmentId == enrollmentId))
            {
                return new MachineEnrollmentRemovalResult(false, null, state.DeploymentId);
            }

            catalog.Enrollments.Remove(removed);
            if (catalog.ActiveEnrollmentId == removed.EnrollmentId)
            {
                var next = catalog.Enrollments
                    .OrderBy(item => item.OrganizationName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.ServerAddress, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                catalog.ActiveEnrollmentId = next?.EnrollmentId;
                state = next ?? new MachineControlState();
            }
            await SaveAsync(cancellationToken);
            // The second value is the removed entry's deployment id; the third is the deployment
            // active after any reselection.
            return new MachineEnrollmentRemovalResult(
                true, removed.DeploymentId, state.DeploymentId);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// If LoadCatalog throws, the exception propagates before any field is assigned, so the old
    /// catalog, state and load failure all remain. Governance is not reconciled here; the next
    /// SaveAsync does it.
    /// </summary>
    public async Task<bool> RefreshConfigurationFromDiskAsync(CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            // Disk is authoritative. This refresh also clears a historical load
            // failure.
            catalog = LoadCatalog(statePath);
            state = GetActiveEnrollment(catalog);
            loadFailure = null;
            // loadFailure was cleared just above, so IsConfigured reports the loaded state here
            // instead of throwing.
            return IsConfigured;
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Empties memory and deletes the catalog file together with its .bak and .legacy companions.
    /// I/O and access errors are ignored on each delete, so one failed delete does not stop the
    /// others. loadFailure is left as it was, and nothing is saved afterwards.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            catalog = new MachineControlCatalog();
            state = new MachineControlState();
            try { File.Delete(statePath + ".bak"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { File.Delete(statePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { File.Delete(GetLegacyBackupPath(statePath)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// True only when the active enrollment is configured, already bound, on the same server
    /// authority and has exactly the same device identifier (case-sensitive). An unparsable address
    /// returns false before IsConfigured is read. Otherwise IsConfigured throws while a load
    /// failure is pending.
    /// </summary>
    public bool IsPinnedTo(MachineControlConfiguration configuration)
    {
        if (!Uri.TryCreate(configuration.ServerAddress, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var serverAddress = uri.GetLeftPart(UriPartial.Authority);
        return IsConfigured &&
               !state.BindingPending &&
               string.Equals(state.ServerAddress, serverAddress, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(state.DeviceIdentifier, configuration.DeviceIdentifier, StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds or updates the enrollment for the configured server or deployment, makes it active and
    /// returns its management public key. The key is created once and kept; a new enrollment or a
    /// changed device identifier waits for binding again.
    /// </summary>
    public async Task<string> ConfigureAsync(MachineControlConfiguration configuration, CancellationToken cancellationToken)
    {
        // Both checks run before the lock, so an unparsable address or a blank device identifier
        // is refused without touching state.
        if (!Uri.TryCreate(configuration.ServerAddress, UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(configuration.DeviceIdentifier))
        {
            throw new InvalidOperationException("A server address and a device identifier are required.");
        }
        // A token is optional, but when present it must be exactly 64 hexadecimal characters.
        if (configuration.BootstrapToken is not null && !IsBootstrapToken(configuration.BootstrapToken))
        {
            throw new InvalidOperationException("The machine-control bootstrap proof is invalid.");
        }

        var serverAddress = uri.GetLeftPart(UriPartial.Authority);
        await stateLock.WaitAsync(cancellationToken);
        // Snapshot of the catalog as JSON, taken under the lock, so the catch block can restore
        // memory to it if any later step throws.
        var previousCatalog = JsonSerializer.Serialize(catalog);
        try
        {
            // Matches an existing enrollment by server authority or by the supplied deployment id,
            // whichever entry comes first. Example: a new server address with a known deployment
            // id reuses that deployment's entry and moves it to the new server a few lines below.
            var existing = catalog.Enrollments.FirstOrDefault(item =>
                string.Equals(item.ServerAddress, serverAddress, StringComparison.OrdinalIgnoreCase) ||
                (configuration.DeploymentId is { } deploymentId && item.DeploymentId == deploymentId));
            // A new entry gets a fresh enrollment id here, so ValidateCatalog's non-empty id rule
            // holds on save.
            state = existing ?? new MachineControlState { EnrollmentId = Guid.NewGuid() };
            // Runs before a new entry is added. A deployment mismatch on an existing entry throws
            // here, and the snapshot restore undoes the state assignment above.
            ApplyDeploymentMetadata(configuration);
            if (existing is null)
            {
                catalog.Enrollments.Add(state);
            }
            catalog.ActiveEnrollmentId = state.EnrollmentId;
            // Binding becomes pending for a new entry or a changed device id. An unchanged
            // reconfigure keeps its current binding status, and nothing here clears it. This
            // comparison must come before the DeviceIdentifier assignment below.
            if (existing is null || !string.Equals(state.DeviceIdentifier, configuration.DeviceIdentifier, StringComparison.Ordinal))
            {
                state.BindingPending = true;
            }
            state.ServerAddress = serverAddress;
            state.DeviceIdentifier = configuration.DeviceIdentifier;
            // A key pair is generated only when one is missing, so reconfiguring keeps the same
            // management key. The PKCS#8 private key is protected with DPAPI at machine scope: any
            // account on this machine can unprotect it, but another machine cannot.
            if (string.IsNullOrWhiteSpace(state.ProtectedPrivateKey) || string.IsNullOrWhiteSpace(state.PublicKey))
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                state.ProtectedPrivateKey = Convert.ToBase64String(ProtectedData.Protect(
                    key.ExportPkcs8PrivateKey(), null, DataProtectionScope.LocalMachine));
                state.PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            }
            // A token for an already bound enrollment is dropped, as RefreshBootstrapTokenAsync does.
            if (state.BindingPending && configuration.BootstrapToken is not null)
            {
                // The token is stored DPAPI-protected and expires 15 minutes from now.
                // CreateCheckInRequest decrypts it into check-ins while binding stays pending.
                state.ProtectedBootstrapToken = Convert.ToBase64String(ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(configuration.BootstrapToken),
                    null,
                    DataProtectionScope.LocalMachine));
                state.BootstrapTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(15);
            }
            // SaveAsync validates every enrollment, so an incomplete catalog throws here and the
            // catch below restores the snapshot.
            await SaveAsync(cancellationToken);
            // Non-null because the block above fills it when it is missing.
            return state.PublicKey!;
        }
        catch
        {
            // Memory goes back to the last saved catalog, so a refused configuration leaves no trace.
            catalog = JsonSerializer.Deserialize<MachineControlCatalog>(previousCatalog)!;
            state = GetActiveEnrollment(catalog);
            throw;
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Example: 64 characters drawn from 0-9, a-f or A-F pass. A 63-character string, or one
    /// containing 'g', fails, and null fails the pattern.
    /// </summary>
    private static bool IsBootstrapToken(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Enforces write-once rules on the current state. A known deployment id can never change, so a
    /// different supplied id throws. The deployment signing key is filled only when missing and
    /// never replaced. A non-blank organization name replaces the stored one, trimmed. Returns
    /// whether anything changed.
    /// </summary>
    private bool ApplyDeploymentMetadata(MachineControlConfiguration configuration)
    {
        if (state.DeploymentId is { } existingDeploymentId &&
            configuration.DeploymentId is { } suppliedDeploymentId &&
            existingDeploymentId != suppliedDeploymentId)
        {
            throw new InvalidOperationException(
                "Machine control is already pinned to a different deployment.");
        }

        var metadataChanged = false;
        if (state.DeploymentId is null && configuration.DeploymentId is not null)
        {
            state.DeploymentId = configuration.DeploymentId;
            metadataChanged = true;
        }
        if (string.IsNullOrWhiteSpace(state.DeploymentSigningPublicKey) &&
            !string.IsNullOrWhiteSpace(configuration.DeploymentSigningPublicKey))
        {
            state.DeploymentSigningPublicKey = configuration.DeploymentSigningPublicKey;
            metadataChanged = true;
        }
        if (!string.IsNullOrWhiteSpace(configuration.OrganizationName) &&
            !string.Equals(state.OrganizationName,
                           configuration.OrganizationName.Trim(),
                           StringComparison.Ordinal))
        {
            state.OrganizationName = configuration.OrganizationName.Trim();
            metadataChanged = true;
        }
        return metadataChanged;
    }

    /// <summary>
    /// Builds a check-in for the active enrollment. IsConfigured is read before the lock and throws
    /// while a load failure is pending. Binding does not need to be confirmed, so a pending
    /// enrollment can still send its bootstrap proof.
    /// </summary>
    public MachineControlCheckInRequest CreateCheckInRequest(
        IReadOnlyList<TunnelPublicKeyRegistration> publicKeys,
        IReadOnlyList<MachinePostureCheckEvidence> postureEvidence,
        IReadOnlyList<MachineUserSessionReport> userSessions,
        DeviceInventoryReport inventory)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("Machine control is not configured.");
        }

        stateLock.Wait();
        try
        {
            // The enrollment count passed along counts every catalog entry.
            return CreateCheckInRequest(
                state,
                publicKeys,
                postureEvidence,
                userSessions,
                inventory,
                catalog.Enrollments.Count);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Builds a check-in for any configured enrollment by id, active or not. An unknown or
    /// incomplete id throws.
    /// </summary>
    public async Task<MachineControlCheckInRequest> CreateCheckInRequestAsync(
        Guid enrollmentId,
        IReadOnlyList<TunnelPublicKeyRegistration> publicKeys,
        IReadOnlyList<MachinePostureCheckEvidence> postureEvidence,
        IReadOnlyList<MachineUserSessionReport> userSessions,
        DeviceInventoryReport inventory,
        CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var selected = catalog.Enrollments.SingleOrDefault(item => item.EnrollmentId == enrollmentId);
            if (selected is null || !IsConfiguredEnrollment(selected))
            {
                throw new InvalidOperationException(
                    "The requested machine-control enrollment is not configured.");
            }
            return CreateCheckInRequest(
                selected,
                publicKeys,
                postureEvidence,
                userSessions,
                inventory,
                catalog.Enrollments.Count);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Builds a removal request for the enrollment with this deployment id. It is signed with that
    /// enrollment's own key rather than the active one's, and returned with that enrollment's
    /// server address.
    /// </summary>
    public async Task<(string ServerAddress, MachineEnrollmentRemovalRequest Request)>
        CreateEnrollmentRemovalRequestAsync(
            Guid deploymentId,
            CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var selected = catalog.Enrollments.SingleOrDefault(item =>
                item.DeploymentId == deploymentId);
            if (selected is null ||
                !IsConfiguredEnrollment(selected) ||
                selected.DeploymentId is not { } selectedDeploymentId)
            {
                throw new InvalidOperationException(
                    "The requested machine-control enrollment is not configured.");
            }

            // The signature starts empty because the signing payload is computed from this
            // request; the signed copy is made afterwards with a record 'with' expression. The
            // nonce is 32 random bytes, which is 64 hex characters.
            var request = new MachineEnrollmentRemovalRequest(
                selectedDeploymentId,
                selected.DeviceIdentifier!,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                selected.PublicKey!,
                string.Empty);
            // ECDsa.Create() with no curve takes its curve from the imported PKCS#8 key.
            using var privateKey = ECDsa.Create();
            privateKey.ImportPkcs8PrivateKey(
                ProtectedData.Unprotect(
                    Convert.FromBase64String(selected.ProtectedPrivateKey!),
                    null,
                    DataProtectionScope.LocalMachine),
                out _);
            var signed = request with
            {
                Signature = Convert.ToBase64String(privateKey.SignData(
                    System.Text.Encoding.UTF8.GetBytes(
                        MachineControlProtocol.CreateEnrollmentRemovalSigningPayload(request)),
                    HashAlgorithmName.SHA256))
            };
            return (selected.ServerAddress!, signed);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Shared by both public check-in builders. The request is built with an empty signature and
    /// the protocol's signing payload is computed from it. That payload is signed with ECDSA over
    /// SHA-256 using the enrollment's own key, and the signature is then set on a copy.
    /// </summary>
    private MachineControlCheckInRequest CreateCheckInRequest(
        MachineControlState enrollment,
        IReadOnlyList<TunnelPublicKeyRegistration> publicKeys,
        IReadOnlyList<MachinePostureCheckEvidence> postureEvidence,
        IReadOnlyList<MachineUserSessionReport> userSessions,
        DeviceInventoryReport inventory,
        int enrollmentCount)
    {
        // The timestamp is Unix seconds and the nonce is 32 random bytes as hex, fresh for every
        // call. The bootstrap token is decrypted into the request only while the enrollment is
        // pending and a protected token is stored; otherwise that field is null.
        var request = new MachineControlCheckInRequest(
            enrollment.DeviceIdentifier!,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            enrollment.PublicKey!,
            string.Empty,
            publicKeys,
            postureEvidence,
            deploymentIdentityVerifier.ProtocolVersionFor(enrollment.EnrollmentId),
            WindowsProductVersion.For<MachineManagementIdentityStore>(),
            ClientCapabilities,
            userSessions,
            enrollment.BindingPending && enrollment.ProtectedBootstrapToken is not null
                ? System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(enrollment.ProtectedBootstrapToken),
                    null,
                    DataProtectionScope.LocalMachine))
                : null,
            inventory,
            enrollmentCount,
            Environment.MachineName,
            catalog.UpdateGovernance.Report(enrollment.DeploymentId) with
            {
                ServiceStartedAtUtc = ServiceStartedAtUtc
            },
            catalog.UpdateGovernance.SharedReport(updateActivity.Get()));

        // The private key is held in memory only for this signature and is disposed by the using
        // declaration.
        using var privateKey = ECDsa.Create();
        privateKey.ImportPkcs8PrivateKey(
            ProtectedData.Unprotect(
                Convert.FromBase64String(enrollment.ProtectedPrivateKey!),
                null,
                DataProtectionScope.LocalMachine),
            out _);
        var signature = privateKey.SignData(
            System.Text.Encoding.UTF8.GetBytes(MachineControlProtocol.CreateSigningPayload(request)),
            HashAlgorithmName.SHA256);
        return request with { Signature = Convert.ToBase64String(signature) };
    }

    /// <summary>
    /// Signs a proof tying a Windows security identifier to the active enrollment's server and
    /// device. It refuses unless that enrollment is configured and already bound, and it reads
    /// state without the lock.
    /// </summary>
    public MachineUserSessionProof CreateUserSessionProof(string windowsSecurityIdentifier)
    {
        if (!IsConfigured || state.BindingPending)
        {
            throw new InvalidOperationException("Machine control is not fully bound to the server.");
        }

        // Same pattern as the check-in, empty signature first and then a signed copy, but with its
        // own signing payload.
        var proof = new MachineUserSessionProof(
            state.ServerAddress!,
            state.DeviceIdentifier!,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            state.PublicKey!,
            windowsSecurityIdentifier,
            string.Empty);
        using var privateKey = ECDsa.Create();
        privateKey.ImportPkcs8PrivateKey(
            ProtectedData.Unprotect(
                Convert.FromBase64String(state.ProtectedPrivateKey!),
                null,
                DataProtectionScope.LocalMachine),
            out _);
        var signature = privateKey.SignData(
            System.Text.Encoding.UTF8.GetBytes(MachineControlProtocol.CreateUserSessionSigningPayload(proof)),
            HashAlgorithmName.SHA256);
        return proof with { Signature = Convert.ToBase64String(signature) };
    }

    public async Task ConfirmBindingAsync(CancellationToken cancellationToken)
    {
        // When no enrollment is active, state is a detached empty object whose BindingPending is
        // false. The call then returns without saving. The enrollment found pending is the one
        // confirmed, even if another becomes active before the lock is taken.
        var pending = state;
        if (!pending.BindingPending)
        {
            return;
        }

        await stateLock.WaitAsync(cancellationToken);
        try
        {
            // The token and its expiry are cleared together with the flag, so later check-ins stop
            // carrying the bootstrap proof.
            pending.BindingPending = false;
            pending.ProtectedBootstrapToken = null;
            pending.BootstrapTokenExpiresAtUtc = null;
            await SaveAsync(cancellationToken);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Confirms one enrollment by id. An unknown id throws; an already bound one returns without
    /// saving.
    /// </summary>
    public async Task ConfirmBindingAsync(Guid enrollmentId, CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var selected = catalog.Enrollments.SingleOrDefault(item => item.EnrollmentId == enrollmentId)
                ?? throw new InvalidOperationException("The requested machine-control enrollment does not exist.");
            if (!selected.BindingPending)
            {
                return;
            }
            selected.BindingPending = false;
            selected.ProtectedBootstrapToken = null;
            selected.BootstrapTokenExpiresAtUtc = null;
            // Reassigning keeps state referencing the catalog entry when that entry is the active
            // enrollment.
            if (state.EnrollmentId == enrollmentId)
            {
                state = selected;
            }
            await SaveAsync(cancellationToken);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// The token is checked before the lock. An unknown enrollment throws, and a bound one returns
    /// without saving.
    /// </summary>
    public async Task RefreshBootstrapTokenAsync(Guid enrollmentId, string bootstrapToken, CancellationToken cancellationToken)
    {
        if (!IsBootstrapToken(bootstrapToken))
        {
            throw new InvalidOperationException("The refreshed machine-control bootstrap proof is invalid.");
        }

        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var selected = catalog.Enrollments.SingleOrDefault(item => item.EnrollmentId == enrollmentId)
                ?? throw new InvalidOperationException("The requested machine-control enrollment does not exist.");
            if (!selected.BindingPending)
            {
                return;
            }

            selected.ProtectedBootstrapToken = Convert.ToBase64String(ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(bootstrapToken),
                null,
                DataProtectionScope.LocalMachine));
            // Each refresh restarts the 15-minute window from now.
            selected.BootstrapTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(15);
            if (state.EnrollmentId == enrollmentId)
            {
                state = selected;
            }
            await SaveAsync(cancellationToken);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Records the outcome of a check-in for one enrollment; an unknown id is ignored. Null
    /// arguments leave their stored values alone. The exception is error, which always replaces
    /// LastError, so a call with no error clears the previous one.
    /// </summary>
    public async Task ReportCheckInHealthAsync(
        Guid enrollmentId,
        DateTimeOffset? succeededAtUtc,
        string? error,
        int? readyProfileCount,
        bool? authoritativeProfileCatalog,
        bool? hasAutomaticProfile,
        bool? requireExclusiveEnrollment,
        CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            var selected = catalog.Enrollments.SingleOrDefault(item => item.EnrollmentId == enrollmentId);
            if (selected is null)
            {
                return;
            }
            if (succeededAtUtc is not null)
            {
                selected.LastCheckInAtUtc = succeededAtUtc;
            }
            // Example: a 700-character error is cut to its first 512 characters, and blank or
            // whitespace-only text becomes null.
            selected.LastError = string.IsNullOrWhiteSpace(error)
                ? null
                : error[..Math.Min(error.Length, 512)];
            if (readyProfileCount is not null)
            {
                selected.ReadyProfileCount = readyProfileCount.Value;
            }
            if (authoritativeProfileCatalog is not null)
            {
                selected.AuthoritativeProfileCatalog = authoritativeProfileCatalog.Value;
            }
            if (hasAutomaticProfile is not null)
            {
                selected.HasAutomaticProfile = hasAutomaticProfile.Value;
            }
            if (requireExclusiveEnrollment is not null)
            {
                selected.RequireExclusiveEnrollment = requireExclusiveEnrollment.Value;
            }

            await SaveAsync(cancellationToken);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// The same four-field test as IsConfigured, applied to any entry and without the load-failure
    /// check. ValidateCatalog requires it of every enrollment.
    /// </summary>
    private static bool IsConfiguredEnrollment(MachineControlState enrollment) =>
        !string.IsNullOrWhiteSpace(enrollment.ServerAddress) &&
        !string.IsNullOrWhiteSpace(enrollment.DeviceIdentifier) &&
        !string.IsNullOrWhiteSpace(enrollment.ProtectedPrivateKey) &&
        !string.IsNullOrWhiteSpace(enrollment.PublicKey);

    /// <summary>
    /// Reconciles first so the report reflects the current enrollment list. Nothing is saved.
    /// </summary>
    public async Task<ClientUpdateGovernanceReport> GetUpdateGovernanceAsync(CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            ReconcileUpdateGovernance();
            return catalog.UpdateGovernance.Report(null);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Lets a local administrator hand update authority to one organization. The organization must
    /// be in the reconciled governance list and have a policy observed within the last 24 hours,
    /// and that policy must support this client version. Example: a policy observed 25 hours ago is
    /// refused.
    /// </summary>
    public async Task RecoverUpdateAuthorityAsync(Guid deploymentId, string actor, CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        // Snapshot taken under the lock; the catch restores it if the checks, the save or anything
        // else throws.
        var previousGovernance = JsonSerializer.Serialize(catalog.UpdateGovernance);
        try
        {
            ReconcileUpdateGovernance();
            var candidate = catalog.UpdateGovernance.Organizations.SingleOrDefault(
                item => item.DeploymentId == deploymentId);
            var policy = candidate?.Policy;
            if (policy is null ||
                candidate!.ObservedAtUtc < DateTimeOffset.UtcNow.AddHours(-24) ||
                !ClientUpdateGovernanceState.Supports(
                    policy,
                    WindowsProductVersion.For<MachineManagementIdentityStore>()))
            {
                throw new InvalidOperationException(
                    "Recovery requires a registered organization with fresh compatible policy.");
            }

            // Besides switching authority, the revision is bumped, the pending offer and last
            // directive id are cleared, and the actor is recorded in LastResult.
            catalog.UpdateGovernance.AuthorityDeploymentId = deploymentId;
            catalog.UpdateGovernance.Revision++;
            catalog.UpdateGovernance.Offer = null;
            catalog.UpdateGovernance.LastDirectiveId = null;
            catalog.UpdateGovernance.LastResult =
                $"Update authority recovered by local administrator {actor}.";
            await SaveAsync(cancellationToken);
        }
        catch
        {
            catalog.UpdateGovernance = JsonSerializer.Deserialize<ClientUpdateGovernanceState>(
                previousGovernance)!;
            throw;
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Passes the first enrollment's deployment id, or null, to Initialize. It then hands Reconcile
    /// every enrollment that has a deployment id, labelled by organization name, else server
    /// address, else the word Organization. SaveAsync calls it too, so every saved catalog is
    /// reconciled.
    /// </summary>
    private void ReconcileUpdateGovernance()
    {
        catalog.UpdateGovernance.Initialize(
            catalog.Enrollments.FirstOrDefault()?.DeploymentId);
        catalog.UpdateGovernance.Reconcile(catalog.Enrollments
            .Where(item => item.DeploymentId is not null)
            .Select(item => (
                item.DeploymentId!.Value,
                item.OrganizationName ?? item.ServerAddress ?? "Organization"))
            .ToList());
    }

    /// <summary>
    /// Records the policy, which may be null, that one enrollment's server returned. It applies any
    /// directive against this client version, then saves.
    /// </summary>
    public async Task ObserveUpdateGovernanceAsync(
        Guid enrollmentId,
        ClientUpdateGovernanceResponse? response,
        CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        var previousGovernance = JsonSerializer.Serialize(catalog.UpdateGovernance);
        try
        {
            ReconcileUpdateGovernance();
            var deploymentId = catalog.Enrollments
                .SingleOrDefault(item => item.EnrollmentId == enrollmentId)?.DeploymentId;
            if (deploymentId is null)
            {
                // A removed enrollment must not pin or rewrite an
                // unrelated organization's update policy.
                return;
            }
            catalog.UpdateGovernance.Observe(
                deploymentId.Value, response?.Policy, DateTimeOffset.UtcNow);
            if (response?.Directive is not null)
            {
                catalog.UpdateGovernance.Apply(
                    deploymentId.Value,
                    response.Directive,
                    WindowsProductVersion.For<MachineManagementIdentityStore>(),
                    DateTimeOffset.UtcNow);
            }
            await SaveAsync(cancellationToken);
        }
        catch
        {
            catalog.UpdateGovernance = JsonSerializer.Deserialize<ClientUpdateGovernanceState>(previousGovernance)!;
            throw;
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Reconciles, then builds the shared report from the current update activity. Nothing is
    /// saved.
    /// </summary>
    public async Task<SharedClientUpdateReport> GetSharedUpdateAsync(CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            ReconcileUpdateGovernance();
            return catalog.UpdateGovernance.SharedReport(updateActivity.Get());
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// Returns the governance check's message, or a fixed message when the enrollment is gone or
    /// has no deployment id. Nothing is saved.
    /// </summary>
    public async Task<string> CheckClientUpdateAsync(Guid enrollmentId, string targetVersion, CancellationToken cancellationToken)
    {
        await stateLock.WaitAsync(cancellationToken);
        try
        {
            ReconcileUpdateGovernance();
            var deploymentId = catalog.Enrollments
                .SingleOrDefault(item => item.EnrollmentId == enrollmentId)?.DeploymentId;
            return deploymentId is null
                ? "The issuing organization enrollment no longer exists."
                : catalog.UpdateGovernance.CheckUpdate(
                    deploymentId.Value,
                    WindowsProductVersion.For<MachineManagementIdentityStore>(),
                    targetVersion,
                    DateTimeOffset.UtcNow);
        }
        finally
        {
            stateLock.Release();
        }
    }

    /// <summary>
    /// The write is synchronous inside a Task-returning method. It refuses while a load failure is
    /// pending, reconciles governance and validates before writing. An invalid catalog therefore
    /// throws and leaves the file as it was.
    /// </summary>
    private Task SaveAsync(CancellationToken cancellationToken)
    {
        if (loadFailure is not null)
        {
            throw new InvalidOperationException(
                "Cannot overwrite unreadable machine enrollment data. Administrator recovery is required.",
                loadFailure);
        }

        ReconcileUpdateGovernance();
        ValidateCatalog(catalog);
        DurableEnrollmentFile.Write(statePath, JsonSerializer.Serialize(catalog), cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// When DurableEnrollmentFile.Read returns null, the result is an empty catalog. A root with an
    /// Enrollments property is read as the catalog format and validated. Any other object is read
    /// as the single-enrollment format and migrated.
    /// </summary>
    private static MachineControlCatalog LoadCatalog(string path)
    {
        var json = DurableEnrollmentFile.Read(path);
        if (json is null)
        {
            return new MachineControlCatalog();
        }

        try
        {
            // A root that is not a JSON object makes TryGetProperty throw
            // InvalidOperationException, which the constructor also captures.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("Enrollments", out _))
            {
                var value = JsonSerializer.Deserialize<MachineControlCatalog>(json)
                    ?? new MachineControlCatalog();
                ValidateCatalog(value);
                return value;
            }

            var legacy = JsonSerializer.Deserialize<MachineControlState>(json)
                ?? new MachineControlState();
            // A single-enrollment object with none of the four identity fields is refused instead
            // of being read as an empty enrollment.
            if (!HasLegacyEnrollment(legacy))
            {
                throw new InvalidDataException(
                    "Machine enrollment data has no recognized identity or catalog. Administrator recovery is required.");
            }

            // Any enrollment id in the single-enrollment data is replaced with a fresh one, and
            // the entry becomes the sole active enrollment.
            legacy.EnrollmentId = Guid.NewGuid();
            var migrated = new MachineControlCatalog
            {
                ActiveEnrollmentId = legacy.EnrollmentId,
                Enrollments = [legacy]
            };
            PersistLegacyMigration(path, json, migrated);
            return migrated;
        }
        catch (JsonException)
        {
            // Parse and deserialize errors become InvalidDataException, and the file itself is not
            // changed on this path.
            throw new InvalidDataException(
                "Machine enrollment data is invalid. Administrator recovery is required; the file has been preserved.");
        }
    }

    /// <summary>
    /// Falls back to a new blank state, not attached to the catalog, when the active id is null or
    /// matches nothing. SingleOrDefault throws if two entries share the id.
    /// </summary>
    private static MachineControlState GetActiveEnrollment(MachineControlCatalog value) =>
        value.Enrollments.SingleOrDefault(item => item.EnrollmentId == value.ActiveEnrollmentId) ?? new MachineControlState();

    /// <summary>
    /// Every loaded or saved catalog must have schema version 2 and a non-null list. Each entry
    /// must be non-null, with a non-empty id and all four identity fields, and ids must be unique.
    /// A non-empty list also needs an active id naming one of its entries. Example: two entries
    /// sharing an id give a distinct count of 1 against a list count of 2 and are refused.
    /// </summary>
    private static void ValidateCatalog(MachineControlCatalog value)
    {
        if (value.SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidOperationException(
                $"Machine control catalog schema {value.SchemaVersion} is not supported.");
        }
        if (value.Enrollments is null ||
            value.Enrollments.Any(item => item is null || item.EnrollmentId == Guid.Empty || !IsConfiguredEnrollment(item)) ||
            value.Enrollments.Select(item => item.EnrollmentId).Distinct().Count() != value.Enrollments.Count)
        {
            throw new InvalidOperationException("Machine control catalog enrollment identifiers are invalid.");
        }
        if (value.Enrollments.Count > 0 && !value.Enrollments.Any(item => item.EnrollmentId == value.ActiveEnrollmentId))
        {
            throw new InvalidOperationException("Machine control catalog active enrollment is invalid.");
        }
    }

    /// <summary>
    /// True if any one of the four fields is set, so a partial identity is migrated and then meets
    /// ValidateCatalog's all-four rule.
    /// </summary>
    private static bool HasLegacyEnrollment(MachineControlState value) =>
        !string.IsNullOrWhiteSpace(value.ServerAddress) ||
        !string.IsNullOrWhiteSpace(value.DeviceIdentifier) ||
        !string.IsNullOrWhiteSpace(value.ProtectedPrivateKey) ||
        !string.IsNullOrWhiteSpace(value.PublicKey);

    /// <summary>
    /// The .legacy copy is written only if none exists yet, so the first such content is kept
    /// across repeated migrations. It is written before validation, so it exists even when the
    /// migrated catalog is refused.
    /// </summary>
    private static void PersistLegacyMigration(string path, string legacyJson, MachineControlCatalog migrated)
    {
        var backupPath = GetLegacyBackupPath(path);
        if (!File.Exists(backupPath))
        {
            File.WriteAllText(backupPath, legacyJson);
        }
        ValidateCatalog(migrated);
        // LoadCatalog receives no cancellation token, so this write cannot be cancelled.
        DurableEnrollmentFile.Write(
            path,
            JsonSerializer.Serialize(migrated),
            CancellationToken.None);
    }

    private static string GetLegacyBackupPath(string path) => path + ".legacy";

    /// <summary>
    /// Serialized form of the whole file. LoadCatalog uses its Enrollments property to tell it
    /// apart from the single-enrollment format.
    /// </summary>
    private sealed class MachineControlCatalog
    {
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public Guid? ActiveEnrollmentId { get; set; }
        public List<MachineControlState> Enrollments { get; set; } = [];
        public ClientUpdateGovernanceState UpdateGovernance { get; set; } = new();
    }

    /// <summary>
    /// One enrollment, and also the whole single-enrollment file format. ProtectedPrivateKey is
    /// base64 of DPAPI-protected PKCS#8, and PublicKey is base64 SubjectPublicKeyInfo.
    /// ProtectedBootstrapToken is base64 of the DPAPI-protected UTF-8 token.
    /// </summary>
    private sealed class MachineControlState
    {
        public Guid EnrollmentId { get; set; }
        public string? ServerAddress { get; set; }
        public Guid? DeploymentId { get; set; }
        public string? DeploymentSigningPublicKey { get; set; }
        public string? OrganizationName { get; set; }
        public string? DeviceIdentifier { get; set; }
        public string? ProtectedPrivateKey { get; set; }
        public string? PublicKey { get; set; }
        public string? ProtectedBootstrapToken { get; set; }
        public DateTimeOffset? BootstrapTokenExpiresAtUtc { get; set; }
        /// <summary>
        /// ConfigureAsync sets it for new entries and changed device ids. Only the
        /// ConfirmBindingAsync overloads clear it, together with the token and its expiry.
        /// </summary>
        public bool BindingPending { get; set; }
        public DateTimeOffset? LastCheckInAtUtc { get; set; }
        public string? LastError { get; set; }
        /// <summary>
        /// These four are written only by ReportCheckInHealthAsync and surfaced through
        /// GetEnrollments.
        /// </summary>
        public int ReadyProfileCount { get; set; }
        public bool AuthoritativeProfileCatalog { get; set; }
        public bool HasAutomaticProfile { get; set; }
        public bool RequireExclusiveEnrollment { get; set; }
    }
}
