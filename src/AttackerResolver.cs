using Pigeon.Movement;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Resolves runtime damage causes into the player who owns them.
/// Guns and throwables are supported through their existing Player references.
/// </summary>
internal static class AttackerResolver
{
    public static Player Resolve(IDamageSource source)
    {
        if (source.GetBase() is Player player && player != null) return player;
        if (source is Gun gun && gun != null && gun.Player != null) return gun.Player;
        if (source is Throwable thrown && thrown != null && thrown.Player != null) return thrown.Player;
        // Other gear carries no Player reference, so its owner is found by matching network owner
        // ids, which are only meaningful once the object is spawned.
        NetworkBehaviour node = source is IGear ? source as NetworkBehaviour : null;
        if (node == null || !node.IsSpawned || GameManager.players == null) return null;
        foreach (Player candidate in GameManager.players)
            if (candidate != null && candidate.OwnerClientId == node.OwnerClientId) return candidate;
        return null;
    }
}
