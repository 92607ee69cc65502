// Stand-in for the Unity engine's old networking layer (UnityEngine.Networking): asset ids, network
// identities, message serialisation over real bytes, and a plain in-process transport. The host's own
// client and the server hand messages to each other's handlers; what goes to a remote player is kept
// on its connection, and HOST hands bytes "from the wire" to the handlers. No sockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public struct NetworkHash128
    {
        byte[] bytes;

        /// <summary>32 hex digits to 16 bytes.</summary>
        public static NetworkHash128 Parse(string text)
        {
            var h = new NetworkHash128 { bytes = new byte[16] };
            for (int i = 0; i < 16 && 2 * i + 1 < text.Length; i++)
                h.bytes[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            return h;
        }

        public bool IsValid() => bytes != null && bytes.Any(b => b != 0);
        public override string ToString() => bytes == null ? new string('0', 32) : string.Concat(bytes.Select(b => b.ToString("x2")));
        public override bool Equals(object o) => o is NetworkHash128 h && h.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] NetworkHash128 m_AssetId;
        public NetworkHash128 assetId => m_AssetId;
        public NetworkInstanceId netId { get; internal set; }
        public bool hasAuthority { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity => GetComponent<NetworkIdentity>();
        public bool hasAuthority => identity != null && identity.hasAuthority;
        public NetworkInstanceId netId => identity != null ? identity.netId : default(NetworkInstanceId);
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes)); }
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkConnection
    {
        internal Action<short, byte[]> deliver;
        public int hostId;
        /// <summary>HOST: what was sent on this connection, in order.</summary>
        public readonly List<KeyValuePair<short, byte[]>> sent = new List<KeyValuePair<short, byte[]>>();

        public virtual bool Send(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            byte[] bytes = writer.ToArray();
            sent.Add(new KeyValuePair<short, byte[]>(msgType, bytes));
            deliver?.Invoke(msgType, bytes);
            return true;
        }

        internal static void Dispatch(Dictionary<short, NetworkMessageDelegate> handlers, NetworkConnection from, short msgType, byte[] bytes)
        {
            if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                handler(new NetworkMessage { msgType = msgType, conn = from, reader = new NetworkReader(bytes) });
        }
    }

    public class NetworkClient
    {
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        /// <summary>To the server: on the host in-process; HOST reads what was sent.</summary>
        public NetworkConnection connection { get; } = new NetworkConnection { hostId = 0 };

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public bool Send(short msgType, MessageBase msg) => connection.Send(msgType, msg);

        /// <summary>HOST: bytes from the wire for this client's handlers.</summary>
        public void Receive(short msgType, byte[] bytes) => NetworkConnection.Dispatch(handlers, connection, msgType, bytes);
    }

    public static class NetworkServer
    {
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly List<NetworkConnection> conns = new List<NetworkConnection>();
        internal static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
        static uint lastNetId;

        public static bool active { get; private set; }
        public static List<NetworkConnection> connections => conns;
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId.Value, out GameObject go) && go != null ? go : null;

        /// <summary>HOST: starts the server with this game's own client on it (its connection has hostId -1).</summary>
        public static NetworkClient StartHost()
        {
            active = true;
            var client = new NetworkClient();
            var local = new NetworkConnection { hostId = -1 };
            local.deliver = client.Receive;
            client.connection.deliver = (type, bytes) => NetworkConnection.Dispatch(handlers, local, type, bytes);
            conns.Add(local);
            return client;
        }

        /// <summary>HOST: a remote player connects; what is sent to it stays in its 'sent' list.</summary>
        public static NetworkConnection AddRemoteConnection()
        {
            var conn = new NetworkConnection { hostId = 0 };
            conns.Add(conn);
            return conn;
        }

        /// <summary>HOST: bytes from a remote player's wire for the server's handlers.</summary>
        public static void Receive(NetworkConnection from, short msgType, byte[] bytes) => NetworkConnection.Dispatch(handlers, from, msgType, bytes);

        /// <summary>HOST: gives the object the next net id, and this game authority over it or not.</summary>
        public static void Spawn(GameObject go, bool localAuthority)
        {
            NetworkIdentity id = go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>();
            id.netId = new NetworkInstanceId(++lastNetId);
            id.hasAuthority = localAuthority;
            objects[lastNetId] = go;
        }

        /// <summary>HOST: stops the server: its handlers, connections and registered prefabs are gone;
        /// spawned objects stay known to this game's client.</summary>
        public static void Shutdown()
        {
            active = false;
            handlers.Clear();
            conns.Clear();
            ClientScene.prefabs.Clear();
        }
    }

    public static class ClientScene
    {
        public static readonly Dictionary<NetworkHash128, GameObject> prefabs = new Dictionary<NetworkHash128, GameObject>();

        /// <summary>By the prefab's asset id; an empty id is refused with a log line.</summary>
        public static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity id = prefab.GetComponent<NetworkIdentity>();
            if (id == null || !id.assetId.IsValid())
            {
                Console.WriteLine("[Engine] RegisterPrefab: '" + prefab.name + "' has no asset id, not registered");
                return;
            }
            prefabs[id.assetId] = prefab;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }
}
