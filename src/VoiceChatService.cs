/*
 * Runs one voice chat client session with two transports. A line-per-message JSON control channel
 * over TCP carries the welcome, hello, channel and chat traffic, and UDP carries Opus-encoded 20
 * ms microphone frames tagged with a sender id and a sequence number. ConnectAsync must run first:
 * it reads the welcome, sends hello, binds and registers the UDP socket, starts capture and
 * output, sets running, then launches the TCP, UDP, playback and keep-alive loops. The capture
 * callback frames, levels, encodes and sends mic audio. UdpLoop decodes incoming packets into
 * per-sender queues in speakers, and PlaybackLoop drains one block per sender every 20 ms into
 * outProvider. The running flag and the two generation counters decide when loops stop; Disconnect
 * tears everything down once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;

namespace VoiceChat.Wpf;

public class VoiceChatService : IDisposable
    {
        /// <summary>
        /// One log file per process id, so two running instances write separate files.
        /// </summary>
        private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"voicechat_debug_{Environment.ProcessId}.log");
        private static readonly object LogLock = new object();
        /// <summary>
        /// Serializes appends from the loop tasks and the capture callback through LogLock, and
        /// swallows any I/O error so logging cannot break the audio or network paths.
        /// </summary>
        public static void Log(string msg)
        {
            try { lock (LogLock) { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}"); } } catch { }
        }

        /// <summary>
        /// These winmm calls raise and release the system timer resolution. ConnectAsync requests 1
        /// ms so the Thread.Sleep calls in PlaybackLoop wake close to each 20 ms tick, and
        /// Disconnect or a failed connect releases it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);

        // ====== НАСТРОЙКИ ЗВУКА ======
        // Раздельное управление громкостью по задаче (микрофон/динамик).
        // Стандартное значение — 1.0 (исходный уровень).
        public float MicVolume { get; set; } = 1.0f;
        /// <summary>
        /// Applied in PlaybackLoop to the whole mix, after per-peer volumes are summed and before
        /// clamping to 16 bits.
        /// </summary>
        public float SpeakerVolume { get; set; } = 1.0f;

        // Программный AGC (нормализатор уровня) для входного потока микрофона.
        // Усиливает тихие фразы и снижает громкие, поддерживая постоянный уровень.
        private double smoothedGain = 1.0;
        /// <summary>
        /// AGC constants are in raw 16-bit sample units. With rms 1000 the wanted gain is 3.0,
        /// clamped to MaxGain 2.0. With rms 6000 it is exactly 0.5 and with rms 4000 it is 0.75.
        /// With rms 200, below NoiseFloor, it stays 1.0.
        /// </summary>
        private const double TargetRms = 3000;
        private const double MaxGain = 2.0;    // не усиливать больше +6 dB
        private const double MinGain = 0.5;    // не глушить больше -6 dB
        private const double NoiseFloor = 250; // не поднимать гейн на чистом шуме

        /// <summary>
        /// Raised once at the end of ConnectAsync, after every loop has been started.
        /// </summary>
        public event Action<int, List<ChannelDto>, List<PeerDto>, int>? Welcome; // myId, channels, peers, defaultCh
        public event Action<PeerDto>? PeerJoined;
        public event Action<int>? PeerLeft;
        public event Action<int, int>? PeerChannelChanged;
        public event Action<ChannelDto>? ChannelCreated;
        public event Action<ChatDto>? ChatReceived;
        /// <summary>
        /// Raised for the local user with MyId from the capture callback, and for remote peers from
        /// PlaybackLoop, so handlers run on those threads rather than the caller's.
        /// </summary>
        public event Action<int, bool>? PeerSpeaking;
        public event Action<string>? Status;
        public event Action<string>? Disconnected;

        private const int SampleRate = 48000;
        /// <summary>
        /// 960 samples at 48 kHz is one 20 ms mono frame, the unit used for capture, encoding and
        /// each playback tick.
        /// </summary>
        private const int FrameSamples = 960;
        private const int Bitrate = 64000;

        /// <summary>
        /// Per-sender FIFO of decoded PCM blocks: UdpLoop enqueues real and concealment frames, and
        /// PlaybackLoop dequeues at most one per sender per tick.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentQueue<short[]>> speakers = new();
        /// <summary>
        /// Time of the last successfully decoded packet per sender, which drives the 200 ms remote
        /// speaking window in PlaybackLoop.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> lastRemoteTick = new();
        /// <summary>
        /// Last speaking state reported per remote peer, so PeerSpeaking fires only on changes.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> remoteSpeaking = new();
        private readonly ConcurrentDictionary<int, float> peerVolumes = new();
        private readonly ConcurrentDictionary<int, bool> peerMuted = new();

        /// <summary>
        /// Clamped to 0..2, so 3.5 is stored as 2 and -1 as 0; PlaybackLoop reads the value on
        /// every tick.
        /// </summary>
        public void SetPeerVolume(int id, float vol) { peerVolumes[id] = Math.Clamp(vol, 0f, 2f); }
        public void SetPeerMuted(int id, bool muted) { peerMuted[id] = muted; }
        /// <summary>
        /// Peers with no stored volume play at 1.
        /// </summary>
        public float GetPeerVolume(int id) => peerVolumes.TryGetValue(id, out var v) ? v : 1f;
        public bool GetPeerMuted(int id) => peerMuted.TryGetValue(id, out var m) && m;
        public int MyId { get; private set; }
        /// <summary>
        /// Set from the welcome, and changed by JoinChannelAsync as soon as the request is written,
        /// without waiting for any server reply.
        /// </summary>
        public int MyChannelId { get; set; }
        public string MyNick { get; private set; } = "";
        public string MyAvatar { get; private set; } = "🐱";
        public bool MicMuted { get; set; }
        public bool SpeakerMuted { get; set; }
        /// <summary>
        /// Indexes into the lists built by GetInputDevices and GetOutputDevices, which keep list
        /// position equal to the device number.
        /// </summary>
        public int SelectedInputDevice { get; private set; } = 0;
        public int SelectedOutputDevice { get; private set; } = 0;

        /// <summary>
        /// Builds the names in device-number order. A device whose capabilities can't be read gets
        /// a placeholder name so later positions still match their numbers. With no devices at all,
        /// it returns a single entry at position 0.
        /// </summary>
        public static List<string> GetInputDevices()
        {
            var devices = new List<string>();
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                try
                {
                    var caps = WaveIn.GetCapabilities(i);
                    devices.Add(caps.ProductName);
                }
                catch { devices.Add($"Микрофон {i}"); }
            }
            if (devices.Count == 0) devices.Add("По умолчанию");
            return devices;
        }

        /// <summary>
        /// Same index-aligned scheme as GetInputDevices, but for playback devices.
        /// </summary>
        public static List<string> GetOutputDevices()
        {
            var devices = new List<string>();
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                try
                {
                    var caps = WaveOut.GetCapabilities(i);
                    devices.Add(caps.ProductName);
                }
                catch { devices.Add($"Устройство {i}"); }
            }
            if (devices.Count == 0) devices.Add("По умолчанию");
            return devices;
        }

        /// <summary>
        /// Before connecting, this only stores the index that StartCapture will use. While running,
        /// it stops and disposes the old capture and builds a fresh one on the new device. Every
        /// failure is logged and none is thrown to the caller.
        /// </summary>
        public void SetInputDevice(int idx)
        {
            try
            {
                SelectedInputDevice = idx;
                if (!running) return;
                try
                {
                    if (capture != null) { capture.StopRecording(); capture.Dispose(); capture = null; }
                }
                catch (Exception ex) { Log("[MIC] stop/dispose err: " + ex.Message); }
                // StartCapture always assigns a new encoder, so the new device starts with fresh
                // Opus state.
                encoder = null;
                try { StartCapture(); Log($"[MIC] switched to device {idx}"); }
                catch (Exception ex) { Log("[MIC] StartCapture failed: " + ex.Message); }
            }
            catch (Exception ex) { Log("[MIC] SetInputDevice fatal: " + ex.Message); }
        }

        /// <summary>
        /// While running, replaces the output device and provider and starts a fresh PlaybackLoop.
        /// That loop increments playbackGeneration, which makes the previous loop's generation
        /// check fail. Errors are logged, not thrown.
        /// </summary>
        public void SetOutputDevice(int idx)
        {
            try
            {
                SelectedOutputDevice = idx;
                if (!running) return;
                try
                {
                    if (output != null) { output.Stop(); output.Dispose(); output = null; }
                    // Nulling the provider also makes the old loop's outProvider check fail. If
                    // StartOutput then throws, the field stays null and the new loop keeps polling
                    // until running turns false or another switch replaces it.
                    outProvider = null;
                }
                catch (Exception ex) { Log("[SPK] stop/dispose err: " + ex.Message); }
                try { StartOutput(); Log($"[SPK] switched to device {idx}"); }
                catch (Exception ex) { Log("[SPK] StartOutput failed: " + ex.Message); }
                // A new playback loop takes over the new provider; the old one exits on the next
                // generation check.
                _ = Task.Factory.StartNew(() => SafeRun("PlaybackLoop", PlaybackLoop),
                                          TaskCreationOptions.LongRunning).Unwrap();
            }
            catch (Exception ex) { Log("[SPK] SetOutputDevice fatal: " + ex.Message); }
        }

        private TcpClient? tcp;
        private StreamReader? reader;
        private StreamWriter? writer;
        private UdpClient? udp;
        private IPEndPoint? serverEp;
        private WaveInEvent? capture;
        private WaveOutEvent? output;
        private BufferedWaveProvider? outProvider;
        private OpusEncoder? encoder;
        private CancellationTokenSource? cts;
        private volatile bool running;
        /// <summary>
        /// Each loop start increments its counter and keeps the result; a loop keeps running only
        /// while its value is still the latest.
        /// </summary>
        private int playbackGeneration = 0;
        private int udpGeneration = 0;
        /// <summary>
        /// Wraps from 65535 to 0, which the receiver's masked sequence arithmetic expects.
        /// </summary>
        private ushort micSeq;
        private bool lastLocalSpeaking;
        /// <summary>
        /// Tick of the last mic frame whose RMS exceeded 150, used for the 300 ms local speaking
        /// hold.
        /// </summary>
        private long lastSpeakTicks;

        /// <summary>
        /// TCP connects to port 5000 on host and UDP targets port 5001. Because IPAddress.Parse is
        /// applied to the same string, a host name rather than an IP literal makes the connect
        /// fail. Any exception before running is set propagates after the catch filter's cleanup.
        /// </summary>
        public async Task ConnectAsync(string host, string nick, string avatar)
        {
            Log("[CONNECT] host=" + host + " nick=" + nick);
            MyNick = nick; MyAvatar = avatar;
            // Raised before anything can fail; the catch block below releases it again.
            timeBeginPeriod(1);

            try
            {
                tcp = new TcpClient();
                Status?.Invoke("Подключение...");
                await tcp.ConnectAsync(host, 5000);
                Log("[CONNECT] TCP connected");

                var ns = tcp.GetStream();
                reader = new StreamReader(ns, Encoding.UTF8);
                writer = new StreamWriter(ns, Encoding.UTF8) { AutoFlush = true };

                // The first line the server sends must be the welcome JSON; null means the server
                // closed the stream first.
                var welcome = await reader.ReadLineAsync();
                Log("[CONNECT] welcome=" + welcome);
                if (welcome == null) throw new Exception("Сервер не ответил");
                // A missing property makes GetProperty throw, which aborts the connect through the
                // cleanup below.
                using var doc = JsonDocument.Parse(welcome);
                MyId = doc.RootElement.GetProperty("userId").GetInt32();
                var defaultCh = doc.RootElement.GetProperty("defaultChannelId").GetInt32();
                MyChannelId = defaultCh;

                var chs = new List<ChannelDto>();
                foreach (var c in doc.RootElement.GetProperty("channels").EnumerateArray())
                    chs.Add(new ChannelDto(c.GetProperty("id").GetInt32(), c.GetProperty("name").GetString() ?? ""));

                var peers = new List<PeerDto>();
                foreach (var p in doc.RootElement.GetProperty("peers").EnumerateArray())
                    peers.Add(new PeerDto(p.GetProperty("id").GetInt32(),
                                          p.GetProperty("nick").GetString() ?? "",
                                          p.GetProperty("avatar").GetString() ?? "🙂",
                                          p.GetProperty("channelId").GetInt32()));

                await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "hello", nick, avatar }));

                var serverIp = IPAddress.Parse(host);

                // Connecting a UDP socket sends no packet; it only makes the OS choose a route,
                // whose local address is then read back.
                IPAddress? outboundLocal = null;
                try
                {
                    using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    probe.Connect(serverIp, 5001);
                    outboundLocal = ((IPEndPoint)probe.LocalEndPoint!).Address;
                    Log($"[UDP] OS-resolved outbound local = {outboundLocal}");
                }
                catch (Exception ex) { Log("[UDP] probe failed: " + ex.Message); }

                try
                {
                    // Binds to the chosen local address with port 0, so the OS picks the port. If
                    // no address was found, UdpClient() binds any address.
                    udp = outboundLocal != null
                        ? new UdpClient(new IPEndPoint(outboundLocal, 0))
                        : new UdpClient();
                }
                catch (Exception ex) { Log("[UDP] bind failed: " + ex.Message + ", using Any"); udp = new UdpClient(); }

                serverEp = new IPEndPoint(serverIp, 5001);
                var boundLocal = (udp.Client.LocalEndPoint as IPEndPoint)?.Address;
                Log($"[UDP] bound to local {boundLocal}, target {serverEp}");

                // The registration datagram is only the 4-byte id, so receivers discard it by the
                // 6-byte minimum in UdpLoop.
                var reg = BitConverter.GetBytes(MyId);
                udp.Send(reg, reg.Length, serverEp);
                Log($"[UDP] registered myId={MyId}");

                // Capture or output failures only get logged, so the session still connects
                // without a microphone or a speaker.
                try { StartCapture(); Log("[CONNECT] StartCapture OK"); }
                catch (Exception ex) { Log("[CONNECT] StartCapture FAILED: " + ex.Message); }
                try { StartOutput(); Log("[CONNECT] StartOutput OK"); }
                catch (Exception ex) { Log("[CONNECT] StartOutput FAILED: " + ex.Message); }
                Log($"[CONNECT] state: capture={capture != null} outProvider={outProvider != null} udp={udp != null}");

                cts = new CancellationTokenSource();
                // Set only after the devices start; the capture callback drops frames until now,
                // and each loop exits at once while running is false.
                running = true;

                // Fire-and-forget: SafeRun logs any exception, so a loop failure never surfaces as
                // an unobserved task fault.
                _ = SafeRun("TcpLoop", TcpLoop);
                _ = SafeRun("UdpLoop", UdpLoop);
                // PlaybackLoop blocks with Thread.Sleep and SpinWait, so it gets a LongRunning
                // task. When outProvider is already set it reaches its timing loop without
                // awaiting and stays on that thread. Unwrap exposes the inner task.
                _ = Task.Factory.StartNew(() => SafeRun("PlaybackLoop", PlaybackLoop),
                                          TaskCreationOptions.LongRunning).Unwrap();
                _ = SafeRun("KeepAliveLoop", KeepAliveLoop);

                Welcome?.Invoke(MyId, chs, peers, defaultCh);
                Status?.Invoke("Подключено");
            }
            catch when (!running)
            {
                // Disconnect skips its cleanup while running is false, so a connect that fails
                // before the loops start closes its socket and undoes timeBeginPeriod here.
                try { tcp?.Close(); } catch { }
                timeEndPeriod(1);
                throw;
            }
        }

        /// <summary>
        /// Wraps a loop so its start, normal end or exception type and message are logged, and the
        /// exception is not rethrown.
        /// </summary>
        private static async Task SafeRun(string name, Func<Task> f)
        {
            try { Log($"[{name}] starting"); await f(); Log($"[{name}] exited normally"); }
            catch (Exception e) { Log($"[{name}] EXCEPTION: {e.GetType().Name}: {e.Message}"); }
        }

        /// <summary>
        /// Does nothing before ConnectAsync has created the writer.
        /// </summary>
        public async Task JoinChannelAsync(int channelId)
        {
            if (writer == null) return;
            MyChannelId = channelId;
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "join_channel", channelId }));
        }

        /// <summary>
        /// Only sends the request; ChannelCreated is raised only when TcpLoop reads a
        /// channel_created line.
        /// </summary>
        public async Task CreateChannelAsync(string name)
        {
            if (writer == null) return;
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "create_channel", name }));
        }

        /// <summary>
        /// Empty or whitespace-only text is not sent.
        /// </summary>
        public async Task SendChatAsync(string text)
        {
            if (writer == null || string.IsNullOrWhiteSpace(text)) return;
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "chat", text }));
        }

        /// <summary>
        /// Builds a fresh encoder and capture device, then wires the per-buffer callback. The
        /// encoder is mono VOIP Opus at 64 kbps VBR, complexity 8, without in-band FEC. The device
        /// delivers 20 ms buffers, five in flight. Recording errors are reported through Status
        /// rather than thrown.
        /// </summary>
        private void StartCapture()
        {
            encoder = new OpusEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            encoder.Bitrate = Bitrate;
            encoder.Complexity = 8;
            encoder.UseVBR = true;
            encoder.UseInbandFEC = false;
            encoder.PacketLossPercent = 0;

            capture = new WaveInEvent
            {
                DeviceNumber = SelectedInputDevice,
                WaveFormat = new WaveFormat(SampleRate, 16, 1),
                BufferMilliseconds = 20,
                NumberOfBuffers = 5
            };

            // Leftover samples carry over between callbacks in buf, since device buffers need not
            // hold exactly 960 samples. encodeBuf is reused for every frame.
            var buf = new List<short>(FrameSamples * 4);
            var encodeBuf = new byte[4000];
            long sentCount = 0;
            long frameCount = 0;
            capture.DataAvailable += (sender, a) =>
            {
                if (!running) return;

                // Converts the recorded bytes to 16-bit samples, two bytes each; an odd trailing
                // byte would be ignored.
                for (int i = 0; i < a.BytesRecorded / 2; i++)
                    buf.Add(BitConverter.ToInt16(a.Buffer, i * 2));

                // Emits every complete frame. For example, 1200 buffered samples give one frame
                // and leave 240 for the next callback.
                while (buf.Count >= FrameSamples)
                {
                    var frame = new short[FrameSamples];
                    buf.CopyTo(0, frame, 0, FrameSamples);
                    buf.RemoveRange(0, FrameSamples);

                    double sum = 0;
                    for (int i = 0; i < FrameSamples; i++) sum += (double)frame[i] * frame[i];
                    double frameRms = Math.Sqrt(sum / FrameSamples);
                    // Detection uses the frame before gain. A frame at t=1000 ms with RMS above
                    // 150 keeps speaking true until t=1299, and then one change event fires.
                    bool isSpeakingNow = frameRms > 150;
                    frameCount++;
                    if (isSpeakingNow) lastSpeakTicks = Environment.TickCount64;
                    bool speaking = (Environment.TickCount64 - lastSpeakTicks) < 300;
                    if (speaking != lastLocalSpeaking)
                    {
                        lastLocalSpeaking = speaking;
                        PeerSpeaking?.Invoke(MyId, speaking);
                    }

                    // ===== Программный AGC =====
                    // Измеряем уровень фрейма и плавно подстраиваем усиление
                    // так, чтобы громкость была постоянной.
                    long sumRaw = 0;
                    for (int i = 0; i < FrameSamples; i++)
                    {
                        long s = frame[i];
                        sumRaw += s * s;
                    }
                    // With rms 1000, desiredGain becomes 3.0 and is clamped to 2.0.
                    double rmsRaw = Math.Sqrt(sumRaw / (double)FrameSamples);
                    double desiredGain = 1.0;
                    if (rmsRaw > NoiseFloor)
                    {
                        desiredGain = TargetRms / rmsRaw;
                        if (desiredGain > MaxGain) desiredGain = MaxGain;
                        if (desiredGain < MinGain) desiredGain = MinGain;
                    }
                    else
                    {
                        desiredGain = 1.0; // тишина — не усиливаем фон
                    }
                    // Асимметричное сглаживание: быстрая атака + медленный отпуск
                    double coef = (desiredGain > smoothedGain) ? 0.35 : 0.15;
                    smoothedGain += (desiredGain - smoothedGain) * coef;
                    double gain = smoothedGain;

                    var processedBuf = new float[FrameSamples];
                    float peakFrame = 0;
                    for (int i = 0; i < FrameSamples; i++)
                    {
                        float sample = frame[i] * (float)gain;
                        processedBuf[i] = sample;
                        float abs = Math.Abs(sample);
                        if (abs > peakFrame) peakFrame = abs;
                    }

                    // Лимитер: если на пике выходим за 30000 — масштабируем весь фрейм,
                    // чтобы избежать защипывающего кликанья от насыщения на входе Opus.
                    double limGain = 1.0;
                    // For example, a peak of 40000 after gain gives limGain 0.75, so the whole
                    // frame is scaled and the peak lands at 30000. The clamps below catch any
                    // remaining out-of-range value.
                    if (peakFrame > 30000f) limGain = 30000f / peakFrame;
                    for (int i = 0; i < FrameSamples; i++)
                    {
                        int s = (int)(processedBuf[i] * limGain);
                        if (s > short.MaxValue) s = short.MaxValue;
                        if (s < short.MinValue) s = short.MinValue;
                        frame[i] = (short)s;
                    }

                    // A muted mic still runs detection and AGC, so the local speaking state and
                    // smoothedGain keep updating. Nothing is encoded or sent, and micSeq does not
                    // advance, so receivers see no sequence gap afterwards.
                    if (!MicMuted)
                    {
                        int encLen = encoder.Encode(frame, 0, FrameSamples, encodeBuf, 0, encodeBuf.Length);
                        if (encLen > 0)
                        {
                            // Layout: bytes 0–3 MyId, bytes 4–5 micSeq, both in BitConverter's
                            // native byte order, then the Opus payload. UdpLoop parses the same
                            // offsets.
                            var pkt = new byte[6 + encLen];
                            BitConverter.GetBytes(MyId).CopyTo(pkt, 0);
                            BitConverter.GetBytes(micSeq).CopyTo(pkt, 4);
                            micSeq++;
                            Buffer.BlockCopy(encodeBuf, 0, pkt, 6, encLen);
                            // Send errors are swallowed, so sentCount counts only sends that
                            // didn't throw.
                            try { udp?.Send(pkt, pkt.Length, serverEp!); sentCount++; }
                            catch { }
                            // frameCount counts every frame, so this logs about every 2 s of
                            // audio, but only when that frame was encoded.
                            if (frameCount % 100 == 0)
                                Log($"[MIC] frames={frameCount} rms={rmsRaw:F0} peak={peakFrame:F0} gain={gain:F2} limGain={limGain:F2} sent={sentCount}");
                        }
                    }
                }
            };

            // A failure here goes to Status and is not thrown, so ConnectAsync still logs
            // StartCapture as OK.
            try { capture.StartRecording(); Log($"[MIC] actual format: {capture.WaveFormat.SampleRate}Hz {capture.WaveFormat.BitsPerSample}bit {capture.WaveFormat.Channels}ch"); }
            catch (Exception ex) { Status?.Invoke("Микрофон: " + ex.Message); }
        }

        /// <summary>
        /// Output plays a 16-bit mono 48 kHz provider through 50 ms device buffers. The provider
        /// holds up to 260 ms and drops samples that would overflow instead of throwing.
        /// </summary>
        private void StartOutput()
        {
            output = new WaveOutEvent { BufferMilliseconds = 50, DeviceNumber = SelectedOutputDevice };
            outProvider = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, 1), TimeSpan.FromMilliseconds(260))
            {
                DiscardOnBufferOverflow = true
            };
            output.Init(outProvider);
            output.Play();
        }

        /// <summary>
        /// Repeats the 4-byte registration every 5 seconds. running is rechecked only after each
        /// delay, so the loop can outlive Disconnect by up to 5 s; a send on the closed socket just
        /// throws and is swallowed.
        /// </summary>
        private async Task KeepAliveLoop()
        {
            while (running && udp != null && serverEp != null)
            {
                try
                {
                    var reg = BitConverter.GetBytes(MyId);
                    udp.Send(reg, reg.Length, serverEp);
                }
                catch { }
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// Reads one JSON object per line and dispatches on its type; unknown types are ignored. A
        /// malformed line or missing property is caught per line and doesn't end the loop. A null
        /// line means the server closed, and a socket closed by Disconnect ends the read through
        /// the outer catch.
        /// </summary>
        private async Task TcpLoop()
        {
            try
            {
                while (running && reader != null)
                {
                    var line = await reader.ReadLineAsync();
                    if (line == null) break;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var type = doc.RootElement.GetProperty("type").GetString();
                        if (type == "peer_joined")
                        {
                            PeerJoined?.Invoke(new PeerDto(
                                doc.RootElement.GetProperty("id").GetInt32(),
                                doc.RootElement.GetProperty("nick").GetString() ?? "",
                                doc.RootElement.GetProperty("avatar").GetString() ?? "🙂",
                                doc.RootElement.GetProperty("channelId").GetInt32()));
                        }
                        else if (type == "peer_left")
                        {
                            PeerLeft?.Invoke(doc.RootElement.GetProperty("id").GetInt32());
                        }
                        else if (type == "peer_channel")
                        {
                            PeerChannelChanged?.Invoke(doc.RootElement.GetProperty("id").GetInt32(),
                                                       doc.RootElement.GetProperty("channelId").GetInt32());
                        }
                        else if (type == "channel_created")
                        {
                            ChannelCreated?.Invoke(new ChannelDto(
                                doc.RootElement.GetProperty("id").GetInt32(),
                                doc.RootElement.GetProperty("name").GetString() ?? ""));
                        }
                        else if (type == "chat")
                        {
                            ChatReceived?.Invoke(new ChatDto(
                                doc.RootElement.GetProperty("fromId").GetInt32(),
                                doc.RootElement.GetProperty("nick").GetString() ?? "",
                                doc.RootElement.GetProperty("avatar").GetString() ?? "🙂",
                                doc.RootElement.GetProperty("text").GetString() ?? "",
                                doc.RootElement.GetProperty("ts").GetInt64()));
                        }
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // A user's Disconnect has already cleared running and reported itself. A lost
                // connection releases the session the same way, then reports the loss.
                if (running) { Disconnect(); Disconnected?.Invoke("Соединение потеряно"); }
            }
        }

        private async Task UdpLoop()
        {
            // Claims a generation before waiting, so a later-started loop makes this one return.
            int myGen = Interlocked.Increment(ref udpGeneration);
            Log($"[UdpLoop] gen={myGen} waiting for udp socket...");
            while (running && udp == null) await Task.Delay(30);
            if (!running) return;
            if (myGen != udpGeneration) { return; }

            Log($"[UdpLoop] gen={myGen} udp ready, starting decoder");
            // lastSeq tracks sequence numbers per sender, while one decoder instance serves every
            // sender.
            var lastSeq = new ConcurrentDictionary<int, ushort>();
            var decoder = new OpusDecoder(SampleRate, 1);
            // 1920 samples is 40 ms at 48 kHz, the room each decode call gets.
            var decodeBuf = new short[1920];

            long recvTotal = 0, recvAudio = 0, decoded = 0, decodeErr = 0;
            var lastLog = DateTime.UtcNow;
            Task<UdpReceiveResult>? pendingRecv = null;

            while (running && udp != null && myGen == udpGeneration)
            {
                if ((DateTime.UtcNow - lastLog).TotalSeconds >= 2.0)
                {
                    lastLog = DateTime.UtcNow;
                    Log($"[UDP-IN] recv={recvTotal} audio={recvAudio} decoded={decoded} err={decodeErr}");
                }
                try
                {
                    // A receive that outlasts the 500 ms wait stays in pendingRecv and is awaited
                    // again, instead of starting a second ReceiveAsync. The timeout lets the loop
                    // recheck running and the generation and log its counters.
                    var recvTask = pendingRecv ??= udp.ReceiveAsync();
                    if (await Task.WhenAny(recvTask, Task.Delay(500)) != recvTask) continue;
                    pendingRecv = null;
                    var r = await recvTask;
                    recvTotal++;
                    // Datagrams of 6 bytes or less, such as the 4-byte registrations, carry no
                    // audio and are skipped.
                    if (r.Buffer.Length <= 6) continue;
                    int senderId = BitConverter.ToInt32(r.Buffer, 0);
                    // Packets carrying our own id are skipped.
                    if (senderId == MyId) continue;
                    ushort seq = BitConverter.ToUInt16(r.Buffer, 4);
                    recvAudio++;

                    if (lastSeq.TryGetValue(senderId, out var prevSeq))
                    {
                        // Sequence maths is modulo 65536. With prev 65535, expected is 0, and seq
                        // 2 gives delta 2 and two concealment frames. A repeat of prev gives delta
                        // 65535 and a seq of 65530 gives 65530; both are dropped. A delta of 10 to
                        // 59999 is accepted without concealment.
                        int expected = (prevSeq + 1) & 0xFFFF;
                        int delta = (seq - expected) & 0xFFFF;
                        if (delta >= 60000) continue; // дубликат/out-of-order
                        if (delta > 0 && delta < 10)
                        {
                            // PLC: декодируем null-пакет для вставки потерянного фрейма,
                            // чтобы не терять синхронность состояния декодера
                            for (int j = 0; j < delta; j++)
                            {
                                // A null payload asks the decoder to synthesize one frame for one
                                // missing packet; each result is queued like real audio.
                                int plc = decoder.Decode(null, 0, 0, decodeBuf, 0, decodeBuf.Length, false);
                                if (plc > 0)
                                {
                                    var plcCopy = new short[plc];
                                    Array.Copy(decodeBuf, plcCopy, plc);
                                    speakers.GetOrAdd(senderId, _ => new ConcurrentQueue<short[]>()).Enqueue(plcCopy);
                                }
                            }
                            Log($"[UDP-IN] PLC x{delta} from #{senderId}");
                        }
                    }
                    // Updated before decoding, so a packet that then fails to decode still
                    // advances the sequence.
                    lastSeq[senderId] = seq;

                    int n = 0;
                    try
                    {
                        // The payload starts after the 6-byte header.
                        n = decoder.Decode(r.Buffer, 6, r.Buffer.Length - 6, decodeBuf, 0, decodeBuf.Length, false);
                    }
                    catch (Exception ex) { decodeErr++; if (decodeErr < 5) Log("[UDP-IN] decode err: " + ex.Message); continue; }
                    if (n <= 0) continue;
                    decoded++;
                    var q = speakers.GetOrAdd(senderId, _ => new ConcurrentQueue<short[]>());
                    var copy = new short[n];
                    Array.Copy(decodeBuf, copy, n);
                    q.Enqueue(copy);
                    // Only successfully decoded packets refresh the speaking timestamp;
                    // concealment frames do not.
                    lastRemoteTick[senderId] = Environment.TickCount64;
                }
                catch (Exception ex) { Log("[UDP-IN] recv err: " + ex.Message); }
            }
        }

        /// <summary>
        /// Drives a fixed 20 ms clock. Each tick takes at most one block per sender, mixes them and
        /// writes exactly 960 samples, silence when nothing arrived, so the device is fed
        /// continuously. Remote speaking states are updated on the same tick.
        /// </summary>
        private async Task PlaybackLoop()
        {
            int myGen = Interlocked.Increment(ref playbackGeneration);
            while (running && outProvider == null) await Task.Delay(30);
            if (!running) return;
            if (myGen != playbackGeneration) { return; }

            // Подложка: тишина на 140ms — короче, чтобы минимизировать задержку
            var silence = new byte[FrameSamples * 2 * 7];
            outProvider.AddSamples(silence, 0, silence.Length);
            Log($"[PlaybackLoop] gen={myGen} ready");

            var sw = Stopwatch.StartNew();
            long nextTickMs = 0;
            long ticks = 0;

            while (running && outProvider != null && myGen == playbackGeneration)
            {
                var mixed = new int[FrameSamples];
                bool anyData = false;

                // A muted peer's block is still dequeued, so its queue drains, and it still sets
                // anyData; it is just not added to the mix.
                foreach (var kv in speakers)
                {
                    if (kv.Value.TryDequeue(out var pcm))
                    {
                        anyData = true;
                        // Per-peer mute & volume
                        if (peerMuted.TryGetValue(kv.Key, out var muted) && muted) continue;
                        float pvol = peerVolumes.TryGetValue(kv.Key, out var v) ? v : 1f;
                        // Longer blocks are cut to one frame, so a 1920-sample block loses its
                        // second half. Shorter ones leave zeros at the end.
                        int len = Math.Min(pcm.Length, FrameSamples);
                        // Sums in int so several loud peers can't overflow before the final clamp.
                        for (int i = 0; i < len; i++) mixed[i] += (int)(pcm[i] * pvol);
                    }
                }

                // The new array is all zeros, which is what gets written when no peer had data or
                // the speaker is muted.
                var outBytes = new byte[FrameSamples * 2];
                if (anyData && !SpeakerMuted)
                {
                    for (int i = 0; i < FrameSamples; i++)
                    {
                        var v = (int)(mixed[i] * SpeakerVolume);
                        if (v > short.MaxValue) v = short.MaxValue;
                        if (v < short.MinValue) v = short.MinValue;
                        BitConverter.GetBytes((short)v).CopyTo(outBytes, i * 2);
                    }
                }

                // Backlog guard: если накопилось больше 380мс — сбрасываем буфер,
                // чтобы избежать накопления задержки.
                try
                {
                    // Clears queued audio once more than 380 ms is buffered, then still writes
                    // this tick's frame. Any provider error is swallowed so the clock keeps
                    // running.
                    if (outProvider.BufferedDuration.TotalMilliseconds > 380)
                        outProvider.ClearBuffer();
                    outProvider.AddSamples(outBytes, 0, outBytes.Length);
                }
                catch { }

                long now = Environment.TickCount64;
                foreach (var t in lastRemoteTick)
                {
                    // A peer counts as speaking while its last decoded packet is under 200 ms old;
                    // this is checked every tick.
                    bool shouldBeSpeaking = now - t.Value < 200;
                    bool was = remoteSpeaking.TryGetValue(t.Key, out var w) && w;
                    if (shouldBeSpeaking != was)
                    {
                        remoteSpeaking[t.Key] = shouldBeSpeaking;
                        PeerSpeaking?.Invoke(t.Key, shouldBeSpeaking);
                    }
                }

                ticks++;
                if (ticks % 100 == 0)
                    Log($"[PLAY] gen={myGen} ticks={ticks} buffered={outProvider.BufferedDuration.TotalMilliseconds:F0}ms");

                // Deadlines are absolute on the Stopwatch, so sleep overshoot doesn't add up. With
                // 15 ms left it sleeps 13 and then spins. With 2–3 ms left it sleeps 1. When the
                // loop is behind, it skips waiting and runs the next ticks back to back.
                nextTickMs += 20;
                long waitMs = nextTickMs - sw.ElapsedMilliseconds;
                if (waitMs > 3)       Thread.Sleep((int)(waitMs - 2));
                else if (waitMs > 1)  Thread.Sleep(1);
                // иначе вернулись в микроспин до следующего tick
                while (sw.ElapsedMilliseconds < nextTickMs) Thread.SpinWait(30);
            }
        }

        /// <summary>
        /// The running check makes repeat calls no-ops, and clearing running first stops the
        /// callback and loops before devices and sockets are closed. Closing the sockets ends
        /// pending TCP and UDP reads. When TcpLoop calls this for a lost connection, subscribers
        /// receive this Disconnected and then the loss message.
        /// </summary>
        public void Disconnect()
        {
            if (!running) return;
            running = false;
            try { cts?.Cancel(); } catch { }
            try { capture?.StopRecording(); capture?.Dispose(); } catch { }
            try { output?.Stop(); output?.Dispose(); } catch { }
            try { tcp?.Close(); } catch { }
            try { udp?.Close(); } catch { }
            timeEndPeriod(1);
            Disconnected?.Invoke("Отключено");
        }

        /// <summary>
        /// Disposal is the same as Disconnect, and does nothing if the session is not running.
        /// </summary>
        public void Dispose() => Disconnect();
    }
