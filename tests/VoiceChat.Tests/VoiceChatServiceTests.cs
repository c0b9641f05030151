/*
 * Starts the in-process server on its fixed local ports and connects real VoiceChatService clients
 * to check welcome and presence, channel creation and joins, chat echo, per-channel voice
 * forwarding, playback with mutes, and how failed and lost connections are reported. Events are
 * collected in concurrent queues and checked with Eventually, which polls a condition. The audio
 * tests reach private fields by reflection: Speak calls the capture's DataAvailable handlers with
 * a generated tone instead of microphone input, and PeakHeard reads what the listener's output
 * buffer holds afterwards.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using NAudio.Wave;
using VoiceChat.Server;
using VoiceChat.Wpf;
using Xunit;

namespace VoiceChat.Tests;

// The server's ports are fixed, so these tests share one class and run one after another.
public class VoiceChatServiceTests
{
    private const string Host = "127.0.0.1";

    private static async Task<VoiceChatService> Connect(string nick, string avatar = "🐱")
    {
        var svc = new VoiceChatService();
        await svc.ConnectAsync(Host, nick, avatar);
        return svc;
    }

    /// <summary>
    /// SpinUntil returns false once 5000 ms pass without the condition holding, so an unmet
    /// expectation fails the test after five seconds instead of hanging it.
    /// </summary>
    private static void Eventually(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

    private static object Field(VoiceChatService svc, string name) =>
        typeof(VoiceChatService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(svc)!;

    /// <summary>Feeds the capture what a microphone would: 20 ms frames of a loud 1 kHz tone.</summary>
    private static void Speak(VoiceChatService svc, int frames)
    {
        var capture = (WaveIn)Field(svc, "capture");
        // Reads the delegate stored in WaveIn's private DataAvailable field, that is, the handlers
        // the service attached, so they can be invoked without a recording device.
        var handlers = (EventHandler<WaveInEventArgs>)typeof(WaveIn)
            .GetField("DataAvailable", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(capture)!;
        // 960 samples of 2 bytes make one frame; at 48000 samples a second that is 20 ms, so 10
        // frames give 9600 samples in 19200 bytes.
        var pcm = new byte[frames * 960 * 2];
        for (int i = 0; i < pcm.Length / 2; i++)
            BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / 48000))).CopyTo(pcm, i * 2);
        handlers(capture, new WaveInEventArgs(pcm, pcm.Length));
    }

    /// <summary>The loudest sample that the listener's playback loop writes while the speaker talks.</summary>
    private static int PeakHeard(VoiceChatService listener, VoiceChatService speaker, int listenMs)
    {
        // Clearing first drops audio left from earlier calls, so the peak comes only from this
        // burst.
        var outProvider = (BufferedWaveProvider)Field(listener, "outProvider");
        outProvider.ClearBuffer();
        Speak(speaker, 20);
        int peak = 0;
        var buf = new byte[1920];
        // Polls every 10 ms until listenMs has passed, taking up to 1920 bytes (960 samples) per
        // read.
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < listenMs; Thread.Sleep(10))
        {
            int n = outProvider.Read(buf);
            // The sample is widened to int before Math.Abs, so -32768 gives 32768 instead of
            // overflowing.
            for (int i = 0; i < n / 2; i++) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buf, i * 2)));
        }
        return peak;
    }

    [Fact]
    public async Task ConnectShowsWelcomeAndPresence()
    {
        using var server = new VoiceChatServer();
        using var a = await Connect("Аня", "🦊");
        var joined = new ConcurrentQueue<PeerDto>();
        var left = new ConcurrentQueue<int>();
        a.PeerJoined += joined.Enqueue;
        a.PeerLeft += left.Enqueue;
        using var b = await Connect("Борис", "🐻");
        // The trailing 1 is the default channel that b starts in.
        Eventually(() => joined.Contains(new PeerDto(b.MyId, "Борис", "🐻", 1)));

        using var c = new VoiceChatService();
        (int myId, List<ChannelDto> channels, List<PeerDto> peers, int defaultCh)? welcome = null;
        // Welcome is checked with no waiting, so the test requires the event to be raised before
        // ConnectAsync completes.
        c.Welcome += (myId, chs, peers, defaultCh) => welcome = (myId, chs, peers, defaultCh);
        await c.ConnectAsync(Host, "Вера", "🐸");
        Assert.NotNull(welcome);
        Assert.Equal(c.MyId, welcome.Value.myId);
        Assert.Equal(3, new[] { a.MyId, b.MyId, c.MyId }.Distinct().Count());
        // A fresh server holds only the default channel.
        Assert.Equal(new ChannelDto(1, "Общий"), Assert.Single(welcome.Value.channels));
        Assert.Equal(1, welcome.Value.defaultCh);
        Assert.Contains(new PeerDto(b.MyId, "Борис", "🐻", 1), welcome.Value.peers);
        // The server builds the welcome before adding the new user, so c must not see itself among
        // the peers.
        Assert.DoesNotContain(welcome.Value.peers, p => p.Id == c.MyId);

        b.Disconnect();
        Eventually(() => left.Contains(b.MyId));
    }

    [Fact]
    public async Task CreatedChannelReachesEveryoneAndJoinsAreSeen()
    {
        using var server = new VoiceChatServer();
        using var a = await Connect("Аня");
        using var b = await Connect("Борис");
        var createdA = new ConcurrentQueue<ChannelDto>();
        var createdB = new ConcurrentQueue<ChannelDto>();
        var moved = new ConcurrentQueue<(int, int)>();
        a.ChannelCreated += createdA.Enqueue;
        b.ChannelCreated += createdB.Enqueue;
        b.PeerChannelChanged += (id, ch) => moved.Enqueue((id, ch));

        await a.CreateChannelAsync("Игры");
        // The first channel created on a fresh server gets id 2, after the default 1, and both the
        // creator and the other client must receive it.
        Eventually(() => createdA.Contains(new ChannelDto(2, "Игры")) && createdB.Contains(new ChannelDto(2, "Игры")));
        await a.JoinChannelAsync(2);
        Eventually(() => moved.Contains((a.MyId, 2)));
        Assert.Equal(2, a.MyChannelId);
    }

    [Fact]
    public async Task ChatComesBackToEveryoneAndBlankIsNotSent()
    {
        using var server = new VoiceChatServer();
        using var a = await Connect("Аня", "🦊");
        using var b = await Connect("Борис");
        var gotA = new ConcurrentQueue<ChatDto>();
        var gotB = new ConcurrentQueue<ChatDto>();
        a.ChatReceived += gotA.Enqueue;
        b.ChatReceived += gotB.Enqueue;

        // Only the first message each client receives is checked, so if the whitespace text were
        // sent it would arrive first and the assertion below would fail.
        await a.SendChatAsync("   ");
        await a.SendChatAsync("Привет");
        Eventually(() => !gotA.IsEmpty && !gotB.IsEmpty);
        foreach (var got in new[] { gotA, gotB })
        {
            Assert.True(got.TryPeek(out var msg));
            Assert.Equal((a.MyId, "Аня", "🦊", "Привет"), (msg.FromId, msg.Nick, msg.Avatar, msg.Text));
            // Ts is Unix milliseconds and must fall within the last ten seconds.
            Assert.InRange(msg.Ts, DateTimeOffset.UtcNow.AddSeconds(-10).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
    }

    [Fact]
    public async Task VoiceReachesOnlyTheSameChannelAndNotWhenMicMuted()
    {
        using var server = new VoiceChatServer();
        using var a = await Connect("Аня");
        using var b = await Connect("Борис");
        using var c = await Connect("Вера");
        var moved = new ConcurrentQueue<int>();
        b.PeerChannelChanged += (id, ch) => moved.Enqueue(id);
        // Waiting for b to see the move makes sure the server has c in channel 2 before anyone
        // speaks.
        await c.JoinChannelAsync(2);
        Eventually(() => moved.Contains(c.MyId));
        var seenA = new ConcurrentQueue<(int, bool)>();
        var seenB = new ConcurrentQueue<(int, bool)>();
        var seenC = new ConcurrentQueue<(int, bool)>();
        a.PeerSpeaking += (id, on) => seenA.Enqueue((id, on));
        b.PeerSpeaking += (id, on) => seenB.Enqueue((id, on));
        c.PeerSpeaking += (id, on) => seenC.Enqueue((id, on));

        Speak(a, 10);
        // The speaker's own service also reports itself as speaking.
        Eventually(() => seenA.Contains((a.MyId, true)) && seenB.Contains((a.MyId, true)));
        Eventually(() => seenB.Contains((a.MyId, false)));
        // c, in another channel, must have seen no speaking event by the time b saw a stop.
        Assert.Empty(seenC);

        a.MicMuted = true;
        Speak(a, 10);
        Thread.Sleep(500);
        // After 500 ms b still has just one start event from a, so nothing was sent while the mic
        // was muted.
        Assert.Single(seenB, e => e == (a.MyId, true));
    }

    [Fact]
    public async Task PlaybackMixesPeersUnlessSpeakerOrPeerIsMuted()
    {
        using var server = new VoiceChatServer();
        using var a = await Connect("Аня");
        using var b = await Connect("Борис");

        Assert.True(PeakHeard(b, a, 3000) > 1000); // the first frames wait for the codec to warm up
        b.SpeakerMuted = true;
        // With the speaker muted, b's output must be pure silence.
        Assert.Equal(0, PeakHeard(b, a, 1000));
        b.SpeakerMuted = false;
        b.SetPeerMuted(a.MyId, true);
        // Muting only peer a must silence a completely.
        Assert.Equal(0, PeakHeard(b, a, 1000));
    }

    [Fact]
    public async Task ConnectFailsWithoutServerAndALostServerIsReported()
    {
        using (var lone = new VoiceChatService())
            await Assert.ThrowsAnyAsync<SocketException>(() => lone.ConnectAsync(Host, "Аня", "🦊"));

        using var server = new VoiceChatServer(); // disposed again below, where the server is lost
        using var a = await Connect("Аня");
        var left = new ConcurrentQueue<int>();
        a.PeerLeft += left.Enqueue;
        var byName = new VoiceChatService(); // a host name fails only after the TCP connect
        await Assert.ThrowsAnyAsync<FormatException>(() => byName.ConnectAsync("localhost", "Борис", "🐻"));
        // byName already had a server-assigned id when it failed, and a must see that user leave.
        Eventually(() => left.Contains(byName.MyId));

        var reasons = new ConcurrentQueue<string>();
        a.Disconnected += reasons.Enqueue;
        server.Dispose();
        // Disposing the server closes a's connection, and a must report it through Disconnected
        // with this reason text.
        Eventually(() => reasons.Contains("Соединение потеряно"));
    }
}
