/*
 * Rebuilds the profile-to-public-key map so it keeps only assigned profiles, with newly returned
 * keys layered over existing ones.
 */
namespace Drive.Vpn.Windows.Contracts;

public static class TunnelPublicKeyInventory
{
    public static IReadOnlyDictionary<Guid, string> Reconcile(
        IReadOnlyDictionary<Guid, string> existing,
        IEnumerable<TunnelPublicKeyRegistration> returned,
        IReadOnlySet<Guid> assignedProfileIds)
    {
        var inventory = existing
            .Where(item => assignedProfileIds.Contains(item.Key))
            .ToDictionary(item => item.Key, item => item.Value);
        // Returned keys overwrite kept ones, and a repeated profile takes its last key; e.g.
        // existing {A:k1, B:k3}, assigned {A}, returned A→k2 gives {A:k2}.
        foreach (var item in returned.Where(item => assignedProfileIds.Contains(item.ProfileId)))
            inventory[item.ProfileId] = item.PublicKey;
        return inventory;
    }
}
