// Stand-in for the game's co-op connection: peers on 127.0.0.1 exchange connect, disconnect and mod messages as JSON lines, and no world state.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI.Framework;

public sealed class CoopLink : IDisposable {
    private readonly ConcurrentQueue<(long Peer, Packet? Packet)> inbox = new();
    private readonly ConcurrentDictionary<long, StreamWriter> writers = new();
    private readonly TcpListener? listener;
    private readonly int port;
    private long playerId;
    private ulong gameId;

    private CoopLink(TcpListener? listener, int port) {
        this.listener = listener;
        this.port = port;
    }

    public static CoopLink Host(int port) {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return new CoopLink(listener, port);
    }

    public static CoopLink Join(int port) => new(null, port);

    /// <summary>The host accepts farmhands from now on; a farmhand connects and takes the host's game id and master player.</summary>
    internal (ulong GameId, long HostId) Join(long localPlayerId) {
        playerId = localPlayerId;
        if (listener is not null) {
            gameId = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
            new Thread(Accept) { IsBackground = true }.Start();
            return (gameId, playerId);
        }
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream) { AutoFlush = true };
        var reader = new StreamReader(stream);
        writer.WriteLine(JsonSerializer.Serialize(new Packet("join", playerId)));
        var welcome = JsonSerializer.Deserialize<Packet>(reader.ReadLine() ?? throw new IOException("The host closed the connection."))!;
        writers[welcome.PlayerId] = writer;
        inbox.Enqueue((welcome.PlayerId, welcome));
        new Thread(() => Read(welcome.PlayerId, reader)) { IsBackground = true }.Start();
        return (welcome.GameId, welcome.PlayerId);
    }

    internal void Send(string modId, string type, string json, long[]? playerIds) {
        foreach (var (peer, writer) in writers.Where(pair => playerIds is null || playerIds.Contains(pair.Key))) {
            try { lock (writer) writer.WriteLine(JsonSerializer.Serialize(new Packet("message", playerId, 0, modId, type, json))); }
            catch (IOException) { }
        }
    }

    /// <summary>Raises, on the game-loop thread, what arrived since the last tick.</summary>
    internal void Poll(SCore core) {
        while (inbox.TryDequeue(out var item)) {
            if (item.Packet is null) {
                writers.TryRemove(item.Peer, out _);
                core.OnPeerDisconnected(item.Peer);
            }
            else if (item.Packet.Kind is "join" or "welcome")
                core.OnPeerConnected(item.Peer);
            else if (item.Packet.Kind == "message")
                core.Events.RaiseModMessageReceived(new ModMessageReceivedEventArgs(item.Peer, item.Packet.FromModID!, item.Packet.Type!, item.Packet.Json!));
        }
    }

    private void Accept() {
        while (true) {
            var client = listener!.AcceptTcpClient();
            var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var join = JsonSerializer.Deserialize<Packet>(reader.ReadLine() ?? "null");
            if (join?.Kind != "join")
                continue;
            var writer = new StreamWriter(stream) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(new Packet("welcome", playerId, gameId)));
            writers[join.PlayerId] = writer;
            inbox.Enqueue((join.PlayerId, join));
            new Thread(() => Read(join.PlayerId, reader)) { IsBackground = true }.Start();
        }
    }

    private void Read(long peer, StreamReader reader) {
        try {
            while (reader.ReadLine() is { } line)
                inbox.Enqueue((peer, JsonSerializer.Deserialize<Packet>(line)));
        }
        catch (IOException) { }
        inbox.Enqueue((peer, null));
    }

    public void Dispose() {
        listener?.Stop();
        foreach (var writer in writers.Values)
            writer.Dispose();
    }

    internal sealed record Packet(string Kind, long PlayerId, ulong GameId = 0, string? FromModID = null, string? Type = null, string? Json = null);
}
