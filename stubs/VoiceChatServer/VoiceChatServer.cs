// Replacement for the voice-chat server that the VoiceChat client (src/VoiceChatService.cs) is
// written against; that server is not part of this project. TCP 5000: one JSON object a line
// (welcome, hello, join_channel, create_channel, chat, and the peer_* events). UDP 5001: 4-byte
// id registrations, and audio datagrams forwarded to the other users of the sender's channel.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VoiceChat.Server;

public sealed class VoiceChatServer : IDisposable
{
    private sealed class User
    {
        public int Id, ChannelId;
        public string Nick = "", Avatar = "";
        public bool Hello;
        public TcpClient Client = null!;
        public StreamWriter Writer = null!;
        public IPEndPoint? UdpEndPoint;
    }

    private const int DefaultChannelId = 1;

    // One lock guards the state and every write, so lines sent to one connection never interleave.
    private readonly object gate = new();
    private readonly Dictionary<int, string> channels = new() { [DefaultChannelId] = "Общий" };
    private readonly Dictionary<int, User> users = new();
    private int lastUserId, lastChannelId = DefaultChannelId;
    private readonly TcpListener listener = new(IPAddress.Any, 5000);
    private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Any, 5001));
    private readonly CancellationTokenSource cts = new();

    public static async Task Main()
    {
        using var server = new VoiceChatServer();
        Console.WriteLine("Voice-chat server: TCP 5000, UDP 5001. Ctrl+C stops it.");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>Starts listening at once; Dispose stops the server and closes every connection.</summary>
    public VoiceChatServer()
    {
        listener.Start();
        _ = AcceptLoop();
        _ = UdpLoop();
    }

    private async Task AcceptLoop()
    {
        while (!cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(cts.Token); }
            catch { return; }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        User me;
        lock (gate)
        {
            me = new User
            {
                Id = ++lastUserId, ChannelId = DefaultChannelId, Client = client,
                Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }
            };
            Send(me, new
            {
                type = "welcome", userId = me.Id, defaultChannelId = DefaultChannelId,
                channels = channels.Select(c => new { id = c.Key, name = c.Value }),
                peers = users.Values.Where(u => u.Hello).Select(u => new { id = u.Id, nick = u.Nick, avatar = u.Avatar, channelId = u.ChannelId })
            });
            users[me.Id] = me;
        }
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync(cts.Token)) != null)
            {
                using var doc = JsonDocument.Parse(line);
                var msg = doc.RootElement;
                lock (gate)
                {
                    switch (msg.GetProperty("type").GetString())
                    {
                        case "hello":
                            me.Nick = msg.GetProperty("nick").GetString() ?? "";
                            me.Avatar = msg.GetProperty("avatar").GetString() ?? "";
                            me.Hello = true;
                            SendToOthers(me, new { type = "peer_joined", id = me.Id, nick = me.Nick, avatar = me.Avatar, channelId = me.ChannelId });
                            break;
                        case "join_channel":
                            me.ChannelId = msg.GetProperty("channelId").GetInt32();
                            SendToOthers(me, new { type = "peer_channel", id = me.Id, channelId = me.ChannelId });
                            break;
                        case "create_channel":
                            var name = msg.GetProperty("name").GetString() ?? "";
                            channels[++lastChannelId] = name;
                            foreach (var u in users.Values) Send(u, new { type = "channel_created", id = lastChannelId, name });
                            break;
                        case "chat":
                            var text = msg.GetProperty("text").GetString() ?? "";
                            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            foreach (var u in users.Values)
                                Send(u, new { type = "chat", fromId = me.Id, nick = me.Nick, avatar = me.Avatar, text, ts });
                            break;
                    }
                }
            }
        }
        catch { }
        finally
        {
            lock (gate)
            {
                users.Remove(me.Id);
                SendToOthers(me, new { type = "peer_left", id = me.Id });
            }
            client.Dispose();
        }
    }

    private void SendToOthers(User me, object msg)
    {
        foreach (var u in users.Values)
            if (u != me) Send(u, msg);
    }

    private static void Send(User to, object msg)
    {
        // A connection that can't be written to is dropped by its own reading loop.
        try { to.Writer.WriteLine(JsonSerializer.Serialize(msg)); } catch { }
    }

    private async Task UdpLoop()
    {
        while (!cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (r.Buffer.Length < 4) continue;
            int senderId = BitConverter.ToInt32(r.Buffer, 0);
            lock (gate)
            {
                if (!users.TryGetValue(senderId, out var sender)) continue;
                if (r.Buffer.Length == 4) { sender.UdpEndPoint = r.RemoteEndPoint; continue; }
                foreach (var u in users.Values)
                    if (u != sender && u.ChannelId == sender.ChannelId && u.UdpEndPoint != null)
                        try { udp.Send(r.Buffer, r.Buffer.Length, u.UdpEndPoint); } catch (SocketException) { }
            }
        }
    }

    public void Dispose()
    {
        cts.Cancel();
        listener.Stop();
        udp.Dispose();
        lock (gate)
            foreach (var u in users.Values) u.Client.Dispose();
    }
}
