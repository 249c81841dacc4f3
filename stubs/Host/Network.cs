// Stand-in for the game's network API (Vintagestory.API.Common): no sockets; the host hands each
// packet to the other side at once, channel messages serialised with protobuf-net on the way.
using System;
using System.Collections.Generic;
using System.IO;
using GameHost;
using ProtoBuf;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public class NetworkApi
{
    readonly CoreApi api;
    readonly Dictionary<string, NetworkChannel> channels = new();
    public NetworkApi(CoreApi api) { this.api = api; }
    public NetworkChannel RegisterChannel(string channelName) => channels[channelName] = new NetworkChannel(channelName, api);
    public NetworkChannel GetChannel(string channelName) => channels[channelName];
    public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null) => api.Host.ToServer(pos, packetId, data);
    public void SendPacketClient(object packet) => api.Host.OpenOnServer(packet);
}

public class NetworkChannel
{
    readonly string name;
    readonly CoreApi api;
    readonly HashSet<Type> types = new();
    readonly Dictionary<Type, Action<IServerPlayer, byte[]>> handlers = new();
    public NetworkChannel(string name, CoreApi api) { this.name = name; this.api = api; }
    public NetworkChannel RegisterMessageType<T>() { types.Add(typeof(T)); return this; }
    public NetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler)
    {
        handlers[typeof(T)] = (p, data) => handler(p, Serializer.Deserialize<T>(new MemoryStream(data)));
        return this;
    }
    public void SendPacket<T>(T message)
    {
        if (!types.Contains(typeof(T))) throw new InvalidOperationException(typeof(T) + " is not registered on " + name);
        var ms = new MemoryStream();
        Serializer.Serialize(ms, message);
        api.Host.ToServerChannel(name, typeof(T), ms.ToArray());
    }
    internal void Receive(IServerPlayer player, Type type, byte[] data) { if (handlers.TryGetValue(type, out var h)) h(player, data); }
}
