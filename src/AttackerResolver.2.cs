/*
 * Finds the player behind a damage source by trying, in turn, the source's base object, a gun's or
 * throwable's owning player, and a player sharing the owner client id of spawned networked gear.
 */
using Pigeon.Movement;
using Unity.Netcode;

internal static class AttackerResolver
{
    public static Player Resolve(IDamageSource source)
    {
        if (source.GetBase() is Player player && player != null) return player;
        if (source is Gun gun && gun != null && gun.Player != null) return gun.Player;
        if (source is Throwable thrown && thrown != null && thrown.Player != null) return thrown.Player;
        NetworkBehaviour network = source is IGear ? source as NetworkBehaviour : null;
        // Gear that isn't spawned, or a missing player list, resolves to null.
        if (network == null || !network.IsSpawned || GameManager.players == null) return null;
        // The first player matching the gear's owner id wins.
        foreach (Player candidate in GameManager.players)
            if (candidate != null && candidate.OwnerClientId == network.OwnerClientId) return candidate;
        return null;
    }
}
