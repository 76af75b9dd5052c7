/*
 * Scales damage that one player deals to another and leaves every other hit as it is, and lets a
 * server push its own settings to connected clients. On load the plugin binds five config values
 * and applies the Harmony patches below; the damage prefix reads the Effective properties, which
 * return server-sent values once a sync has been received and local config otherwise. The server
 * sends its package to a peer after that peer's info handshake, and sends it again whenever a
 * setting changes. Clients register the receiver when networking starts and drop the synced values
 * when it is destroyed, which puts the local config back in force.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PvPDamageScale
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PvPDamageScalePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "snake.valheim.pvpdamagescale";
        public const string PluginName = "PvP Damage Scale";
        public const string PluginVersion = "1.0.0";
        /// <summary>
        /// Registration and invocation both use this string, so server and client must agree on it
        /// exactly.
        /// </summary>
        private const string RpcSyncName = "PvPDamageScale_Sync";

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private static ConfigEntry<bool> _cfgEnabled;
        private static ConfigEntry<float> _cfgPvPMultiplier;
        private static ConfigEntry<float> _cfgRangedMultiplier;
        private static ConfigEntry<float> _cfgElementalMultiplier;
        private static ConfigEntry<float> _cfgStaggerMultiplier;
        private static ConfigEntry<bool> _cfgDebugLog;
        /// <summary>
        /// Raised only by OnReceiveSync once a package has been read, and lowered by
        /// ClearServerSync; while it is false the _srv fields below are ignored.
        /// </summary>
        private static bool _hasServerSync;
        private static bool _srvEnabled;
        private static float _srvPvPMultiplier;
        private static float _srvRangedMultiplier;
        private static float _srvElementalMultiplier;
        private static float _srvStaggerMultiplier;

        /// <summary>
        /// Each property picks the server value while a sync is held, so code that reads them never
        /// needs to know where the value came from.
        /// </summary>
        internal static bool EffectiveEnabled => _hasServerSync ? _srvEnabled : _cfgEnabled.Value;
        internal static float EffectivePvPMultiplier => _hasServerSync ? _srvPvPMultiplier : _cfgPvPMultiplier.Value;
        internal static float EffectiveRangedMultiplier => _hasServerSync ? _srvRangedMultiplier : _cfgRangedMultiplier.Value;
        internal static float EffectiveElementalMultiplier => _hasServerSync ? _srvElementalMultiplier : _cfgElementalMultiplier.Value;
        internal static float EffectiveStaggerMultiplier => _hasServerSync ? _srvStaggerMultiplier : _cfgStaggerMultiplier.Value;
        /// <summary>
        /// Logging is never synced and stays a local choice; the null check covers reads before
        /// Awake has bound the entry.
        /// </summary>
        internal static bool DebugLog => _cfgDebugLog != null && _cfgDebugLog.Value;

        private void Awake()
        {
            Log = Logger;

            _cfgEnabled = Config.Bind("General", "Enabled", true,
                "Enable PvP damage scaling. PvE damage (to/from NPCs and monsters) is never modified.");

            // AcceptableValueRange keeps the file value within 0.05 to 5; OnReceiveSync clamps to
            // the same bounds.
            _cfgPvPMultiplier = Config.Bind("Multipliers", "PvPDamageMultiplier", 0.5f,
                new ConfigDescription(
                    "Overall PvP damage multiplier applied before armor (1.0 = vanilla, 0.5 = half damage before armor, 0.7 ≈ half final damage through heavy armor).",
                    new AcceptableValueRange<float>(0.05f, 5f)));

            _cfgRangedMultiplier = Config.Bind("Multipliers", "RangedMultiplier", 1.0f,
                new ConfigDescription(
                    "Extra multiplier for ranged PvP hits (bows, crossbows, thrown weapons, ranged staffs). Multiplies with PvPDamageMultiplier.",
                    new AcceptableValueRange<float>(0.05f, 5f)));

            _cfgElementalMultiplier = Config.Bind("Multipliers", "ElementalMultiplier", 1.0f,
                new ConfigDescription(
                    "Extra multiplier for elemental PvP damage (fire, frost, lightning, poison, spirit). Multiplies with PvPDamageMultiplier.",
                    new AcceptableValueRange<float>(0.05f, 5f)));

            // The lower bound is 0 rather than 0.05 so that PvP stagger can be switched off
            // entirely.
            _cfgStaggerMultiplier = Config.Bind("Multipliers", "StaggerMultiplier", 0.7f,
                new ConfigDescription(
                    "Stagger multiplier in PvP (1.0 = vanilla, 0.0 = disable PvP stagger).",
                    new AcceptableValueRange<float>(0f, 5f)));

            _cfgDebugLog = Config.Bind("Debug", "LogPvPHits", false,
                "Log scaled PvP hits to BepInEx log for testing.");

            // Any change to any entry in this config file goes through OnSettingChanged, which
            // only acts on a server.
            Config.SettingChanged += OnSettingChanged;

            _harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in this assembly, which means the four patch
            // classes below.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded (Enabled={_cfgEnabled.Value}, PvP={_cfgPvPMultiplier.Value}, Ranged={_cfgRangedMultiplier.Value}, Elemental={_cfgElementalMultiplier.Value}, Stagger={_cfgStaggerMultiplier.Value})");
        }

        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;
            if (_harmony != null)
            {
                // Removes only the patches registered under this plugin's id and leaves other
                // mods' patches in place.
                _harmony.UnpatchAll(PluginGuid);
            }
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // On a client, a change only alters the local fallback values, which are not used
            // while a server sync is held.
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                // Target 0 is the routed broadcast, so the new values reach every connected peer
                // at once.
                SendSyncToPeer(0);
            }
        }

        /// <summary>
        /// The write order (one bool, then PvP, ranged, elemental and stagger floats) must match
        /// the read order in OnReceiveSync. The values always come from this machine's own config.
        /// </summary>
        internal static ZPackage BuildSyncPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_cfgEnabled.Value);
            pkg.Write(_cfgPvPMultiplier.Value);
            pkg.Write(_cfgRangedMultiplier.Value);
            pkg.Write(_cfgElementalMultiplier.Value);
            pkg.Write(_cfgStaggerMultiplier.Value);
            return pkg;
        }

        internal static void SendSyncToPeer(long peerUid)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peerUid, RpcSyncName, BuildSyncPackage());
        }

        internal static void RegisterSyncRpc()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // Runs on both server and client; on the server the receiver returns at once, so only
            // clients act on it.
            ZRoutedRpc.instance.Register<ZPackage>(RpcSyncName, OnReceiveSync);
        }

        internal static void ClearServerSync()
        {
            _hasServerSync = false;
        }

        private static void OnReceiveSync(long sender, ZPackage pkg)
        {
            // A server never takes rules from a peer.
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null)
            {
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Packages from any peer other than the server are dropped; if no server peer is
            // found, the check is skipped and the package is accepted.
            if (server != null && sender != server.m_uid)
            {
                return;
            }

            try
            {
                _srvEnabled = pkg.ReadBool();
                // Clamping repeats the config ranges, so a received 10 is stored as 5 and a
                // received 0 becomes 0.05.
                _srvPvPMultiplier = Mathf.Clamp(pkg.ReadSingle(), 0.05f, 5f);
                _srvRangedMultiplier = Mathf.Clamp(pkg.ReadSingle(), 0.05f, 5f);
                _srvElementalMultiplier = Mathf.Clamp(pkg.ReadSingle(), 0.05f, 5f);
                _srvStaggerMultiplier = Mathf.Clamp(pkg.ReadSingle(), 0f, 5f);
                // The flag is raised only after all five values have been read.
                _hasServerSync = true;
                Log.LogInfo($"Synced PvP rules from server: Enabled={_srvEnabled}, PvP={_srvPvPMultiplier}, Ranged={_srvRangedMultiplier}, Elemental={_srvElementalMultiplier}, Stagger={_srvStaggerMultiplier}");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to parse server sync package: " + ex.Message);
            }
        }

    }

    [HarmonyPatch(typeof(ZNet), "Start")]
    internal static class ZNet_Start_Patch
    {
        private static void Postfix()
        {
            // Runs each time a network session starts; RegisterSyncRpc returns quietly when no
            // routed RPC instance exists.
            PvPDamageScalePlugin.RegisterSyncRpc();
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNet_OnDestroy_Patch
    {
        private static void Postfix()
        {
            // Leaving a session makes the next session start from local config until its server
            // sends a sync.
            PvPDamageScalePlugin.ClearServerSync();
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_Patch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // Only the server answers a handshake by sending its rules.
            if (__instance == null || !__instance.IsServer() || rpc == null)
            {
                return;
            }

            List<ZNetPeer> peers = __instance.GetPeers();
            if (peers == null)
            {
                return;
            }

            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                // Finds the peer whose connection carried this handshake; peers with uid 0 are
                // skipped, and the loop stops after the first match, so exactly one package goes
                // out.
                if (peer == null || peer.m_rpc != rpc || peer.m_uid == 0)
                {
                    continue;
                }
                PvPDamageScalePlugin.SendSyncToPeer(peer.m_uid);
                break;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_Patch
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the private m_nview field.
        /// </summary>
        private static void Prefix(Character __instance, ZNetView ___m_nview, HitData hit)
        {
            if (!PvPDamageScalePlugin.EffectiveEnabled)
            {
                return;
            }
            if (__instance == null || hit == null)
            {
                return;
            }
            if (!__instance.IsPlayer())
            {
                return;
            }
            // Only the machine that owns the victim's view scales the hit, so each hit is scaled
            // exactly once.
            if (___m_nview == null || !___m_nview.IsOwner())
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            // A player hitting itself is not PvP.
            bool isPvpAttacker = attacker != null && attacker.IsPlayer() && attacker != __instance;

            if (!isPvpAttacker)
            {
                // Fallback when the attacker cannot be resolved locally: a PlayerHit whose
                // attacker id is set and differs from the victim's own id still counts as PvP.
                ZDO victimZdo = ___m_nview.GetZDO();
                if (victimZdo != null && hit.m_hitType == HitData.HitType.PlayerHit &&
                    hit.m_attacker != ZDOID.None && hit.m_attacker != victimZdo.m_uid)
                {
                    isPvpAttacker = true;
                }
            }

            if (!isPvpAttacker)
            {
                return;
            }

            float baseMult = PvPDamageScalePlugin.EffectivePvPMultiplier;
            // Ranged compounds with the base value: PvP 0.5 and ranged 0.8 give 0.4.
            if (hit.m_ranged)
            {
                baseMult *= PvPDamageScalePlugin.EffectiveRangedMultiplier;
            }

            // The total before scaling is computed only when logging is on.
            float before = PvPDamageScalePlugin.DebugLog ? hit.m_damage.GetTotalDamage() : 0f;

            // A multiplier within 0.0001 of 1 is skipped, leaving the hit unchanged.
            if (Mathf.Abs(baseMult - 1f) > 0.0001f)
            {
                hit.m_damage.Modify(baseMult);
            }

            // This applies after Modify has scaled all damage types, so the two compound: fire 20
            // with PvP 0.5 and elemental 0.8 becomes 10 and then 8, while physical damage takes
            // only the 0.5.
            float elem = PvPDamageScalePlugin.EffectiveElementalMultiplier;
            if (Mathf.Abs(elem - 1f) > 0.0001f)
            {
                hit.m_damage.m_fire *= elem;
                hit.m_damage.m_frost *= elem;
                hit.m_damage.m_lightning *= elem;
                hit.m_damage.m_poison *= elem;
                hit.m_damage.m_spirit *= elem;
            }

            float stagger = PvPDamageScalePlugin.EffectiveStaggerMultiplier;
            if (Mathf.Abs(stagger - 1f) > 0.0001f)
            {
                // A value of 0 removes stagger from PvP hits; 0.7 keeps 70 percent of it.
                hit.m_staggerMultiplier *= stagger;
            }

            if (PvPDamageScalePlugin.DebugLog)
            {
                PvPDamageScalePlugin.Log.LogInfo(
                    $"Scaled PvP hit on {__instance.GetHoverName()}: {before:F1} -> {hit.m_damage.GetTotalDamage():F1} (mult={baseMult:F2}, ranged={hit.m_ranged}, elem={elem:F2}, stag={stagger:F2})");
            }
        }
    }
}
