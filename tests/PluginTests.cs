/*
 * Checks the plug-in through the stubs. Load writes a settings file and starts the plug-in with
 * the console captured, StartZNet creates ZRoutedRpc.instance, and Hit builds a victim and an
 * attacker and runs the damage call so each test can read back the hit as the plug-in left it. The
 * asserts cover clamping, the multiplier arithmetic, which hits count as PvP, and rules sync.
 */
using System;
using System.IO;
using System.Linq;
using PvPDamageScale;
using Xunit;

/// <summary>
/// Each test loads the plug-in as the mod loader does and unloads it after. The plug-in keeps its
/// state in statics, so the tests share one class and run one after another.
/// </summary>
public class PluginTests : IDisposable
{
    private const string SyncRpc = "PvPDamageScale_Sync";
    /// <summary>
    /// Built the same way BaseUnityPlugin builds its settings path, so the file Load writes is the
    /// one the plug-in reads.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", PvPDamageScalePlugin.PluginGuid + ".cfg");
    /// <summary>
    /// Characters stay in a static list and Find returns the first match, so ids keep counting
    /// across tests; otherwise a hit could resolve to an earlier test's character.
    /// </summary>
    private static uint s_lastId;
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    private PvPDamageScalePlugin _plugin;
    private ZNet _znet;

    public void Dispose()
    {
        _znet?.SendMessage("OnDestroy");
        _plugin?.SendMessage("OnDestroy");
        File.Delete(ConfigPath);
        Console.SetOut(_console);
    }

    private void Load(string config = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        Console.SetOut(_log);
        _plugin = new PvPDamageScalePlugin();
        _plugin.SendMessage("Awake");
    }

    private ZNet StartZNet(bool isServer)
    {
        _znet = new ZNet(isServer);
        _znet.SendMessage("Start");
        return _znet;
    }

    /// <summary>A client whose server has introduced itself as uid 1.</summary>
    private void StartClient()
    {
        ZNet client = StartZNet(false);
        // Connect adds the first peer, which GetServerPeer returns on a client, and gives it uid
        // 1, so only sender 1 counts as the server.
        client.RPC_PeerInfo(client.Connect(), 1);
    }

    private static byte[] Rules(bool enabled, float pvp)
    {
        ZPackage package = new ZPackage();
        package.Write(enabled);
        package.Write(pvp);
        package.Write(1f);
        package.Write(1f);
        package.Write(1f);
        return package.GetArray();
    }

    /// <summary>Slash 40 and 10 of each element, by attacker "player", "monster", "self" or "unresolved", on a victim "Bob".</summary>
    private static HitData Hit(string attacker = "player", HitData.HitType type = HitData.HitType.PlayerHit,
        bool ranged = false, bool victimIsPlayer = true, bool victimOwned = true)
    {
        ZDOID victimId = new ZDOID(1, ++s_lastId);
        // For "self" the attacker shares the victim's id, so GetAttacker finds Bob himself; for
        // "unresolved" no character is made, so it finds null.
        ZDOID attackerId = attacker == "self" ? victimId : new ZDOID(1, ++s_lastId);
        Character victim = new Character("Bob", victimIsPlayer, new ZNetView(victimId, victimOwned));
        if (attacker == "player" || attacker == "monster")
        {
            new Character(attacker, attacker == "player", new ZNetView(attackerId, false));
        }
        HitData hit = new HitData
        {
            m_attacker = attackerId,
            m_hitType = type,
            m_ranged = ranged,
            m_damage = { m_slash = 40, m_fire = 10, m_frost = 10, m_lightning = 10, m_poison = 10, m_spirit = 10 }
        };
        // m_damage is a struct field of the class, so whatever the plug-in changes during this
        // call stays readable on the returned hit.
        victim.RPC_Damage(0, hit);
        return hit;
    }

    [Fact]
    public void Loading_takes_the_settings_from_the_file_clamped_to_their_ranges()
    {
        // The file's PvP 10 is clamped to 5, so melee slash is 40 × 5 = 200.
        Load("[Multipliers]\nPvPDamageMultiplier = 10\nRangedMultiplier = 0.8\n");

        Assert.Contains("PvP Damage Scale v1.0.0 loaded (Enabled=True, PvP=5, Ranged=0.8, Elemental=1, Stagger=0.7)", _log.ToString());
        Assert.Equal(200f, Hit().m_damage.m_slash);
    }

    [Fact]
    public void A_pvp_hit_is_scaled_by_each_multiplier()
    {
        Load("[Multipliers]\nRangedMultiplier = 0.8\nElementalMultiplier = 3\nStaggerMultiplier = 0\n");

        HitData melee = Hit();
        HitData ranged = Hit(ranged: true);

        // Default PvP is 0.5. Slash 40 × 0.5 = 20; each element 10 × 0.5 × 3 = 15; ranged slash 40
        // × 0.5 × 0.8 = 16; ranged fire 10 × 0.5 × 0.8 × 3 = 12. The last two are float products,
        // so they are compared to 4 places.
        Assert.Equal(20f, melee.m_damage.m_slash);
        Assert.Equal(new[] { 15f, 15f, 15f, 15f, 15f }, new[] { melee.m_damage.m_fire, melee.m_damage.m_frost, melee.m_damage.m_lightning, melee.m_damage.m_poison, melee.m_damage.m_spirit });
        Assert.Equal(0f, melee.m_staggerMultiplier);
        Assert.Equal(16f, ranged.m_damage.m_slash, 4);
        Assert.Equal(12f, ranged.m_damage.m_fire, 4);
    }

    [Fact]
    public void A_scaled_hit_is_logged_when_LogPvPHits_is_on()
    {
        Load("[Debug]\nLogPvPHits = true\n");

        Hit();

        // 40 + 5 × 10 = 90, halved to 45.
        Assert.Single(_log.ToString().Split('\n'), line => line.Contains("Scaled PvP hit on Bob: 90.0 -> 45.0"));
    }

    /// <summary>
    /// A monster's EnemyHit, a non-player victim, a self-hit, a victim this peer doesn't own and a
    /// disabled plug-in all leave slash at 40. An unresolved attacker falls back on the hit type:
    /// PlayerHit halves to 20, EnemyHit stays 40.
    /// </summary>
    [Theory]
    [InlineData(true, "monster", HitData.HitType.EnemyHit, true, true, 40f)]
    [InlineData(true, "player", HitData.HitType.PlayerHit, false, true, 40f)]
    [InlineData(true, "self", HitData.HitType.PlayerHit, true, true, 40f)]
    [InlineData(true, "player", HitData.HitType.PlayerHit, true, false, 40f)]
    [InlineData(false, "player", HitData.HitType.PlayerHit, true, true, 40f)]
    [InlineData(true, "unresolved", HitData.HitType.PlayerHit, true, true, 20f)]
    [InlineData(true, "unresolved", HitData.HitType.EnemyHit, true, true, 40f)]
    public void Only_pvp_hits_are_scaled(bool enabled, string attacker, HitData.HitType type, bool victimIsPlayer, bool victimOwned, float slash)
    {
        Load("[General]\nEnabled = " + enabled);

        Assert.Equal(slash, Hit(attacker, type, false, victimIsPlayer, victimOwned).m_damage.m_slash);
    }

    [Fact]
    public void The_server_sends_its_rules_to_a_peer_when_it_introduces_itself()
    {
        Load("[General]\nEnabled = false\n[Multipliers]\nPvPDamageMultiplier = 2\nRangedMultiplier = 3\nElementalMultiplier = 4\nStaggerMultiplier = 0\n");
        ZNet server = StartZNet(true);
        server.RPC_PeerInfo(server.Connect(), 3);
        server.RPC_PeerInfo(server.Connect(), 0);
        // Peer 3 is sent the rules but peer 0 is not, so exactly one call is recorded before
        // clearing.
        Assert.Single(ZRoutedRpc.instance.m_sent);
        ZRoutedRpc.instance.m_sent.Clear();

        server.RPC_PeerInfo(server.Connect(), 2);

        var call = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal((2L, SyncRpc), (call.target, call.method));
        ZPackage package = new ZPackage(call.data);
        Assert.False(package.ReadBool());
        Assert.Equal(new[] { 2f, 3f, 4f, 0f }, new[] { package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle() });
    }

    [Fact]
    public void A_setting_changed_on_a_server_is_broadcast_and_on_a_client_not()
    {
        Load();
        StartZNet(true);
        // Bind hands back the plug-in's existing entry, ignoring this 0.5 default, so the
        // assignment raises SettingChanged.
        _plugin.Config.Bind("Multipliers", "PvPDamageMultiplier", 0.5f, "").Value = 2f;
        var call = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal((0L, SyncRpc), (call.target, call.method));
        _znet.SendMessage("OnDestroy");

        StartZNet(false);
        _plugin.Config.Bind("Multipliers", "PvPDamageMultiplier", 0.5f, "").Value = 3f;
        Assert.Empty(ZRoutedRpc.instance.m_sent);
    }

    [Fact]
    public void A_client_adopts_its_servers_rules_only()
    {
        Load();
        StartClient();
        byte[] rules = Rules(true, 10f);

        // Five bytes hold only the bool and one float, so parsing fails, a warning is logged and
        // the default 0.5 stays: 40 becomes 20.
        ZRoutedRpc.instance.Receive(1, SyncRpc, rules.Take(5).ToArray());
        Assert.Contains("[Warning:PvP Damage Scale] Failed to parse server sync package", _log.ToString());
        Assert.Equal(20f, Hit().m_damage.m_slash);

        // Sender 7 is not the server peer, so these rules are ignored.
        ZRoutedRpc.instance.Receive(7, SyncRpc, rules);
        Assert.Equal(20f, Hit().m_damage.m_slash);

        ZRoutedRpc.instance.Receive(1, SyncRpc, rules);
        // The server's PvP 10 is applied without the file's clamp to 5: 40 × 10 = 200.
        Assert.Equal(200f, Hit().m_damage.m_slash);
    }

    [Fact]
    public void A_client_scales_by_its_own_settings_once_its_network_shuts_down()
    {
        Load();
        StartClient();
        ZRoutedRpc.instance.Receive(1, SyncRpc, Rules(true, 10f));

        _znet.SendMessage("OnDestroy");

        // With the network gone, the client is back on its own 0.5.
        Assert.Equal(20f, Hit().m_damage.m_slash);
    }

    [Fact]
    public void Hits_are_not_scaled_once_the_plugin_is_unloaded()
    {
        Load();

        _plugin.SendMessage("OnDestroy");

        Assert.Equal(40f, Hit().m_damage.m_slash);
    }
}
