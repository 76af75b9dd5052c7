// Stand-in for the game Valheim: the network and combat classes that the plug-in patches and calls,
// with what the host's part needs to drive them. Harmony finds the patched methods and m_nview by name.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>One connection to one peer.</summary>
public class ZRpc
{
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc = new ZRpc();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool isServer)
    {
        m_isServer = isServer;
    }

    /// <summary>A new connection: a client to the server, or on the server from a client.</summary>
    public ZRpc Connect()
    {
        ZNetPeer peer = new ZNetPeer();
        m_peers.Add(peer);
        return peer.m_rpc;
    }

    public List<ZNetPeer> GetPeers() => m_peers;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];

    private void Start()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        instance = null;
        ZRoutedRpc.instance = null;
    }

    public void RPC_PeerInfo(ZRpc rpc, long uid)
    {
        m_peers.Find(peer => peer.m_rpc == rpc).m_uid = uid;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>The wire: each call sent, with its target peer (0 = every peer), method name and package bytes.</summary>
    public readonly List<(long target, string method, byte[] data)> m_sent = new List<(long, string, byte[])>();
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, package) => f(sender, (T)(object)package);
    }

    /// <summary>
    /// Only records the target, the name and the bytes of the first parameter, which must be a
    /// ZPackage; the game sends the call over the network instead.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add((targetPeerID, methodName, ((ZPackage)parameters[0]).GetArray()));
    }

    /// <summary>A call coming in from a peer, handed to the handler registered under its name.</summary>
    public void Receive(long sender, string methodName, byte[] data)
    {
        m_functions[methodName](sender, new ZPackage(data));
    }
}

public record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public class ZDO
{
    public ZDOID m_uid;
}

public class ZNetView
{
    private readonly ZDO m_zdo;
    private readonly bool m_isOwner;

    public ZNetView(ZDOID uid, bool isOwner)
    {
        m_zdo = new ZDO { m_uid = uid };
        m_isOwner = isOwner;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_isOwner;
}

public class Character
{
    private static readonly List<Character> s_characters = new List<Character>();
    private readonly string m_name;
    private readonly bool m_isPlayer;
    private readonly ZNetView m_nview;
    public float m_health = 100f;

    public Character(string name, bool isPlayer, ZNetView view)
    {
        m_name = name;
        m_isPlayer = isPlayer;
        m_nview = view;
        s_characters.Add(this);
    }

    /// <summary>The character in the scene with that ZDOID, or null.</summary>
    public static Character Find(ZDOID id) => s_characters.Find(character => character.m_nview.GetZDO().m_uid == id);

    public bool IsPlayer() => m_isPlayer;
    public string GetHoverName() => m_name;

    /// <summary>
    /// Subtracts the plain total from health, while the game applies resistances and armour first.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public bool m_ranged;
    public float m_staggerMultiplier = 1f;

    public Character GetAttacker() => Character.Find(m_attacker);
}

public struct DamageTypes
{
    public float m_blunt;
    public float m_slash;
    public float m_pierce;
    public float m_fire;
    public float m_frost;
    public float m_lightning;
    public float m_poison;
    public float m_spirit;

    public void Modify(float multiplier)
    {
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
        m_fire *= multiplier;
        m_frost *= multiplier;
        m_lightning *= multiplier;
        m_poison *= multiplier;
        m_spirit *= multiplier;
    }

    public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
}
