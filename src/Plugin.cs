using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

[BepInPlugin("galvabex.mycopunk.dpschecker", "DPS Checker", "0.2.0")]
[BepInDependency("renbelia.mycopunk.modkit",
    BepInDependency.DependencyFlags.HardDependency)]
[BepInProcess("Mycopunk.exe")]
[MycoMod(null, ModFlags.IsClientSide)]
public sealed class Plugin : BaseUnityPlugin
{
    private readonly LocalDpsLabel localLabel = new LocalDpsLabel();
    private readonly BurstLabel burstLabel = new BurstLabel();
    private readonly StatsText fallbackText = new StatsText();
    /// <summary>
    /// Static so the static Harmony callbacks can reach it. Local damage and kills go into it, and
    /// its snapshots feed the HUD label, the fallback GUI, the network tick and the shared stats
    /// channel.
    /// </summary>
    private static readonly DpsWindow Window = new DpsWindow();
    /// <summary>
    /// Enemy cores already credited to a teammate as an estimated kill. The membership check in
    /// RecordEstimatedKill keeps a core from counting twice when its kill is seen more than once.
    /// The set is emptied on every stats reset.
    /// </summary>
    private static readonly HashSet<EnemyCore> EstimatedKills
        = new HashSet<EnemyCore>();
    /// <summary>
    /// Per-client damage and kill estimates built from teammate damage this client observes.
    /// TryGetRemoteStats uses them when networked stats are missing or incomplete.
    /// </summary>
    private static readonly EstimatedDps Estimates = new EstimatedDps();
    /// <summary>
    /// Set only once the essential damage hooks are in place, and cleared in OnDestroy. Every
    /// static hook returns early while it is null, so callbacks that run after teardown do nothing.
    /// </summary>
    internal static Plugin Instance { get; private set; }
    /// <summary>
    /// May be null if the field is not found. LateUpdate checks this before reading it and passes
    /// null gear HUDs to the label instead.
    /// </summary>
    private static readonly FieldInfo GearHuds = AccessTools.Field(
        typeof(Player), "gearHUDs");
    private Harmony harmony;
    private bool ready;
    private bool localHudFailed;
    private bool missionHooksReady;
    private DpsNetwork network;
    private DamageRpcHooks damageRpcHooks;
    /// <summary>
    /// These one-shot flags are static and are not reset by ResetStats or OnDestroy, so each
    /// diagnostic message is written at most once per process.
    /// </summary>
    private static bool estimateErrorLogged;
    private static bool estimateRpcLogged;
    private static bool estimateEventLogged;
    private static bool estimateMissingSourceLogged;
    private static bool estimateUnknownSourceLogged;
    private static bool estimateSuccessLogged;
    private bool estimateDisplayLogged;

    /// <summary>
    /// Hooks are installed in separate stages. Only the first stage is essential: if it fails, the
    /// plugin unpatches and returns, leaving ready false and Instance null. The later stages only
    /// log a warning on failure, so local DPS keeps working without them.
    /// </summary>
    private void Awake()
    {
        try
        {
            harmony = new Harmony("mycopunk.dpschecker");
            harmony.Patch(AccessTools.Method(typeof(PlayerData),
                "OnLocalPlayerDamageTarget"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(OnDamage)));
            harmony.Patch(AccessTools.Method(typeof(PlayerData),
                "OnLocalPlayerKillTarget"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(OnLocalKill)));
            SceneManager.sceneLoaded += OnSceneLoaded;
            network = new DpsNetwork(Logger);
            // Set before the channel is published, because StatsFor returns null whenever Instance
            // is null.
            Instance = this;
            MycopunkShared.ModChannels.Publish("MycopunkShared.DpsChecker.Stats.v1",
                (Func<ulong, string>)StatsFor);
            // Gates Update, LateUpdate and OnGUI, so none of them run unless the essential hooks
            // succeeded.
            ready = true;
            MycopunkShared.Hotkeys.ReportConflicts(this);
            Logger.LogInfo("DPS Checker loaded.");
        }
        catch (Exception e)
        {
            Logger.LogError("DPS Checker could not hook damage events: " + e);
            if (harmony != null) harmony.UnpatchSelf();
            return;
        }
        try
        {
            // The Initialize postfix covers HUDs created later. The loop below attaches labels to
            // HUDs that already exist, reading their player through the "player" field by
            // reflection.
            harmony.Patch(AccessTools.Method(typeof(TeammateHUD), "Initialize"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(
                    OnTeammateInitialize)));
            FieldInfo field = AccessTools.Field(typeof(TeammateHUD), "player");
            if (field != null)
                foreach (TeammateHUD hud in UnityEngine.Object.FindObjectsByType<
                    TeammateHUD>(FindObjectsInactive.Include))
                    if (field.GetValue(hud) is Player player)
                        OnTeammateInitialize(hud, player);
        }
        catch (Exception e)
        {
            Logger.LogWarning(
                "DPS teammate HUD could not be hooked: " + e);
        }
        try
        {
            // When these hooks succeed, stats reset at mission start and when the manager is
            // destroyed. Otherwise OnSceneLoaded performs the reset instead.
            harmony.Patch(AccessTools.Method(typeof(MissionManager),
                "OnMissionStarted_Client"),
                postfix: new HarmonyMethod(typeof(Plugin),
                nameof(OnMissionBoundary)));
            // Installed as a prefix so the reset runs while MissionManager.Instance still refers
            // to the manager being destroyed, which the identity check in OnMissionBoundary relies
            // on.
            harmony.Patch(AccessTools.Method(typeof(MissionManager), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(Plugin),
                nameof(OnMissionBoundary)));
            missionHooksReady = true;
        }
        catch (Exception e)
        {
            Logger.LogWarning(
                "DPS mission reset hooks could not be installed: " + e);
        }
        try
        {
            // Server-side prefixes see damage and kills directly on the host. Pure clients depend
            // on the RPC hooks installed below.
            harmony.Patch(AccessTools.Method(typeof(EnemyPart),
                "ApplyDamage_Server"), prefix: new HarmonyMethod(typeof(Plugin),
                nameof(OnEnemyDamageServer)));
            harmony.Patch(AccessTools.Method(typeof(ObjectTarget),
                "ApplyDamage_Server"), prefix: new HarmonyMethod(typeof(Plugin),
                nameof(OnObjectDamageServer)));
            harmony.Patch(AccessTools.Method(typeof(EnemyPart),
                "Kill_Server"), prefix: new HarmonyMethod(typeof(Plugin),
                nameof(OnEnemyKillServer)));
            damageRpcHooks = new DamageRpcHooks(Logger, OnEnemyDamageRpc, OnEnemyKillRpc);
            // Each NetworkBehaviour that finishes initialising gets its concrete type passed to
            // the RPC hooks. InstallExisting then covers instances already alive when the plugin
            // loaded.
            harmony.Patch(AccessTools.Method(typeof(NetworkBehaviour),
                "InitializeVariables"), postfix: new HarmonyMethod(typeof(Plugin),
                nameof(OnNetworkVariablesInitialized)));
            damageRpcHooks.InstallExisting();
            Logger.LogInfo("DPS estimate: damage hooks installed.");
        }
        catch (Exception e)
        {
            Logger.LogWarning("DPS estimation could not be hooked: " + e);
        }
    }

    /// <summary>
    /// Unpatching comes first so no hook fires into state that is being cleared. Publishing null
    /// withdraws the stats function from the shared channel.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (harmony != null) harmony.UnpatchSelf();
        if (damageRpcHooks != null) damageRpcHooks.Dispose();
        if (network != null) network.Dispose();
        localLabel.Clear();
        burstLabel.Clear();
        Instance = null;
        MycopunkShared.ModChannels.Publish("MycopunkShared.DpsChecker.Stats.v1",
            null);
        foreach (TeammateDpsLabel label in UnityEngine.Object.FindObjectsByType<
            TeammateDpsLabel>(FindObjectsInactive.Include))
            UnityEngine.Object.Destroy(label);
        Window.Clear();
        Estimates.Clear();
        EstimatedKills.Clear();
    }

    /// <summary>
    /// Labels are cleared because the previous scene's HUD objects are gone. Resetting
    /// localHudFailed lets LateUpdate try building the local HUD again.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!missionHooksReady) ResetStats();
        localLabel.Clear();
        burstLabel.Clear();
        localHudFailed = false;
    }

    /// <summary>
    /// Used both as a postfix for mission start and as a prefix for OnDestroy. Only the current
    /// singleton manager triggers a reset, so a stray manager being destroyed does not wipe the
    /// stats.
    /// </summary>
    private static void OnMissionBoundary(MissionManager __instance)
    {
        if (Instance == null || __instance != MissionManager.Instance) return;
        try { Instance.ResetStats(); }
        catch (Exception e) { Instance.Logger.LogWarning(
            "DPS mission reset failed: " + e); }
    }

    private void ResetStats()
    {
        Window.Clear();
        Estimates.Clear();
        EstimatedKills.Clear();
        if (network != null) network.ClearValues();
    }

    /// <summary>
    /// Counts only hits on enemy-typed targets or training dummies. Zero, negative, NaN and
    /// infinite amounts are dropped. Each accepted hit feeds both the rolling window and the burst
    /// tracker.
    /// </summary>
    private static void OnDamage(ref DamageCallbackData data)
    {
        float amount = data.damageData.damage;
        if (data.target == null || ((data.target.Type & FollowTypes.Enemy) == 0
            && !(data.target is DynamicTrainingTarget)) || amount <= 0f
            || float.IsNaN(amount) || float.IsInfinity(amount)) return;
        Window.Add(Time.unscaledTime, amount);
        Window.AddBurst(Time.unscaledTime, amount);
    }

    private void Update()
    {
        if (!ready) return;
        // Hands the current local snapshot to the network each frame.
        network.Tick(Window.Snapshot(Time.unscaledTime));
    }

    /// <summary>
    /// Runs after the frame's updates. Any exception turns the local HUD off until the next scene
    /// load rather than throwing every frame. Both labels are given the title text, which may be
    /// null.
    /// </summary>
    private void LateUpdate()
    {
        if (!ready) return;
        if (localHudFailed) return;
        try
        {
            PlayerLook look = PlayerLook.Instance;
            Player player = Player.LocalPlayer;
            EquippableHUDOverlay[] gearHuds = player != null
                && GearHuds != null ? GearHuds.GetValue(player)
                as EquippableHUDOverlay[] : null;
            localLabel.Refresh(look != null ? look.PlayerTitleText : null,
                gearHuds, Window.Snapshot(Time.unscaledTime));
            float remaining;
            // Burst also reports through remaining a second value that the burst label receives
            // alongside the burst amount.
            double burst = Window.Burst(Time.unscaledTime, out remaining);
            burstLabel.Refresh(look != null ? look.PlayerTitleText : null,
                burst, remaining);
        }
        catch (Exception e)
        {
            localHudFailed = true;
            localLabel.Clear();
            burstLabel.Clear();
            Logger.LogWarning("DPS local HUD could not be created: " + e);
        }
    }

    private static void OnLocalKill(ref KillCallbackData data)
    {
        // Only kills of enemy cores count, so kills of individual enemy parts are ignored.
        if (data.target is EnemyCore) Window.AddKill();
    }
    /// <summary>
    /// Function published on the shared mod channel. The local client reads its own window and is
    /// never marked as estimated. Remote clients are marked as estimated when their DPS came from
    /// local estimation or their totals are unknown. Any exception yields null.
    /// </summary>
    private static string StatsFor(ulong clientId)
    {
        try
        {
            if (Instance == null) return null;
            NetworkManager net = NetworkManager.Singleton;
            CombatStats stats;
            bool estimated, totalsEstimated;
            if (net != null && clientId == net.LocalClientId)
            {
                CombatStats local = Window.Snapshot(Time.unscaledTime);
                return MycopunkShared.ModChannels.FormatDps(
                    local.Max, local.Kills, false);
            }
            if (!Instance.TryGetRemoteStats(clientId, out stats, out estimated,
                out totalsEstimated)) return null;
            return MycopunkShared.ModChannels.FormatDps(stats.Max, stats.Kills,
                estimated || !stats.TotalsKnown);
        }
        catch { return null; }
    }

    /// <summary>
    /// Networked stats take priority. If their totals or damage are unknown and an estimate exists,
    /// the gaps are filled from the estimate and the higher of the two peaks is kept. For example,
    /// a networked Max of 120 with totals unknown, plus an estimate of Max 150 and 3 kills, gives
    /// Max 150 and Kills 3. Without networked stats, the estimate is returned with both flags true,
    /// and the result is whether an estimate existed.
    /// </summary>
    internal bool TryGetRemoteStats(ulong clientId, out CombatStats stats,
        out bool dpsEstimated, out bool totalsEstimated)
    {
        CombatStats estimate;
        bool hasEstimate = Estimates.TryGet(clientId, Time.unscaledTime,
            out estimate);
        if (network.TryGet(clientId, out stats))
        {
            dpsEstimated = false;
            totalsEstimated = !stats.TotalsKnown || !stats.DamageKnown;
            if (totalsEstimated && hasEstimate)
            {
                stats.Max = Math.Max(stats.Max, estimate.Max);
                if (!stats.TotalsKnown) stats.Kills = estimate.Kills;
                if (!stats.DamageKnown)
                    stats.TotalDamage = estimate.TotalDamage;
            }
            return true;
        }
        dpsEstimated = totalsEstimated = true;
        stats = estimate;
        return hasEstimate;
    }

    private static void OnEnemyDamageServer(EnemyPart __instance,
        DamageData data, IDamageSource source)
    {
        RecordEstimate(__instance, data, source, false);
    }
    /// <summary>
    /// Among object targets, only training dummies are recorded, matching the filter in OnDamage.
    /// </summary>
    private static void OnObjectDamageServer(ObjectTarget __instance,
        DamageData data, IDamageSource source)
    {
        if (__instance is DynamicTrainingTarget)
            RecordEstimate(__instance, data, source, false);
    }
    /// <summary>
    /// Prefix on the kill. The IsAlive check uses the core's state before the kill is applied.
    /// </summary>
    private static void OnEnemyKillServer(EnemyPart __instance,
        IDamageSource source)
    {
        EnemyCore core = __instance as EnemyCore;
        if (core != null && core.IsAlive) RecordEstimatedKill(core, source);
    }
    /// <summary>
    /// Runs only on pure clients, since the host already sees kills through Kill_Server. If the
    /// source reference cannot be resolved, source stays null and no kill is recorded.
    /// </summary>
    private static void OnEnemyKillRpc(NetworkBehaviour target,
        FastBufferReader reader)
    {
        try
        {
            EnemyCore core = target as EnemyCore;
            if (core == null || core.IsServer || !core.IsClient) return;
            NetworkBehaviourReference behaviour = DamageRpcReader
                .ReadKillSource(reader);
            NetworkBehaviour sourceBehaviour;
            IDamageSource source = behaviour.TryGet(out sourceBehaviour)
                ? sourceBehaviour as IDamageSource : null;
            RecordEstimatedKill(core, source);
        }
        catch (Exception e) { LogEstimateError(e); }
    }
    /// <summary>
    /// The local player's kills are skipped because OnLocalKill already counts them. A core is
    /// added to the set only after a remote attacker is resolved, so a kill that could not be
    /// attributed can still be credited later.
    /// </summary>
    private static void RecordEstimatedKill(EnemyCore core,
        IDamageSource source)
    {
        try
        {
            if (Instance == null || source == null
                || EstimatedKills.Contains(core)) return;
            Player player = AttackerResolver.Resolve(source);
            if (player == null || player.IsLocalPlayer) return;
            EstimatedKills.Add(core);
            Estimates.AddKill(player.OwnerClientId);
        }
        catch (Exception e) { LogEstimateError(e); }
    }

    /// <summary>
    /// Installs hooks once per concrete type. Only enemy parts and training dummies are of
    /// interest.
    /// </summary>
    private static void OnNetworkVariablesInitialized(NetworkBehaviour __instance)
    {
        if (Instance != null && Instance.damageRpcHooks != null
            && (__instance is EnemyPart || __instance is DynamicTrainingTarget))
            Instance.damageRpcHooks.Install(__instance.GetType());
    }
    /// <summary>
    /// Client-side counterpart of the server damage prefixes. The RPC payload is parsed into damage
    /// data and a source reference, and RecordEstimate is told the event came from a client.
    /// </summary>
    private static void OnEnemyDamageRpc(NetworkBehaviour target,
        FastBufferReader reader)
    {
        try
        {
            if (!(target is EnemyPart) && !(target is DynamicTrainingTarget)) return;
            if (target.IsServer || !target.IsClient) return;
            if (!estimateRpcLogged && Instance != null)
            {
                estimateRpcLogged = true;
                Instance.Logger.LogInfo(
                    "DPS estimate: received a target damage RPC.");
            }
            DamageData data;
            NetworkBehaviourReference sourceBehaviour;
            DamageRpcReader.Read(reader, out data, out sourceBehaviour);
            NetworkBehaviour source;
            RecordEstimate(target, data, sourceBehaviour.TryGet(out source)
                ? source as IDamageSource : null, true);
        }
        catch (Exception e)
        {
            LogEstimateError(e);
        }
    }

    /// <summary>
    /// The target must be a live ITarget. Client-reported events are ignored on the host, which
    /// already records the same damage through the server prefixes. Damage is then credited to the
    /// resolved remote attacker's client id. The local player is excluded because OnDamage covers
    /// that player.
    /// </summary>
    private static void RecordEstimate(NetworkBehaviour target,
        DamageData data, IDamageSource source, bool client)
    {
        try
        {
            ITarget damaged = target as ITarget;
            if (Instance == null || target == null || damaged == null
                || !damaged.IsAlive || (client && target.IsHost)) return;
            if (!estimateEventLogged)
            {
                estimateEventLogged = true;
                Instance.Logger.LogInfo(
                    "DPS estimate: received a target damage event.");
            }
            if (source == null)
            {
                // The flag is set after the check, so this message is logged only the first time a
                // source is missing.
                if (!estimateMissingSourceLogged)
                    Instance.Logger.LogInfo(
                        "DPS estimate: an event had no networked damage source.");
                estimateMissingSourceLogged = true;
                return;
            }
            Player player = AttackerResolver.Resolve(source);
            if (player == null)
            {
                if (!estimateUnknownSourceLogged)
                    Instance.Logger.LogInfo(
                    "DPS estimate: could not match a damage source to a player (" +
                        source.GetType().Name + ").");
                estimateUnknownSourceLogged = true;
                return;
            }
            if (player.IsLocalPlayer) return;
            // The amount is passed through unfiltered. The checks below only decide whether to
            // write the one-time success message.
            Estimates.Add(player.OwnerClientId, Time.unscaledTime, data.damage);
            if (data.damage > 0f && !float.IsNaN(data.damage)
                && !float.IsInfinity(data.damage) && !estimateSuccessLogged)
            {
                estimateSuccessLogged = true;
                Instance.Logger.LogInfo(
                    "DPS estimate: recorded teammate damage.");
            }
        }
        catch (Exception e) { LogEstimateError(e); }
    }
    /// <summary>
    /// Per-instance flag, so this is logged once for each plugin instance.
    /// </summary>
    internal void LogEstimateDisplay()
    {
        if (estimateDisplayLogged) return;
        estimateDisplayLogged = true;
        Logger.LogInfo("DPS estimate: displayed a teammate estimate on the HUD.");
    }
    private static void LogEstimateError(Exception e)
    {
        if (!estimateErrorLogged && Instance != null)
        {
            estimateErrorLogged = true;
            Instance.Logger.LogWarning(
                "DPS estimation missed a damage event: " + e);
        }
    }

    /// <summary>
    /// An existing label component is reused, so re-initialising a HUD does not stack labels. When
    /// initialisation fails, the component is destroyed so no half-built label is left behind.
    /// </summary>
    private static void OnTeammateInitialize(TeammateHUD __instance,
        Player player)
    {
        TeammateDpsLabel label = null;
        try
        {
            label = __instance.GetComponent<TeammateDpsLabel>();
            if (label == null)
                label = __instance.gameObject.AddComponent<TeammateDpsLabel>();
            if (!label.Initialize(__instance, player))
            {
                UnityEngine.Object.Destroy(label);
                if (Instance != null)
                    Instance.Logger.LogWarning(
                        "DPS teammate label could not be created (TeammateHUD fields not found).");
            }
        }
        catch (Exception e)
        {
            if (label != null) UnityEngine.Object.Destroy(label);
            if (Instance != null)
                Instance.Logger.LogWarning(
                    "DPS teammate label could not be created: " + e);
        }
    }
    /// <summary>
    /// Fallback IMGUI box, drawn only while the HUD-attached local label is not visible.
    /// </summary>
    private void OnGUI()
    {
        Player player = Player.LocalPlayer;
        if (!ready || player == null || localLabel.Visible) return;
        GUI.Box(new Rect(20f, 20f, 420f, 44f), GUIContent.none);
        GUI.Label(new Rect(30f, 28f, 400f, 24f),
            fallbackText.Get(Window.Snapshot(Time.unscaledTime), false, false, true));
    }
}
/// <summary>
/// Last stats received per client id, stored with the time they arrived.
/// </summary>
internal sealed class RemoteDps
{
    private readonly Dictionary<ulong, Sample> values = new Dictionary<ulong, Sample>();
    /// <summary>
    /// Rejects samples with any negative, NaN or infinite value. When totals are unknown, Max
    /// becomes a running peak of the previous Max, the reported Max and the current Dps. For
    /// example, a previous Max of 80 with a new Max of 0 and Dps of 95 stores 95.
    /// </summary>
    public bool Set(ulong id, CombatStats value, float time)
    {
        if (value.Dps < 0f || float.IsNaN(value.Dps)
            || float.IsInfinity(value.Dps) || value.Max < 0f
            || float.IsNaN(value.Max) || float.IsInfinity(value.Max)
            || value.TotalDamage < 0f || float.IsNaN(value.TotalDamage)
            || float.IsInfinity(value.TotalDamage)
            || value.Kills < 0) return false;
        if (!value.TotalsKnown
            && values.TryGetValue(id, out Sample previous))
            value.Max = Math.Max(value.Max, Math.Max(
                previous.Value.Max, value.Dps));
        else if (!value.TotalsKnown)
            value.Max = Math.Max(value.Max, value.Dps);
        values[id] = new Sample { Value = value, Time = time };
        return true;
    }
    /// <summary>
    /// Returns a sample only while it is less than 3 seconds old. Older samples count as absent but
    /// stay stored until replaced or removed.
    /// </summary>
    public bool TryGet(ulong id, float time, out CombatStats value)
    {
        if (values.TryGetValue(id, out Sample sample)
            && time - sample.Time < 3f)
        {
            value = sample.Value;
            return true;
        }
        value = default(CombatStats);
        return false;
    }
    public void Remove(ulong id)
    {
        values.Remove(id);
    }
    public void Clear()
    {
        values.Clear();
    }
    private struct Sample
    {
        public CombatStats Value;
        public float Time;
    }
}
public sealed class TeammateDpsLabel : MonoBehaviour
{
    /// <summary>
    /// Looks the field up as both public and non-public, so either visibility is found.
    /// </summary>
    private static readonly FieldInfo NameField = typeof(TeammateHUD).GetField(
        "nameText", BindingFlags.NonPublic | BindingFlags.Instance
        | BindingFlags.Public);
    /// <summary>
    /// Starts from default stats with both flags true, so if Plugin.Instance is null the text shows
    /// defaults marked as estimated.
    /// </summary>
    private static readonly TeammateDpsText.StatsSource FromPlugin
        = (ulong id, out CombatStats stats, out bool dpsEstimated,
            out bool totalsEstimated) =>
        {
            stats = default(CombatStats);
            dpsEstimated = totalsEstimated = true;
            return Plugin.Instance != null && Plugin.Instance.TryGetRemoteStats(
                id, out stats, out dpsEstimated, out totalsEstimated);
        };
    /// <summary>
    /// LineId and LineOrder identify this label's line in the shared teammate HUD and set its
    /// position among other lines.
    /// </summary>
    internal const string LineId = "galvabex.dpschecker";
    internal const int LineOrder = 100;
    /// <summary>
    /// The callback runs whenever an estimated value is shown. LogEstimateDisplay keeps the
    /// resulting log to a single message.
    /// </summary>
    private readonly TeammateDpsText text = new TeammateDpsText(FromPlugin,
        delegate { if (Plugin.Instance != null) Plugin.Instance.LogEstimateDisplay(); });
    private Player player;
    private TeammateHUD owner;
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI label;
    private float nextUpdate;

    /// <summary>
    /// Returns false when the name text or the shared HUD line is unavailable, and the caller then
    /// destroys this component. Refresh runs at once so the line is filled before the first Update.
    /// </summary>
    internal bool Initialize(TeammateHUD hud, Player teammate)
    {
        owner = hud; player = teammate;
        nameText = NameField != null
            ? NameField.GetValue(hud) as TextMeshProUGUI : null;
        label = MycopunkShared.UnityTeammateHud.AddText(hud, LineId, LineOrder);
        if (label == null || nameText == null) return false;
        nextUpdate = 0f;
        Refresh();
        return true;
    }

    /// <summary>
    /// Throttles refreshes to one every 0.25 seconds of unscaled time.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + 0.25f;
        Refresh();
    }

    private void Refresh()
    {
        if (label == null || nameText == null || player == null) return;
        string value = text.Get(player.OwnerClientId);
        // Text is reassigned only when it changed, while colour and size are copied from the name
        // text every refresh so the line matches it. Place then lays out the owner HUD's lines.
        if (label.text != value) label.text = value;
        label.color = nameText.color;
        label.fontSize = nameText.fontSize;
        MycopunkShared.UnityTeammateHud.Place(owner);
    }

    private void OnDestroy()
    {
        // Removes only this mod's line from the shared HUD, identified by LineId.
        if (owner != null) MycopunkShared.UnityTeammateHud.Remove(owner, LineId);
    }
}
internal sealed class TeammateDpsText
{
    private readonly StatsSource source;
    private readonly Action estimateShown;
    private readonly StatsText text = new StatsText();
    internal delegate bool StatsSource(ulong clientId, out CombatStats stats,
        out bool dpsEstimated, out bool totalsEstimated);

    public TeammateDpsText(StatsSource source, Action estimateShown)
    {
        this.source = source; this.estimateShown = estimateShown;
    }

    /// <summary>
    /// When the source has no stats, default stats are shown marked as estimated. estimateShown
    /// fires only when real stats were found and the DPS came from estimation.
    /// </summary>
    public string Get(ulong clientId)
    {
        CombatStats stats;
        bool estimated, totalsEstimated;
        if (!source(clientId, out stats, out estimated,
            out totalsEstimated))
        {
            stats = default(CombatStats);
            estimated = totalsEstimated = true;
        }
        else if (estimated && estimateShown != null) estimateShown();
        return text.Get(stats, estimated, totalsEstimated, false);
    }
}
