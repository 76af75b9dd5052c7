/*
 * Runs a short scripted session against the stubs. The plug-in is loaded and a server starts, then
 * introduces peer 2 so that any call the plug-in sends is printed from ZRoutedRpc's record. Three
 * hits then land on Bob, and the damage, stagger and health left after each are printed before
 * everything is shut down.
 */
using System;
using System.Linq;
using PvPDamageScale;

/// <summary>Plays the host's part: the mod loader loads the plug-in, then a dedicated server runs and hits are dealt.</summary>
internal static class Program
{
    private static void Main()
    {
        PvPDamageScalePlugin plugin = new PvPDamageScalePlugin();
        plugin.SendMessage("Awake");

        ZNet server = new ZNet(true);
        server.SendMessage("Start");
        // Connect adds a peer with uid 0, and RPC_PeerInfo changes it to 2. The loop below reads
        // ZRoutedRpc.instance, which exists only after the Start message above.
        server.RPC_PeerInfo(server.Connect(), 2);
        foreach (var call in ZRoutedRpc.instance.m_sent)
        {
            Console.WriteLine($"Server sent {call.method} to peer {call.target} ({call.data.Length} bytes)");
        }

        ZDOID alice = new ZDOID(1, 1);
        ZDOID monster = new ZDOID(1, 2);
        new Character("Alice", true, new ZNetView(alice, false));
        new Character("Greydwarf", false, new ZNetView(monster, false));
        Character bob = new Character("Bob", true, new ZNetView(new ZDOID(2, 1), true));

        Hit(bob, "Alice's sword", new HitData { m_attacker = alice, m_hitType = HitData.HitType.PlayerHit, m_damage = { m_slash = 40, m_fire = 20 } });
        Hit(bob, "Alice's arrow", new HitData { m_attacker = alice, m_hitType = HitData.HitType.PlayerHit, m_ranged = true, m_damage = { m_pierce = 30 } });
        Hit(bob, "Greydwarf", new HitData { m_attacker = monster, m_hitType = HitData.HitType.EnemyHit, m_damage = { m_blunt = 40 } });

        server.SendMessage("OnDestroy");
        plugin.SendMessage("OnDestroy");
    }

    private static void Hit(Character victim, string attack, HitData hit)
    {
        victim.RPC_Damage(0, hit);
        // Lists only the non-zero damage fields, read after RPC_Damage so that any change made to
        // the hit shows; Substring(2) turns m_slash into slash. Bob's health is never reset, so it
        // keeps falling across the three calls.
        var damage = typeof(DamageTypes).GetFields()
            .Where(field => (float)field.GetValue(hit.m_damage) != 0f)
            .Select(field => $"{field.Name.Substring(2)} {field.GetValue(hit.m_damage)}");
        Console.WriteLine($"{attack} on {victim.GetHoverName()}: {string.Join(", ", damage)}; stagger {hit.m_staggerMultiplier}; health {victim.m_health}");
    }
}
