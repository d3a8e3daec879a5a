// Stand-in for the game's world and network (global namespace): the network session with its
// clock, routed calls between peers (the handlers of this process, and one second process on this
// machine over a plain TCP link from the .NET library, at the address the example is given: one
// line a call, with the sender's network time, which a client takes), the prefab registry,
// sea level, weather (environments, forcing, wind, day), terrain from the world generator, the
// terrain zones and the water tiles. Plain: each keeps what the host sets and does the little
// that the mod relies on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;
    public bool m_dedicated;
    public string m_worldName = string.Empty;
    /// <summary>Network time in seconds; the session's Update moves it on with the frame time.</summary>
    public double m_netTime;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        ZRoutedRpc.instance?.HandleIncoming(this);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_worldName;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 1e7));
}

/// <summary>
/// Routed calls: a call to everyone (target 0) or to this peer goes to every handler of that name
/// registered in this process; one to everyone or to the other peer also goes over the link, if a
/// peer is joined. A call that comes in over the link is handed to the handlers in the next frame.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, List<Action<long, object>>> _handlers = new Dictionary<string, List<Action<long, object>>>();
    private readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
    private StreamWriter _link;

    public ZRoutedRpc(long peerId)
    {
        m_id = peerId;
        instance = this;
    }

    public long m_id;

    public void Register<T>(string name, Action<long, T> f)
    {
        if (!_handlers.TryGetValue(name, out List<Action<long, object>> list))
        {
            _handlers[name] = list = new List<Action<long, object>>();
        }
        list.Add((sender, p) => f(sender, (T)p));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        object payload = parameters.Length > 0 ? parameters[0] : null;
        if (targetPeerID != m_id && _link != null)
        {
            try
            {
                double time = ZNet.instance == null ? 0d : ZNet.instance.m_netTime;
                _link.WriteLine(time.ToString("R", CultureInfo.InvariantCulture) + "\t" + m_id + "\t" + methodName + "\t" + Uri.EscapeDataString(payload as string ?? string.Empty));
            }
            catch (IOException)
            {
                _link = null;
            }
        }
        if (targetPeerID == 0L || targetPeerID == m_id)
        {
            Dispatch(m_id, methodName, payload);
        }
    }

    /// <summary>The host's side: lets one peer on this machine join at the port.</summary>
    public void Listen(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            TcpClient peer = listener.AcceptTcpClient();
            listener.Stop();
            Read(peer);
        }) { IsBackground = true }.Start();
    }

    /// <summary>The client's side: joins the host at that address.</summary>
    public void Connect(string host, int port)
    {
        TcpClient peer = new TcpClient(host, port);
        new Thread(() => Read(peer)) { IsBackground = true }.Start();
    }

    private void Read(TcpClient peer)
    {
        NetworkStream stream = peer.GetStream();
        _link = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        try
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    _incoming.Enqueue(line);
                }
            }
        }
        catch (IOException)
        {
        }
        _link = null;
    }

    /// <summary>Hands the calls that came in to the handlers; a client takes the host's network time.</summary>
    internal void HandleIncoming(ZNet net)
    {
        while (_incoming.TryDequeue(out string line))
        {
            string[] parts = line.Split('\t');
            if (!net.m_isServer)
            {
                net.m_netTime = double.Parse(parts[0], CultureInfo.InvariantCulture);
            }
            Dispatch(long.Parse(parts[1], CultureInfo.InvariantCulture), parts[2], Uri.UnescapeDataString(parts[3]));
        }
    }

    private void Dispatch(long sender, string methodName, object payload)
    {
        if (_handlers.TryGetValue(methodName, out List<Action<long, object>> list))
        {
            foreach (Action<long, object> handler in list.ToArray())
            {
                handler(sender, payload);
            }
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class ZDO
{
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(int hash, int value) { _ints[hash] = value; }
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool m_owner = true;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_owner;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class EnvSetup
{
    public string m_name = string.Empty;
    public bool m_isWet;
}

/// <summary>Weather: the natural environment the host sets, unless one is forced by name.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_naturalEnvironment = string.Empty;
    public string m_forceEnv = string.Empty;
    public long m_dayLengthSec = 1800L;
    public Light m_dirLight;
    public Vector3 m_windDir = Vector3.forward;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetForceEnvironment(string env) { m_forceEnv = env ?? string.Empty; }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);

    public EnvSetup GetCurrentEnvironment() => GetEnv(m_forceEnv) ?? GetEnv(m_naturalEnvironment);

    public bool IsWet() => GetCurrentEnvironment()?.m_isWet ?? false;

    public Vector3 GetWindDir() => m_windDir;

    public int GetCurrentDay() => ZNet.instance == null ? 0 : (int)(ZNet.instance.GetTime().Ticks / 1e7 / m_dayLengthSec);
}

/// <summary>The host's terrain: height and biome at any point.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly Func<float, float, float> _height;
    private readonly Func<float, float, Heightmap.Biome> _biome;

    public WorldGenerator(Func<float, float, float> height, Func<float, float, Heightmap.Biome> biome)
    {
        _height = height;
        _biome = biome;
        instance = this;
    }

    public float GetHeight(float wx, float wy) => _height(wx, wy);
    public Heightmap.Biome GetBiome(Vector3 point) => _biome(point.x, point.z);
}

/// <summary>A loaded terrain zone: ground from the world generator, and a paint mask texture.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    private Texture2D m_paintMask;

    private void Awake()
    {
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        TerrainCollider ground = gameObject.AddComponent<TerrainCollider>();
        ground.height = (x, z) => WorldGenerator.instance.GetHeight(x, z);
        ground.size = m_width * m_scale;
        m_paintMask = new Texture2D(m_width + 1, m_width + 1, TextureFormat.RGBA32, false) { name = "paintmask" };
    }

    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap map = s_heightmaps.FirstOrDefault(h => h != null && Math.Abs(point.x - h.transform.position.x) <= h.m_width * h.m_scale * 0.5f && Math.Abs(point.z - h.transform.position.z) <= h.m_width * h.m_scale * 0.5f);
        return map == null || WorldGenerator.instance == null ? Biome.None : WorldGenerator.instance.GetBiome(point);
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        int width = m_width + 1;
        x = Mathf.Clamp(Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2, 0, width - 1);
        y = Mathf.Clamp(Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2, 0, width - 1);
    }
}

/// <summary>
/// A water tile: a visible surface and a trigger volume. Its own per-frame update puts the
/// surface at the sea level, and its surface query gives the height that floating things read.
/// </summary>
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;
    public BoxCollider m_collider;

    private void Awake()
    {
        Instances.Add(this);
        gameObject.layer = LayerMask.NameToLayer("Water");
        m_collider = gameObject.AddComponent<BoxCollider>();
        m_collider.isTrigger = true;
        m_collider.size = new Vector3(64f, 200f, 64f);
        GameObject surface = new GameObject("WaterSurface");
        surface.transform.SetParent(transform, false);
        m_waterSurface = surface.AddComponent<MeshRenderer>();
    }

    private void OnDestroy() { Instances.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector3 position = m_waterSurface.transform.position;
        m_waterSurface.transform.position = new Vector3(position.x, SeaLevel, position.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => SeaLevel;

    private static float SeaLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}
