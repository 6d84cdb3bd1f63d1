/*
 * Wraps Unity Netcode receive handlers for target-damage and enemy-kill RPCs so that observer
 * callbacks see each message before the game handles it. The constructor reads the static RPC
 * table from NetworkBehaviour by reflection. Install replaces matching handlers in that table with
 * wrappers, and Dispose puts the originals back. DamageRpcReader lets observers read the damage
 * payload from a separate copy of the reader, so the original handler still reads it from the
 * unchanged position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Pigeon.Movement;
using Unity.Collections;
using Unity.Netcode;

/// <summary>
/// Observes incoming target damage RPCs without changing the damage path.
/// Only handlers with the expected native declaring type and method name are observed.
/// </summary>
internal sealed class DamageRpcHooks : IDisposable
{
    /// <summary>
    /// Each id is checked against the handler's method name, which must be "__rpc_handler_"
    /// followed by the id, before it is wrapped.
    /// </summary>
    const uint EnemyDamageRpcId = 3500258196u;
    const uint TrainingDamageRpcId = 4264469793u;
    const uint EnemyKillRpcId = 3954280513u;

    readonly Dictionary<Type, Dictionary<uint, Hook>> hooks = new Dictionary<Type, Dictionary<uint, Hook>>();
    readonly Dictionary<Type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler>> table;
    readonly Action<NetworkBehaviour, FastBufferReader> observeDamage;
    readonly Action<NetworkBehaviour, FastBufferReader> observeKill;
    readonly ManualLogSource log;
    bool installedLogged, skippedLogged, errorLogged;

    public DamageRpcHooks(ManualLogSource log,
        Action<NetworkBehaviour, FastBufferReader> observeDamage,
        Action<NetworkBehaviour, FastBufferReader> observeKill)
    {
        this.log = log;
        this.observeDamage = observeDamage;
        this.observeKill = observeKill;
        // The table is a private static field shared by all NetworkBehaviour types. A missing
        // field or a different table type throws here, so no hooks object is created.
        FieldInfo field = typeof(NetworkBehaviour).GetField("__rpc_func_table",
            BindingFlags.Static | BindingFlags.NonPublic);
        if (field == null) throw new MissingFieldException("NetworkBehaviour.__rpc_func_table");
        table = field.GetValue(null) as Dictionary<Type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler>>;
        if (table == null) throw new InvalidOperationException("Unsupported RPC table type.");
    }

    /// <summary>Installs observers for every type already in the RPC table.</summary>
    public void InstallExisting()
    {
        // Install may also be called later for types added to the table. Calling it again for the
        // same type adds no second wrapper.
        foreach (Type type in table.Keys) Install(type);
    }

    public void Install(Type type)
    {
        try
        {
            // Enemy parts take the enemy damage RPC declared on EnemyPart. Training targets take
            // their own RPC declared on ObjectTarget. All other types are left unchanged.
            bool enemy = typeof(EnemyPart).IsAssignableFrom(type);
            bool training = typeof(DynamicTrainingTarget).IsAssignableFrom(type);
            // The training target derives from ObjectTarget, but its RPC is distinct.
            if (!enemy && !training) return;
            uint rpcId = enemy ? EnemyDamageRpcId : TrainingDamageRpcId;
            Type declaring = enemy ? typeof(EnemyPart) : typeof(ObjectTarget);
            if (!table.TryGetValue(type, out Dictionary<uint, NetworkBehaviour.RpcReceiveHandler> handlers)) return;
            InstallHandler(type, handlers, rpcId, declaring, observeDamage);
            // Kill credit arrives through a separate RPC on enemy cores.
            if (typeof(EnemyCore).IsAssignableFrom(type))
                InstallHandler(type, handlers, EnemyKillRpcId, typeof(EnemyPart), observeKill);
        }
        catch (Exception error)
        {
            // Only the first failure is logged, whether it comes from installing or from
            // observing, because both share errorLogged.
            if (!errorLogged) log.LogWarning("DPS estimate: could not observe an enemy RPC: " + error);
            errorLogged = true;
        }
    }

    void InstallHandler(Type type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler> handlers,
        uint rpcId, Type declaringType, Action<NetworkBehaviour, FastBufferReader> observe)
    {
        // Hooks are recorded per type and RPC id. An id already recorded is skipped, so repeated
        // installs never wrap a wrapper.
        if (!hooks.TryGetValue(type, out Dictionary<uint, Hook> byRpc)) hooks[type] = byRpc = new Dictionary<uint, Hook>();
        if (byRpc.ContainsKey(rpcId)) return;
        if (!handlers.TryGetValue(rpcId, out NetworkBehaviour.RpcReceiveHandler original)) return;
        // Handlers that are null, declared on another type or named differently are left in place
        // and logged once, so a handler replaced by other code is not wrapped.
        if (original == null || original.Method.DeclaringType != declaringType ||
            original.Method.Name != "__rpc_handler_" + rpcId)
        {
            if (!skippedLogged)
                log.LogWarning("DPS estimate: unsupported or modified target RPC handler; estimation skipped for that handler.");
            skippedLogged = true;
            return;
        }

        // The observer runs first and any exception it throws is caught. The original handler then
        // always runs with the same reader and parameters, so the game's damage path still
        // receives the message.
        NetworkBehaviour.RpcReceiveHandler wrapper = (target, reader, rparam) =>
        {
            try { observe(target, reader); }
            catch (Exception error)
            {
                if (!errorLogged) log.LogWarning("DPS estimate: RPC observation failed: " + error);
                errorLogged = true;
            }
            original(target, reader, rparam);
        };
        byRpc.Add(rpcId, new Hook { Original = original, Wrapper = wrapper, RpcId = rpcId });
        // Swapping the entry in the shared table is what makes Netcode call the wrapper for every
        // later receipt of this RPC on this type.
        handlers[rpcId] = wrapper;
        if (!installedLogged) log.LogInfo("DPS estimate: registered target RPC observer.");
        installedLogged = true;
    }

    public void Dispose()
    {
        // A handler is restored only if the table still holds our wrapper. If other code has
        // replaced the entry since, it is kept.
        foreach (KeyValuePair<Type, Dictionary<uint, Hook>> pair in hooks)
        {
            if (!table.TryGetValue(pair.Key, out var handlers)) continue;
            foreach (Hook hook in pair.Value.Values)
                if (handlers.TryGetValue(hook.RpcId, out var current) && current == hook.Wrapper)
                    handlers[hook.RpcId] = hook.Original; // Restore only our unmodified wrapper.
        }
        hooks.Clear();
    }

    sealed class Hook
    {
        public NetworkBehaviour.RpcReceiveHandler Original, Wrapper;
        public uint RpcId;
    }
}

/// <summary>
/// Reads Unity Netcode's deferred RPC copy. The callback must never retain the wrapper reader.
/// </summary>
internal static class DamageRpcReader
{
    public static void Read(FastBufferReader original, out DamageData damage, out NetworkBehaviourReference source)
    {
        // Copies the bytes from the current position onward into a temporary reader. The original
        // reader's position does not move, so the wrapped handler can read the same payload
        // afterwards.
        using (FastBufferReader reader = new FastBufferReader(original,
            Allocator.Temp, original.Length - original.Position, original.Position))
        {
            // The damage struct comes first, then the source reference, matching the order in
            // which this RPC payload is read here.
            reader.ReadValueSafe(out damage);
            reader.ReadValueSafe(out source);
        }
    }

    public static NetworkBehaviourReference ReadKillSource(FastBufferReader original)
    {
        // Only the source reference is read here, from a reader disposed at the end of the block.
        using (FastBufferReader reader = new FastBufferReader(original,
            Allocator.None, original.Length - original.Position, original.Position, Allocator.Temp))
        {
            reader.ReadValueSafe(out NetworkBehaviourReference source);
            return source;
        }
    }
}
