/*
 * Observes enemy and training-target damage RPCs, and enemy kill RPCs, by replacing entries in
 * Netcode's static RPC handler table with wrappers. Each wrapper first hands the target and
 * message reader to a callback, then runs the original handler. Install works per type and
 * replaces a handler only if it is the expected generated handler; anything else is skipped with a
 * single warning. Dispose restores each original only where its wrapper is still in place.
 * DamageRpcReader lets callbacks parse the payload through a separate reader, leaving the original
 * reader's position for the real handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

internal sealed class DamageRpcHooks : IDisposable
{
    /// <summary>
    /// These ids serve both as table keys and to build the expected handler name checked in
    /// InstallHandler.
    /// </summary>
    private const uint EnemyDamageRpcId = 3500258196;
    private const uint TrainingDamageRpcId = 4264469793;
    private const uint EnemyKillRpcId = 3954280513;
    /// <summary>
    /// Netcode's own table, reached by reflection. Editing it changes which delegate Netcode calls
    /// for an RPC on that type.
    /// </summary>
    private readonly Dictionary<Type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler>> table;
    /// <summary>
    /// Wrappers installed, by type and RPC id. This prevents wrapping twice and tells Dispose what
    /// to restore.
    /// </summary>
    private readonly Dictionary<Type, Dictionary<uint, Hook>> hooks = new Dictionary<Type, Dictionary<uint, Hook>>();
    private readonly Action<NetworkBehaviour, FastBufferReader> observeDamage;
    private readonly Action<NetworkBehaviour, FastBufferReader> observeKill;
    private readonly ManualLogSource log;
    /// <summary>
    /// Each flag limits its warning or info message to one log line for this object's lifetime.
    /// errorLogged is shared by install errors and observation errors.
    /// </summary>
    private bool installedLogged;
    private bool skippedLogged;
    private bool errorLogged;

    public DamageRpcHooks(ManualLogSource log,
        Action<NetworkBehaviour, FastBufferReader> observeDamage,
        Action<NetworkBehaviour, FastBufferReader> observeKill)
    {
        this.log = log;
        this.observeDamage = observeDamage;
        this.observeKill = observeKill;
        // A missing field or a table of another type throws here, so hooking fails at construction
        // rather than later.
        FieldInfo field = typeof(NetworkBehaviour).GetField("__rpc_func_table",
            BindingFlags.Static | BindingFlags.NonPublic);
        if (field == null) throw new MissingFieldException("NetworkBehaviour.__rpc_func_table");
        table = field.GetValue(null) as Dictionary<Type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler>>;
        if (table == null) throw new InvalidOperationException("Unsupported RPC table type.");
    }

    public void InstallExisting()
    {
        // Only types already present in the table at the time of the call are covered.
        foreach (Type type in table.Keys) Install(type);
    }

    public void Install(Type type)
    {
        try
        {
            // A type that is both an EnemyPart and a training target is hooked as an enemy.
            bool enemy = typeof(EnemyPart).IsAssignableFrom(type);
            bool training = typeof(DynamicTrainingTarget).IsAssignableFrom(type);
            if (!enemy && !training) return;
            uint rpcId = enemy ? EnemyDamageRpcId : TrainingDamageRpcId;
            // This is the class expected to declare the original handler. It is the base class,
            // not the concrete type being hooked.
            Type declaring = enemy ? typeof(EnemyPart) : typeof(ObjectTarget);
            if (!table.TryGetValue(type, out Dictionary<uint, NetworkBehaviour.RpcReceiveHandler> handlers)) return;
            InstallHandler(type, handlers, rpcId, declaring, observeDamage);
            // Only EnemyCore types get the kill hook, and its handler is expected on EnemyPart.
            if (typeof(EnemyCore).IsAssignableFrom(type))
                InstallHandler(type, handlers, EnemyKillRpcId, typeof(EnemyPart), observeKill);
        }
        catch (Exception ex)
        {
            if (!errorLogged)
                log.LogWarning("DPS estimate: could not observe an enemy RPC: " + ex);
            errorLogged = true;
        }
    }

    private void InstallHandler(Type type, Dictionary<uint, NetworkBehaviour.RpcReceiveHandler> handlers,
        uint rpcId, Type declaringType, Action<NetworkBehaviour, FastBufferReader> observe)
    {
        if (!hooks.TryGetValue(type, out Dictionary<uint, Hook> byType))
            hooks[type] = byType = new Dictionary<uint, Hook>();
        // If this RPC is already wrapped for this type, a repeat Install must not wrap the
        // wrapper.
        if (byType.ContainsKey(rpcId)) return;
        if (!handlers.TryGetValue(rpcId, out NetworkBehaviour.RpcReceiveHandler original)) return;
        // A handler is replaced only if it is a method named "__rpc_handler_" plus the id,
        // declared on the expected class.
        if (original == null || original.Method.DeclaringType != declaringType ||
            original.Method.Name != "__rpc_handler_" + rpcId)
        {
            if (!skippedLogged)
                log.LogWarning("DPS estimate: unsupported or modified target RPC handler; estimation skipped for that handler.");
            skippedLogged = true;
            return;
        }
        // The observer runs first, so it sees the reader at the start of the payload. Its
        // exceptions are caught so the original handler always runs.
        NetworkBehaviour.RpcReceiveHandler wrapper = (target, reader, rpcParams) =>
        {
            try { observe(target, reader); }
            catch (Exception ex)
            {
                if (!errorLogged) log.LogWarning("DPS estimate: RPC observation failed: " + ex);
                errorLogged = true;
            }
            original(target, reader, rpcParams);
        };
        // The original is stored before the table entry is swapped, so Dispose can restore it.
        byType.Add(rpcId, new Hook { Original = original, Wrapper = wrapper, RpcId = rpcId });
        handlers[rpcId] = wrapper;
        if (!installedLogged) log.LogInfo("DPS estimate: registered target RPC observer.");
        installedLogged = true;
    }

    public void Dispose()
    {
        foreach (KeyValuePair<Type, Dictionary<uint, Hook>> typePair in hooks)
        {
            // An entry is restored only if it still holds our wrapper, so a handler set later by
            // other code is left in place.
            if (!table.TryGetValue(typePair.Key, out Dictionary<uint, NetworkBehaviour.RpcReceiveHandler> handlers)) continue;
            foreach (Hook hook in typePair.Value.Values)
                if (handlers.TryGetValue(hook.RpcId, out NetworkBehaviour.RpcReceiveHandler current) && current == hook.Wrapper)
                    handlers[hook.RpcId] = hook.Original;
        }
        // Clearing the hooks lets a later Install wrap the restored handlers again.
        hooks.Clear();
    }

    private sealed class Hook
    {
        public NetworkBehaviour.RpcReceiveHandler Original;
        public NetworkBehaviour.RpcReceiveHandler Wrapper;
        public uint RpcId;
    }
}

internal static class DamageRpcReader
{
    public static void Read(FastBufferReader original, out DamageData damage, out NetworkBehaviourReference source)
    {
        // Creates a second reader over the bytes from the current position onward, with its own
        // position. The payload is expected to start with DamageData followed by the source
        // reference.
        using (FastBufferReader copy = new FastBufferReader(original, Allocator.None, original.Length - original.Position, original.Position, Allocator.Temp))
        {
            copy.ReadValueSafe(out damage);
            copy.ReadValueSafe(out source);
        }
    }

    public static NetworkBehaviourReference ReadKillSource(FastBufferReader original)
    {
        // Kill payloads are read the same way, but start directly with the source reference.
        using (FastBufferReader copy = new FastBufferReader(original, Allocator.None, original.Length - original.Position, original.Position, Allocator.Temp))
        {
            copy.ReadValueSafe(out NetworkBehaviourReference source);
            return source;
        }
    }
}
