/*
 * Runs the built box as a process in each test, with its own free TCP port, a 440 Hz capture tone
 * for input A, a 1000 Hz tone for input B (both at amplitude 0.5) and a headphone output file. The
 * tests drive it as a logger would, over TCP or over a pty pair made by socat, and check per-ear
 * tone levels read back from the output file, OTRSP replies and broadcasts, rigctld keying, and
 * the recordings left after SIGTERM. Each test ends by requiring an exit code of 0 from Stop.
 */
using System.IO.Ports;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLayer;
using So2rCommon;
using Xunit;

namespace So2rTests;

/// <summary>The jobs of the box's start, run as the built program.</summary>
public sealed class BoxTests
{
    /// <summary>
    /// Well apart, so the Goertzel level at one frequency barely picks up the other tone.
    /// </summary>
    private const float HzA = 440f, HzB = 1000f;

    private static AppConfig Config(string name)
    {
        var cfg = new AppConfig();
        cfg.TcpOtrsp.Port = Rigctld.FreePort();
        cfg.Audio.InputADeviceId = AudioDevices.Tone(name + "-a", 48000, (HzA, 0.5f));
        cfg.Audio.InputBDeviceId = AudioDevices.Tone(name + "-b", 48000, (HzB, 0.5f));
        cfg.Audio.OutputDeviceId = AudioDevices.Output(name + "-out");
        return cfg;
    }

    /// <summary>
    /// Ear 0 is the left channel and 1 the right; the result gives each input's level there, about
    /// 0.5 when the input is routed to that ear and near 0 when it is not.
    /// </summary>
    private static (double A, double B) Ear(AppConfig cfg, int ear)
    {
        // Gives a routing change time to reach the output file before its last 200 ms are read;
        // each call sleeps again, so two calls in one assertion read two different moments.
        Thread.Sleep(400);
        var played = AudioDevices.Played(cfg.Audio.OutputDeviceId, 200)[ear];
        return (AudioDevices.Level(played, HzA, 48000), AudioDevices.Level(played, HzB, 48000));
    }

    [Fact]
    public void OtrspOverTcpRoutesTheHeadphonesAndAnswersQueries()
    {
        var cfg = Config("otrsp-tcp");
        using var box = new Box(cfg);
        using var logger = new OtrspClient(cfg.TcpOtrsp.Port);

        logger.Send("RX2\r");
        Assert.True(Ear(cfg, 0).B > 0.4 && Ear(cfg, 0).A < 0.05);
        logger.Send("RX1\r");
        Assert.True(Ear(cfg, 1).A > 0.4 && Ear(cfg, 1).B < 0.05);
        // RX2S arrives in two writes 50 ms apart; afterwards stereo puts input A in the left ear
        // and B in the right.
        logger.Send("RX");
        Thread.Sleep(50);
        logger.Send("2S\r");  // one command split across two writes
        Assert.True(Ear(cfg, 0).A > 0.4 && Ear(cfg, 1).B > 0.4 && Ear(cfg, 1).A < 0.05);

        // Two commands in one write; the state then still shows Stereo from RX2S.
        logger.Send("TX2\rX1\r");
        Assert.Equal("RX:Stereo,TX:Radio2,PTT:ON", logger.Ask("?STATE"));
        logger.Send("X0\r");
        Assert.Equal("RX:Stereo,TX:Radio2,PTT:OFF", logger.Ask("?STATE"));
        Assert.StartsWith("NAME ", logger.Ask("?NAME"));
        Assert.Equal("1.0", logger.Ask("?VERSION"));
        Assert.Equal("RX1S,RX2S,RX1,RX2,TX1,TX2,X1,X0,KP,KA,?KP", logger.Ask("?CMDS"));
        Assert.Equal("KP0", logger.Ask("?KP"));
        Assert.Equal("ERROR", logger.Ask("?FREQ"));

        // No CR ends these 4200 bytes, so the ?STATE that Ask sends next continues the same line;
        // a reply comes only if the box throws away the overflow and still reads what follows.
        logger.Send(new string('A', 4200));  // a runaway line is dropped, the command after it is not
        Thread.Sleep(100);
        Assert.Equal("RX:Stereo,TX:Radio2,PTT:OFF", logger.Ask("?STATE"));

        // Only this machine's logger connects: another host's address is refused.
        var lan = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        Assert.Throws<SocketException>(() => new TcpClient((lan ?? IPAddress.Parse("127.0.0.2")).ToString(), cfg.TcpOtrsp.Port));
        Assert.Equal(0, box.Stop());
    }

    [Fact]
    public void OtrspOverASerialPortAnswersOnThePort()
    {
        string dir = Directory.CreateTempSubdirectory("so2r-pty-").FullName;
        // socat joins two raw pseudo-terminals without echo and links them as box and logger in
        // the temp folder, so whatever the box writes to one side can be read on the other.
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={dir}/box pty,raw,echo=0,link={dir}/logger") { RedirectStandardError = true })!;
        // socat creates the links asynchronously, so the box may only start once both exist.
        PedalPttTests.Until(() => File.Exists($"{dir}/box") && File.Exists($"{dir}/logger")).Wait();
        var cfg = Config("otrsp-serial");
        // TCP is switched off, so every reply below has to come over the serial link.
        cfg.TcpOtrsp.Enabled = false;
        cfg.SerialOtrsp = new OtrspSerialConfig { Enabled = true, PortName = $"{dir}/box", BaudRate = 9600 };
        try
        {
            using var box = new Box(cfg);
            // ReadTimeout makes a missing reply fail after 3 seconds instead of hanging, and
            // NewLine matches the CRLF that ends each reply.
            using var port = new SerialPort($"{dir}/logger", 9600) { NewLine = "\r\n", ReadTimeout = 3000 };
            port.Open();

            port.Write("RX2\rTX1\rX1\r?STATE\r");
            Assert.Equal("RX:Rx2Mono,TX:Radio1,PTT:ON", port.ReadLine());
            Assert.True(Ear(cfg, 0).B > 0.4 && Ear(cfg, 0).A < 0.05);
            // ?NAME is split across two writes, and ?BOGUS follows in the same write; the replies
            // come back in the order of the commands.
            port.Write("?NAM");
            port.Write("E\r?BOGUS\r");
            Assert.StartsWith("NAME ", port.ReadLine());
            Assert.Equal("ERROR", port.ReadLine());
            Assert.Equal(0, box.Stop());
        }
        finally
        {
            // Runs even when an assertion fails, so socat and the pty links never outlive the
            // test.
            socat.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void VoiceKeyerPlaysFromOtrspAndEveryClientHearsItsStartAndEnd()
    {
        var cfg = Config("box-dvk");
        string folder = Directory.CreateTempSubdirectory("so2r-box-dvk-").FullName;
        TxAudioTests.WriteTone(Path.Combine(folder, "cq.wav"), 2000f, 0.8);
        cfg.Audio.EnableTxAudio = true;
        cfg.Audio.MicDeviceId = AudioDevices.Tone("box-dvk-mic", 48000, (700f, 0.3f));
        cfg.Audio.Radio1TxDeviceId = AudioDevices.Output("box-dvk-r1");
        cfg.Audio.Radio2TxDeviceId = AudioDevices.Output("box-dvk-r2");
        // Slot 1 plays cq.wav from the folder, which triggers KP1.
        cfg.Audio.VoiceKeyer = new VoiceKeyerConfig { Enabled = true, MessageFolder = folder, Messages = { [1] = "cq.wav" } };
        using var box = new Box(cfg);
        using var logger = new OtrspClient(cfg.TcpOtrsp.Port);
        using var second = new OtrspClient(cfg.TcpOtrsp.Port);
        // Gives the box time to accept both connections before the first KP1, whose broadcast the
        // second client must receive.
        Thread.Sleep(100);

        logger.Send("KP1\r");
        // The second client never sent anything, so receiving KP1 shows the start is broadcast to
        // all clients; KP0 on both then marks the end of the message.
        PedalPttTests.Until(() => second.Received.Contains("KP1\r")).Wait();
        Assert.Equal("KP1", logger.Ask("?KP"));
        PedalPttTests.Until(() => logger.Received.Contains("KP0\r") && second.Received.Contains("KP0\r")).Wait();
        Assert.Equal("KP0", logger.Ask("?KP"));

        logger.Send("KP1\r");
        // The last KP1 coming after the last KP0 shows the second play has started before KA is
        // sent.
        PedalPttTests.Until(() => second.Received.LastIndexOf("KP1\r") > second.Received.LastIndexOf("KP0\r")).Wait();
        var clock = Stopwatch.StartNew();
        logger.Send("KA\r");
        PedalPttTests.Until(() => second.Received.LastIndexOf("KP0\r") > second.Received.LastIndexOf("KP1\r")).Wait();
        Assert.True(clock.ElapsedMilliseconds < 500, "KA stops the message at once");
        Assert.Equal(0, box.Stop());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void WithThePedalEnabledX1KeysTheFocusedRadioInRigctld()
    {
        using var rig1 = new Rigctld();
        using var rig2 = new Rigctld();
        var cfg = Config("box-rig");
        // The pedal port does not exist and TxInhibitOnDisconnect is off, so the missing pedal
        // does not block keying; radio 2 is assigned pedal 2.
        cfg.Pedal = new PedalConfig
        {
            Enabled = true,
            ComPort = "/dev/so2r-no-pedal",
            TxInhibitOnDisconnect = false,
            Radio1 = new PedalRadioConfig { Enabled = true, RigctldPort = rig1.Port },
            Radio2 = new PedalRadioConfig { Enabled = true, AssignedPedal = 2, RigctldPort = rig2.Port },
        };
        using var box = new Box(cfg);
        using var logger = new OtrspClient(cfg.TcpOtrsp.Port);

        logger.Send("TX2\rX1\r");
        // TX2 focuses radio 2, so X1 has to key only the second rigctld.
        PedalPttTests.Until(rig2.Keyed).Wait();
        Assert.False(rig1.Keyed());
        logger.Send("X0\r");
        PedalPttTests.Until(() => !rig2.Keyed()).Wait();
        Assert.Equal(0, box.Stop());
    }

    [Fact]
    public void SigtermLeavesCompleteWavAndMp3Files()
    {
        string recordings = Directory.CreateTempSubdirectory("so2r-box-rec-").FullName;
        var cfg = Config("box-stop");
        cfg.Audio.EnableRecording = true;
        cfg.Audio.RecordingPath = recordings;
        cfg.Audio.Mp3BitrateKbps = 128;
        using var box = new Box(cfg);
        // About one second of playback and recording before SIGTERM.
        Thread.Sleep(1000);

        Assert.Equal(0, box.Stop());

        string wav = Path.Combine(AudioDevices.Root, "render", cfg.Audio.OutputDeviceId);
        using (var reader = new NAudio.Wave.WaveFileReader(wav))
        {
            // The file length matching the data length plus the header shows that no bytes past
            // the data chunk remain after shutdown.
            Assert.Equal(new FileInfo(wav).Length, reader.Length + 58);  // a float WAV's header is 58 bytes
            Assert.True(reader.TotalTime > TimeSpan.FromMilliseconds(800));
        }
        using (var mp3 = new MpegFile(Assert.Single(Directory.GetFiles(recordings, "*.mp3"))))
        {
            // Room for 4 seconds of interleaved samples; if the MP3 is stereo, the 1 second run
            // gives SampleRate × 2 values, and 80% of that is required.
            var samples = new float[mp3.SampleRate * 4];
            int read = mp3.ReadSamples(samples, 0, samples.Length);
            Assert.True(read > mp3.SampleRate * 2 * 0.8, "most of the second was recorded");
        }
        // Assert.Single above also demands that exactly one MP3 file was written.
        Directory.Delete(recordings, true);
    }
}
