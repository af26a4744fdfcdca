/*
 * Runs the network audio paths end to end against RadioAudioServer instances on loopback: receive
 * audio from a server into the headphones, microphone or voice-keyer audio out to a radio's
 * server, and the codec and framing pieces beneath them. Server writes a one-second tone WAV for
 * the server to stream and records whatever it is sent into a "-tx.wav" file. Received and Peak
 * measure the tail of that recording, so each assertion looks at what arrived most recently. Every
 * server is kept in a list and disposed before the temporary directory is deleted, because the
 * servers write files inside it.
 */
using AudioDuplex.Audio;
using AudioDuplex.Codecs;
using AudioDuplex.Common;
using AudioDuplex.Transport;
using AudioServer;
using So2rAudio;
using So2rCommon;
using So2rControl;
using Xunit;

namespace So2rTests;

/// <summary>The network audio jobs through the first commit's classes against AudioServer on loopback.</summary>
public sealed class NetworkAudioTests : IAsyncDisposable
{
    private const int Rate = 48000;
    private readonly string _dir = Directory.CreateTempSubdirectory("so2r-net-").FullName;
    private readonly List<RadioAudioServer> _servers = [];

    /// <summary>
    /// A frequency of 0 gives sin(0) = 0 throughout, so such a server streams silence.
    /// </summary>
    private RadioAudioServer Server(string name, float rxHz = 0f, int rxPort = 0)
    {
        string rxWav = Path.Combine(_dir, name + "-rx.wav");
        using (var writer = new NAudio.Wave.WaveFileWriter(rxWav, new NAudio.Wave.WaveFormat(Rate, 16, 1)))
            for (int n = 0; n < Rate; n++)
                writer.WriteSample(0.5f * MathF.Sin(2 * MathF.PI * rxHz * n / Rate));
        var server = new RadioAudioServer(rxPort, rxWav, 0, Path.Combine(_dir, name + "-tx.wav"), 20, TextWriter.Null);
        server.Start();
        _servers.Add(server);
        return server;
    }

    private double Received(string name, float hz)
    {
        var samples = AudioDevices.LastOf(Path.Combine(_dir, name + "-tx.wav"), 200)[0];
        // A recording shorter than 4800 samples (a tenth of a second at 48 kHz) counts as level 0,
        // so a server that got little or nothing fails the level checks.
        return samples.Length < Rate / 10 ? 0 : AudioDevices.Level(samples, hz, Rate);
    }

    private static double Peak(string dir, string name) =>
        AudioDevices.Peak(AudioDevices.LastOf(Path.Combine(dir, name + "-tx.wav"), 200)[0]);

    private static AudioConfig NetworkTx(string name, RadioAudioServer radio1, RadioAudioServer radio2)
    {
        // The receive inputs and the microphone are local tone devices. The microphone's 1000 Hz
        // at 0.5 is the tone the transmit tests look for on each radio's server.
        var cfg = new AudioConfig
        {
            InputADeviceId = AudioDevices.Tone(name + "-a", Rate, (440f, 0.2f)),
            InputBDeviceId = AudioDevices.Tone(name + "-b", Rate, (660f, 0.2f)),
            OutputDeviceId = AudioDevices.Output(name + "-out"),
            MicDeviceId = AudioDevices.Tone(name + "-mic", Rate, (1000f, 0.5f)),
            EnableTxAudio = true,
            TxSourceType = AudioSourceType.Network,
        };
        cfg.TxRadio1Network.TxPort = radio1.TxPort;
        cfg.TxRadio2Network.TxPort = radio2.TxPort;
        return cfg;
    }

    [Fact]
    public async Task NetworkInputAReachesTheHeadphones()
    {
        // The server streams 440 Hz at amplitude 0.5 to input A, while input B is a local 1000 Hz
        // tone.
        var server = Server("rx", rxHz: 440f);
        var cfg = new AudioConfig
        {
            InputAType = AudioSourceType.Network,
            InputBDeviceId = AudioDevices.Tone("net-rx-b", Rate, (1000f, 0.5f)),
            OutputDeviceId = AudioDevices.Output("net-rx-out"),
        };
        cfg.InputANetwork.RxPort = server.RxPort;
        await using var engine = new AudioEngineService(cfg);
        await engine.StartAsync();
        engine.SetRxMode(RxAudioMode.Rx1Mono);
        await Task.Delay(600);

        var ears = AudioDevices.Played(cfg.OutputDeviceId, 200);
        // In Rx1Mono, both ears carry radio 1's tone at about its 0.5 level, and B's 1000 Hz must
        // stay out of the left ear.
        Assert.InRange(AudioDevices.Level(ears[0], 440f, Rate), 0.3, 0.7);
        Assert.InRange(AudioDevices.Level(ears[1], 440f, Rate), 0.3, 0.7);
        Assert.True(AudioDevices.Level(ears[0], 1000f, Rate) < 0.05);
    }

    [Fact]
    public async Task MicrophoneGoesToTheFocusedRadiosServerWhilePttIsOn()
    {
        var radio1 = Server("tx1");
        var radio2 = Server("tx2");
        await using var engine = new AudioEngineService(NetworkTx("net-tx", radio1, radio2));
        await engine.StartAsync();

        // Focus and PTT are both set. Only the focused radio's server may receive the microphone,
        // and radio 1's recording must stay near silent.
        engine.SetTxFocus(TxFocus.Radio2);
        engine.SetTxPtt(PttState.On);
        await Task.Delay(600);
        Assert.True(Received("tx2", 1000f) > 0.3);
        Assert.True(Peak(_dir, "tx1") < 0.01, "radio 1 gets only silence");

        // After release, the last stretch of both recordings must be near silent.
        engine.SetTxPtt(PttState.Off);
        await Task.Delay(400);
        Assert.True(Peak(_dir, "tx1") < 0.01 && Peak(_dir, "tx2") < 0.01);
    }

    [Fact]
    public async Task DirectPttModeSendsToBothRadios()
    {
        var radio1 = Server("direct1");
        var radio2 = Server("direct2");
        var cfg = NetworkTx("net-direct", radio1, radio2);
        // DirectPttMode is the only change from the focused case. With no focus or PTT set, both
        // servers must still receive the microphone.
        cfg.DirectPttMode = true;
        await using var engine = new AudioEngineService(cfg);
        await engine.StartAsync();
        await Task.Delay(600);

        Assert.True(Received("direct1", 1000f) > 0.3);
        Assert.True(Received("direct2", 1000f) > 0.3);
    }

    [Fact]
    public async Task AVoiceKeyerHandedToTheEngineReplacesTheMicrophoneWhileItPlays()
    {
        var radio1 = Server("dvk1");
        var radio2 = Server("dvk2");
        var cfg = NetworkTx("net-dvk", radio1, radio2);
        TxAudioTests.WriteTone(Path.Combine(_dir, "cq.wav"), 2000f, 1.5);
        // The 1.5 s 2000 Hz message goes in slot 1, and the keyer's PTT callbacks drive the
        // engine, so playback itself keys radio 1.
        cfg.VoiceKeyer = new VoiceKeyerConfig { Enabled = true, MessageFolder = _dir, Messages = { [1] = "cq.wav" } };
        await using var engine = new AudioEngineService(cfg);
        await engine.StartAsync();
        engine.SetTxFocus(TxFocus.Radio1);
        using var keyer = new VoiceKeyerService(cfg.VoiceKeyer,
            () => engine.SetTxPtt(PttState.On), () => engine.SetTxPtt(PttState.Off), Rate);
        engine.SetVoiceKeyer(keyer);

        var playing = keyer.PlayMessageAsync(1);
        await Task.Delay(700);
        // Mid-message, radio 1 must carry the 2000 Hz message and not the 1000 Hz microphone.
        Assert.True(Received("dvk1", 2000f) > 0.3);
        Assert.True(Received("dvk1", 1000f) < 0.05);
        await playing;
        await Task.Delay(300);
        // Once playback completes and its PTT-off callback has run, radio 1's recording goes
        // quiet.
        Assert.True(Peak(_dir, "dvk1") < 0.01, "PTT is released after the message");
    }

    [Fact]
    public async Task NetworkAudioTransmitterSendsTheMicrophoneToOneServer()
    {
        var server = Server("transmitter");
        // The microphone runs at 44100 while the server records at 48000, yet the 1000 Hz tone
        // must still be found at its level.
        await using var transmitter = new NetworkAudioTransmitter(
            AudioDevices.Tone("net-transmitter-mic", 44100, (1000f, 0.5f)), "127.0.0.1", server.TxPort);
        await transmitter.StartAsync();
        await Task.Delay(600);

        Assert.Equal(ConnectionState.Connected, transmitter.State);
        Assert.True(Received("transmitter", 1000f) > 0.3);
        Assert.True(transmitter.Metrics.FramesSent > 10);
    }

    [Fact]
    public async Task WithAutoReconnectAServerStartedAfterTheEngineIsStillReached()
    {
        // Nothing listens on this port yet, so the engine must start and keep retrying every 100
        // ms instead of failing.
        int port = Rigctld.FreePort();
        var cfg = new AudioConfig
        {
            InputAType = AudioSourceType.Network,
            InputBDeviceId = AudioDevices.Tone("net-late-b", Rate, (1000f, 0.5f)),
            OutputDeviceId = AudioDevices.Output("net-late-out"),
        };
        cfg.InputANetwork.RxPort = port;
        cfg.InputANetwork.ReconnectDelayMs = 100;
        await using var engine = new AudioEngineService(cfg);
        await engine.StartAsync();
        engine.SetRxMode(RxAudioMode.Rx1Mono);
        Assert.True(engine.IsRunning);

        // The server starts late on the reserved port, and within 800 ms a reconnect must bring
        // its 440 Hz into the left ear.
        Server("late", rxHz: 440f, rxPort: port);
        await Task.Delay(800);

        Assert.True(AudioDevices.Level(AudioDevices.Played(cfg.OutputDeviceId, 200)[0], 440f, Rate) > 0.3);
    }

    [Fact]
    public async Task WithoutAutoReconnectAMissingServerFailsTheStart()
    {
        var source = new NetworkAudioFrameSource("127.0.0.1", Rigctld.FreePort(), autoReconnect: false);

        // With retries off, a refused connection surfaces from StartAsync and leaves the source
        // Faulted, yet it still has to be disposed.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => source.StartAsync());

        Assert.StartsWith("Failed to start network audio source for 127.0.0.1:", ex.Message);
        Assert.Equal(NetworkAudioFrameSource.LifecycleState.Faulted, source.Lifecycle);
        await source.DisposeAsync();
    }

    [Fact]
    public void FrameAssemblerCutsExactFrames()
    {
        // Frame size 4: samples are held until four are present, and leftovers carry into the next
        // call.
        var framer = new PcmFrameAssembler(4);
        var frames = new List<float[]>();
        framer.FrameReady += frames.Add;

        framer.AddSamples([1f, 2f, 3f]);
        Assert.Empty(frames);
        framer.AddSamples([4f, 5f, 6f, 7f, 8f, 9f]);

        // Nine samples in total yield two frames, and the ninth waits for the next call.
        Assert.Equal([[1f, 2f, 3f, 4f], [5f, 6f, 7f, 8f]], frames);
        framer.AddSamples([10f, 11f, 12f]);
        Assert.Equal([9f, 10f, 11f, 12f], frames[2]);
    }

    [Fact]
    public void OpusRoundTripKeepsATone()
    {
        // At 48 kHz mono with 20 ms frames, each frame is 960 samples.
        using var encoder = new OpusAudioEncoder(Rate, 1, 20, 24000, 5);
        using var decoder = new OpusAudioDecoder(Rate, 1, 20);
        var decoded = new List<float>();
        for (int f = 0; f < 10; f++)
        {
            var frame = Enumerable.Range(f * 960, 960).Select(n => 0.5f * MathF.Sin(2 * MathF.PI * 800 * n / Rate)).ToArray();
            byte[] packet = encoder.Encode(frame);
            // The encoded packet must be smaller than the 960 samples it came from.
            Assert.True(packet.Length < 960);
            decoded.AddRange(decoder.Decode(packet));
        }

        Assert.Equal(9600, decoded.Count);
        // The first 4800 decoded samples are skipped before the 800 Hz tone is measured near its
        // 0.5 amplitude.
        Assert.InRange(AudioDevices.Level(decoded.Skip(4800).ToArray(), 800, Rate), 0.4, 0.6);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var server in _servers)
            await server.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}
