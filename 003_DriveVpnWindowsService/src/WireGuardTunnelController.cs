/*
 * Coordinates WireGuard tunnels for several registered organizations on one Windows machine. It
 * decides whether a new connection may run alongside tunnels that are already up, and keeps
 * per-organization DNS settings in step with each tunnel. Connect, disconnect, renew, cycle,
 * recovery and lease-expiry calls all hold the single-slot mutation semaphore, so they run one at
 * a time. Calls that name no organization act on the selected deployment, and status calls fall
 * back to the legacy tunnel when none is selected. ReconcileOrphanedTunnelServicesAsync has to
 * finish once at startup before ConnectOrganizationAsync accepts requests.
 */
using Drive.Vpn.Windows.Contracts;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
namespace Drive.Vpn.Windows.Service;
public sealed class WireGuardTunnelController
{
    private readonly MachineManagementIdentityStore identities;
    private readonly MachineProfileCatalog catalogs;
    private readonly OrganizationDnsPolicy dns;
    private readonly OrganizationTunnelRuntimes runtimes;
    private readonly OrganizationWireGuardTunnel legacy;
    /// <summary>
    /// Single-slot lock that serializes every tunnel and DNS mutation below. Each holder releases
    /// it in a finally block, so a throwing check still frees it.
    /// </summary>
    private readonly SemaphoreSlim mutation=new(1,1);
    /// <summary>
    /// Last configuration that connected successfully, per deployment. It supplies the concurrency
    /// candidates for tunnels already up and the DNS settings to restore if a reconnect fails.
    /// </summary>
    private readonly Dictionary<Guid,WireGuardTunnelConfiguration> configurations=new();
    /// <summary>
    /// Windows SID of the interactive user who started each organization tunnel. Pre-logon connects
    /// remove the entry, so only user-started tunnels appear in an update reconnect plan.
    /// </summary>
    private readonly Dictionary<Guid,string> userOwners=new();
    private bool startupReconciled;
    /// <summary>
    /// Marker file under the key state directory. Its mere presence, checked with File.Exists on
    /// each connect, turns off concurrent connections and persists across service restarts.
    /// </summary>
    private readonly string disabledPath;
    public WireGuardTunnelController(MachineWireGuardKeyStore keys,MachineManagementIdentityStore identities,MachineProfileCatalog catalogs,OrganizationDnsPolicy dns)
    {this.identities=identities;this.catalogs=catalogs;this.dns=dns;
        disabledPath=Path.Combine(keys.StateDirectory,"concurrent-connections.disabled");
        runtimes=new(keys,identities);
        // Persisted runtimes are loaded before enrolled deployments are looked up, so the
        // GetRegistered calls below see runtimes restored from disk.
        legacy=new OrganizationWireGuardTunnel(keys,identities);runtimes.LoadPersistedRuntimes();
        foreach(var enrollment in identities.GetEnrollments())
            if(enrollment.DeploymentId is {} id)runtimes.GetRegistered(id);}
    /// <summary>
    /// Throws when no organization is selected, so the unscoped Connect, Disconnect, Renew, Cycle
    /// and Recover overloads fail instead of guessing a target.
    /// </summary>
    private Guid Selected=>identities.DeploymentId??throw new InvalidOperationException("Select a registered organization first.");
    private OrganizationWireGuardTunnel Current=>identities.DeploymentId is {} id?runtimes.GetRegistered(id):legacy;
    public long ConnectionGeneration=>Current.ConnectionGeneration;
    public IReadOnlyList<TunnelServiceResponse> GetAllStatuses()=>runtimes.GetStatuses();
    public TunnelServiceResponse GetOrganizationStatus(Guid id)=>runtimes.GetRegistered(id).GetStatus();
    public Task<TunnelServiceResponse> GetOrganizationTrafficAsync(Guid id,CancellationToken ct)=>runtimes.GetRegistered(id).GetStatusWithTrafficAsync(ct);
    public Task ConnectAsync(Guid profileId,DateTimeOffset lease,WireGuardTunnelConfiguration config,string revision,bool preLogon,string origin,CancellationToken ct,string? windowsSid=null)=>ConnectOrganizationAsync(Selected,profileId,lease,config,revision,preLogon,origin,ct,windowsSid);
    public async Task ConnectOrganizationAsync(Guid id,Guid profileId,DateTimeOffset lease,WireGuardTunnelConfiguration config,string revision,bool preLogon,string origin,CancellationToken ct,string? windowsSid=null)
    {await mutation.WaitAsync(ct);try{
        // A reconnect may be requested before the startup scan finishes.
        // Refuse the request until persisted leases/owners and orphaned
        // interfaces have been reconciled.
        if(!startupReconciled) throw new InvalidOperationException("Tunnel startup reconciliation is still running. Retry shortly.");
        // Other organizations with an active profile. The requested organization is excluded, so
        // reconnecting it alone never counts as concurrency.
        var preexisting=GetAllStatuses().Where(item=>item.ActiveProfileId is not null && item.ActiveDeploymentId!=id).ToArray();
        // The disabled marker only blocks a connect when another organization is already up; a
        // lone connection is still allowed.
        if(preexisting.Length>0 && File.Exists(disabledPath)) throw new InvalidOperationException("Concurrent connections are disabled by a local administrator.");
        // A tunnel that is up but has no stored configuration cannot be checked for overlap, so
        // the connect is refused rather than validated partially.
        ConcurrentTunnelCandidate ToCandidate(TunnelServiceResponse item)=>Candidate(item.ActiveDeploymentId!.Value,item.ActiveProfileId!.Value,configurations.GetValueOrDefault(item.ActiveDeploymentId.Value) ?? throw new InvalidOperationException("An active organization network configuration is unavailable."));
        var candidates=preexisting.Select(ToCandidate).ToList();
        candidates.Add(Candidate(id,profileId,config));
        // A pre-logon connect must be the only tunnel, and an active pre-logon tunnel blocks any
        // other organization from joining it.
        if(preLogon && preexisting.Length>0)throw new InvalidOperationException("Pre-logon connections require exclusive connectivity.");
        if(preexisting.Any(item=>item.ActiveTunnelPreLogon==true))throw new InvalidOperationException("A pre-logon connection is active. Disconnect it before starting another organization.");
        // Candidates are checked against each other and against the machine's current LAN subnets.
        // The first conflict is reported as "Code: Detail".
        var conflict=ConcurrentTunnelPolicy.Validate(candidates,LocalNetworks());if(conflict is not null)throw new InvalidOperationException($"{conflict.Code}: {conflict.Detail}");
        if(preexisting.Length>0){
            // Add the requested endpoint before every resolution and route check.
            // A different organization must never be able to route the VPN
            // transport itself once split-tunnel routes are installed.
            var endpoints=preexisting.ToDictionary(item=>item.ActiveDeploymentId!.Value,item=>configurations[item.ActiveDeploymentId!.Value]);
            // Adding the new configuration to the set makes the check run both ways: the new
            // endpoint against existing routes, and existing endpoints against the new AllowedIps.
            endpoints[id]=config;
            foreach(var endpoint in endpoints){
                var addresses=await Dns.GetHostAddressesAsync(endpoint.Value.EndpointHost,ct);
                if(addresses.Length==0)throw new InvalidOperationException("A VPN endpoint cannot be resolved; existing connections were retained.");
                if(endpoints.Where(other=>other.Key!=endpoint.Key).Any(other=>addresses.Any(address=>ConcurrentTunnelPolicy.RoutesContainAddress(other.Value.AllowedIps,address.ToString()))))throw new InvalidOperationException("A VPN endpoint would be routed through another organization. Existing connections were retained.");
            }
        }
        // Split DNS is used only when the catalog permits concurrency, the connect is not
        // pre-logon, and the disabled marker is absent. It does not depend on whether other
        // tunnels are up.
        bool multiple=catalogs.CreateDeploymentSnapshot(id).AllowConcurrentVpnConnections && !preLogon && !File.Exists(disabledPath);
        // Forwarding is checked only when this connect adds a second or later tunnel.
        if(preexisting.Length>0)await OrganizationDnsPolicy.VerifyNoForwardingAsync(ct);
        // The old configuration is captured before its DNS rules are removed, so it can be
        // reapplied if the connect fails.
        var previous=configurations.GetValueOrDefault(id);await dns.RemoveAsync(id,ct);
        try{if(multiple)await dns.ApplyAsync(id,config,ct);
            // With split DNS the rules are applied through the DNS policy, and the tunnel gets a
            // copy with empty DNS servers and search domains so both do not install resolvers. The
            // configuration and owner are recorded only after the runtime connect succeeds.
            await runtimes.GetRegistered(id).ConnectAsync(profileId,lease,multiple?config with{DnsServers=[],DnsSearchDomains=[]}:config,revision,preLogon,origin,ct);configurations[id]=config;if(!preLogon&&windowsSid!=null)userOwners[id]=windowsSid;else userOwners.Remove(id);}
        catch(Exception){using var rollback=new CancellationTokenSource(TimeSpan.FromSeconds(35));await dns.RemoveAsync(id,rollback.Token);
            // Rollback uses its own 35-second token so a cancelled caller still gets DNS cleaned
            // up. The previous DNS rules are reapplied only when a previous configuration exists,
            // split DNS was in use, and the organization still reports an active profile.
            if(previous!=null && multiple && GetOrganizationStatus(id).ActiveProfileId is not null) await dns.ApplyAsync(id,previous,rollback.Token);throw;}
    }finally{mutation.Release();}}
    /// <summary>
    /// The concurrency permission passed to the policy is true only when the catalog snapshot is
    /// authoritative, its lease has not yet expired, and it allows concurrent connections.
    /// </summary>
    private ConcurrentTunnelCandidate Candidate(Guid id,Guid profile,WireGuardTunnelConfiguration config){var snapshot=catalogs.CreateDeploymentSnapshot(id);return new(id,profile,snapshot.IsAuthoritative && snapshot.AuthoritativeLeaseExpiresAtUtc>DateTimeOffset.UtcNow && snapshot.AllowConcurrentVpnConnections,config.AllowedIps,config.InterfaceAddresses,config.DnsSearchDomains ?? Array.Empty<string>());}
    private static IReadOnlyList<string> LocalNetworks()=>NetworkInterface.GetAllNetworkInterfaces().Where(adapter=>adapter.OperationalStatus==OperationalStatus.Up&&adapter.NetworkInterfaceType!=NetworkInterfaceType.Loopback&&!adapter.Name.StartsWith(OrganizationTunnelIdentity.TunnelNamePrefix,StringComparison.OrdinalIgnoreCase)&&!adapter.Name.StartsWith("dv-",StringComparison.OrdinalIgnoreCase)&&!adapter.Name.StartsWith("drvpn-",StringComparison.OrdinalIgnoreCase)).SelectMany(adapter=>adapter.GetIPProperties().UnicastAddresses).Where(address=>!address.Address.IsIPv6LinkLocal).Select(address=>$"{address.Address}/{address.PrefixLength}").ToArray();
    public Task DisconnectAsync(CancellationToken ct)=>DisconnectOrganizationAsync(Selected,ct);
    /// <summary>
    /// The marker is written before the lock is taken for DisconnectAllAsync, so a connect queued
    /// behind the disconnect already sees concurrency as disabled.
    /// </summary>
    public async Task DisableConcurrencyAsync(CancellationToken ct){await File.WriteAllTextAsync(disabledPath,"Disabled by local administrator",ct);await DisconnectAllAsync(ct);}
    /// <summary>
    /// Order within the lock: stop the runtime, remove its DNS rules, then forget its configuration
    /// and owner.
    /// </summary>
    public async Task DisconnectOrganizationAsync(Guid id,CancellationToken ct)
    {await mutation.WaitAsync(ct);try{await runtimes.DisconnectOrganizationAsync(id,ct);await dns.RemoveAsync(id,ct);configurations.Remove(id);userOwners.Remove(id);}finally{mutation.Release();}}
    /// <summary>
    /// Also disconnects the legacy tunnel and removes all DNS rules this service owns, not only
    /// those of known configurations.
    /// </summary>
    public async Task DisconnectAllAsync(CancellationToken ct)
    {await mutation.WaitAsync(ct);try{await runtimes.DisconnectAllAsync(ct);await legacy.DisconnectAsync(ct);await dns.RemoveAllOwnedAsync(ct);configurations.Clear();userOwners.Clear();}finally{mutation.Release();}}
    /// <summary>
    /// Always false, so an update never keeps a user tunnel up. CaptureUpdateReconnectPlanAsync
    /// reconnects such tunnels afterwards.
    /// </summary>
    public bool CanPreserveUserTunnelForUpdate()=>false;
    // Active organization tunnels with a recorded interactive owner receive a
    // bounded automatic reconnect after an update.
    public async Task<ClientUpdateReconnectPlan> CaptureUpdateReconnectPlanAsync(CancellationToken ct){
        await mutation.WaitAsync(ct);
        try{
            // The plan expires 15 minutes after capture. It includes only active tunnels with a
            // recorded owner, so pre-logon tunnels are never included.
            return new(DateTimeOffset.UtcNow.AddMinutes(15),[.. GetAllStatuses()
                .Where(item=>item.ActiveProfileId is not null && item.ActiveDeploymentId is not null && userOwners.ContainsKey(item.ActiveDeploymentId.Value))
                .Select(item=>new ClientUpdateReconnectEntry(item.ActiveDeploymentId!.Value,item.ActiveProfileId!.Value,userOwners[item.ActiveDeploymentId.Value]))]);
        }finally{mutation.Release();}
    }
    /// <summary>
    /// Stops runtimes and the legacy tunnel, removes owned DNS rules, and clears the stored
    /// configurations.
    /// </summary>
    public async Task DisconnectForServiceStopAsync(CancellationToken ct){await mutation.WaitAsync(ct);try{await runtimes.StopAsync(ct);await legacy.DisconnectForServiceStopAsync(ct);await dns.RemoveAllOwnedAsync(ct);configurations.Clear();}finally{mutation.Release();}}
    /// <summary>
    /// Returns success immediately without connecting. Pre-logon restoration happens in
    /// ReconcileOrphanedTunnelServicesAsync from the cached catalog.
    /// </summary>
    public Task<TunnelServiceResponse> RestorePreLogonAsync(CancellationToken ct)=>Task.FromResult(new TunnelServiceResponse(true,"Awaiting fresh organization catalogs before automatic connection."));
    // Startup recovery: a pre-logon connection is restored only when the
    // cached organization catalog grants a leased pre-logon profile.
    public async Task ReconcileOrphanedTunnelServicesAsync(CancellationToken ct)
    {
        // The pre-logon status is read before DisconnectAllAsync, which would otherwise erase it.
        // Runtimes are searched first, then the legacy tunnel.
        var preLogon=GetAllStatuses().Append(legacy.GetStatus()).FirstOrDefault(item=>item.ActiveTunnelPreLogon==true);
        var snapshot=identities.DeploymentId is {} id?catalogs.CreateDeploymentSnapshot(id):null;
        // The catalog snapshot comes from the selected deployment. vpn stays null unless that
        // snapshot grants a leased pre-logon profile matching the active profile id.
        MachineVpnProfileConfiguration? vpn=null;if(preLogon?.ActiveProfileId is {} profile)snapshot?.TryGetLeasedPreLogonProfile(profile,out vpn);
        await DisconnectAllAsync(ct);
        // The flag is set before the reconnect because ConnectOrganizationAsync refuses every
        // request while it is false.
        await legacy.ReconcileOrphanedTunnelServicesAsync(ct);startupReconciled=true;
        // Nothing reconnects when the pre-logon status carries no deployment id. The reconnect
        // uses the snapshot's lease expiry as its lease.
        if(vpn is not null && preLogon?.ActiveDeploymentId is {} startId) await ConnectOrganizationAsync(startId,vpn.ProfileId,snapshot!.AuthoritativeLeaseExpiresAtUtc,vpn.WireGuard,vpn.TunnelConfigurationRevision,true,TunnelConnectionOrigins.PreLogonAutomatic,ct);
    }
    public async Task DisconnectIfLeaseExpiredAsync(CancellationToken ct){
        await mutation.WaitAsync(ct);try{await runtimes.ExpireLeasesAsync(ct);
            // Keys are copied first because entries are removed while looping. A configuration is
            // dropped, along with its DNS rules, only when its organization no longer reports an
            // active profile after expiry.
            foreach(var id in configurations.Keys.ToArray())if(GetOrganizationStatus(id).ActiveProfileId is null){await dns.RemoveAsync(id,ct);configurations.Remove(id);}
        }finally{mutation.Release();}
    }
    public TunnelServiceResponse GetStatus()=>Current.GetStatus();
    public Task<TunnelServiceResponse> GetStatusWithTrafficAsync(CancellationToken ct)=>Current.GetStatusWithTrafficAsync(ct);
    public Task<TunnelServiceResponse> WaitForConnectionReadyAsync(CancellationToken ct)=>Current.WaitForConnectionReadyAsync(ct);
    public TunnelServiceResponse CollectDiagnostics()=>Current.CollectDiagnostics();
    public Task<TunnelServiceResponse> CollectLiveDiagnosticsAsync(CancellationToken ct)=>Current.CollectLiveDiagnosticsAsync(ct);
    public long GetOrganizationGeneration(Guid id)=>runtimes.GetRegistered(id).ConnectionGeneration;
    public Task<TunnelServiceResponse> RenewLeaseAsync(Guid profile,DateTimeOffset lease,CancellationToken ct)=>RenewOrganizationLeaseAsync(Selected,profile,lease,ct);
    public async Task<TunnelServiceResponse> RenewOrganizationLeaseAsync(Guid id,Guid profile,DateTimeOffset lease,CancellationToken ct){await mutation.WaitAsync(ct);try{return await runtimes.GetRegistered(id).RenewLeaseAsync(profile,lease,ct);}finally{mutation.Release();}}
    /// <summary>
    /// The target organization is resolved before the lock is taken. It is passed on as the
    /// expected deployment, so the runtime can check that the cycle is meant for it.
    /// </summary>
    public async Task<TunnelServiceResponse> CycleAsync(CancellationToken ct,Guid? expectedProfileId=null,Guid? expectedDeploymentId=null)
    {var id=expectedDeploymentId ?? Selected;await mutation.WaitAsync(ct);try{return await runtimes.GetRegistered(id).CycleAsync(ct,expectedProfileId,id);}finally{mutation.Release();}}
    public Task<TunnelNetworkRecoveryResult> RecoverNetworkAsync(bool allowRepair,CancellationToken ct)=>RecoverOrganizationAsync(Selected,allowRepair,ct);
    /// <summary>
    /// Conflict and forwarding checks run only when more than one non-pre-logon tunnel is up. With
    /// a single tunnel, the call goes straight to the runtime's own recovery.
    /// </summary>
    public async Task<TunnelNetworkRecoveryResult> RecoverOrganizationAsync(Guid id,bool allowRepair,CancellationToken ct)
    {await mutation.WaitAsync(ct);try{var active=GetAllStatuses().Where(item=>item.ActiveProfileId is not null && item.ActiveTunnelPreLogon!=true).ToArray();if(active.Length>1){
        // Validation is repeated against the current local networks, because adapters may have
        // changed since the connect, for example after joining a new LAN.
        var conflict=ConcurrentTunnelPolicy.Validate(active.Select(item=>Candidate(item.ActiveDeploymentId!.Value,item.ActiveProfileId!.Value,configurations[item.ActiveDeploymentId.Value])).ToArray(),LocalNetworks());
        // The organization named by the conflict is dropped, or the requested one when none is
        // named. Exhausted is returned without attempting runtime recovery.
        if(conflict is not null)
        {var affected=conflict.DeploymentId??id;await runtimes.DisconnectOrganizationAsync(affected,ct);await dns.RemoveAsync(affected,ct);configurations.Remove(affected);return TunnelNetworkRecoveryResult.Exhausted;}
        
        // When forwarding is detected, the requested organization is disconnected and Exhausted is
        // returned.
        try{await OrganizationDnsPolicy.VerifyNoForwardingAsync(ct);}
        catch(InvalidOperationException){await runtimes.DisconnectOrganizationAsync(id,ct);await dns.RemoveAsync(id,ct);configurations.Remove(id);return TunnelNetworkRecoveryResult.Exhausted;}
        }
        // Reached with one tunnel, or after both checks pass. The selected runtime then performs
        // its own recovery, with repair allowed only when requested.
        return await runtimes.GetRegistered(id).RecoverNetworkAsync(allowRepair,ct);}finally{mutation.Release();}}
}
