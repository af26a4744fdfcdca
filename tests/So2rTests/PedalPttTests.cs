/*
 * Drives PTT through AppStateService and PedalCoordinator against fake rigctld servers and ESP32
 * PTT servers. Logger simulates the logging program's radio state, which AppStateService turns
 * into PTT requests on the attached coordinator. The coordinator's events are collected into
 * lock-guarded lists, which Until polls until a condition holds. The pedal serial port names a
 * device that cannot be opened, so these tests key radios through state changes, direct calls or a
 * pedal reader. The exception is the inhibit test, where that failed port is the thing under test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Esp32PttServer;
using PedalControl;
using So2rAudio;
using So2rCommon;
using So2rControl;
using Xunit;

namespace So2rTests;

/// <summary>The PTT jobs through AppStateService and PedalCoordinator as the box's start joins them.</summary>
public sealed class PedalPttTests : IAsyncDisposable
{
    private readonly AudioEngineService _rx;
    private readonly AppStateService _appState;
    private readonly List<string> _alerts = [];
    private readonly List<(int Radio, bool Tx)> _pttChanges = [];
    private PedalCoordinator? _coordinator;
    private PttServer? _esp32;

    public PedalPttTests()
    {
        // A running audio engine with tone inputs gives AppStateService real state to update.
        _rx = new AudioEngineService(new AudioConfig
        {
            InputADeviceId = AudioDevices.Tone("pedal-a", 48000, (440f, 0.1f)),
            InputBDeviceId = AudioDevices.Tone("pedal-b", 48000, (1000f, 0.1f)),
            OutputDeviceId = AudioDevices.Output("pedal-out"),
        });
        _appState = new AppStateService(_rx, null);
    }

    /// <summary>
    /// Radio 1 follows pedal 1 and radio 2 follows pedal 2, each with its own PTT port and a 200 ms
    /// reconnect delay.
    /// </summary>
    private static PedalConfig Config(PttServerType type, int port1, int port2, bool inhibit = false) => new()
    {
        Enabled = true,
        PttServerType = type,
        ComPort = "/dev/so2r-no-pedal",
        TxInhibitOnDisconnect = inhibit,
        Radio1 = new PedalRadioConfig { Enabled = true, AssignedPedal = 1, RigctldPort = port1, RigctldReconnectDelayMs = 200 },
        Radio2 = new PedalRadioConfig { Enabled = true, AssignedPedal = 2, RigctldPort = port2, RigctldReconnectDelayMs = 200 },
    };

    /// <summary>
    /// Handlers are attached before Start so no early event is missed. Each appends under a lock,
    /// because the test thread reads the same lists.
    /// </summary>
    private void Join(PedalConfig config)
    {
        _coordinator = new PedalCoordinator(config, _appState);
        _coordinator.PedalAlert += a => { lock (_alerts) _alerts.Add(a); };
        _coordinator.RadioPttChanged += (r, tx) => { lock (_pttChanges) _pttChanges.Add((r, tx)); };
        _coordinator.Start();
        // Attaching after Start lets AppStateService forward radio-state PTT to this coordinator.
        _appState.AttachPttController(_coordinator);
    }

    private PttServer Esp32(int safetyTimeoutMs = 30000)
    {
        _esp32 = new PttServer(0, 0, safetyTimeoutMs, TextWriter.Null);
        _esp32.Start();
        return _esp32;
    }

    /// <summary>
    /// Sets only the focused radio's TX flag, as a logger would report when keying one radio.
    /// </summary>
    private void Logger(TxFocus focus, bool ptt) => _appState.OnRadioStateChanged(new RadioState
    {
        RxMode = RxAudioMode.Stereo,
        TxFocus = focus,
        Ptt = ptt,
        Radio1Tx = focus == TxFocus.Radio1,
        Radio2Tx = focus == TxFocus.Radio2,
    });

    [Fact]
    public async Task PttOnKeysTheFocusedRadioInRigctldAndPttOffReleasesIt()
    {
        using var rig1 = new Rigctld();
        using var rig2 = new Rigctld();
        Join(Config(PttServerType.Rigctld, rig1.Port, rig2.Port));
        await Until(() => _coordinator!.IsRadio1PttConnected && _coordinator.IsRadio2PttConnected);

        // Focus radio 2 with PTT on must key rig 2 and leave rig 1 alone.
        Logger(TxFocus.Radio2, ptt: true);
        await Until(rig2.Keyed);
        Assert.False(rig1.Keyed());

        Logger(TxFocus.Radio2, ptt: false);
        await Until(() => !rig2.Keyed());
    }

    [Fact]
    public async Task Esp32ConfirmsWithAckT1AndBusyClearsTheTxControlWithAnAlert()
    {
        var server = Esp32();
        Join(Config(PttServerType.Esp32Server, server.Port(0), server.Port(1)));
        await Until(() => _coordinator!.IsRadio1PttConnected && _coordinator.IsRadio2PttConnected);
        bool keyedWhenConfirmed = false;
        // Records whether the server was already keyed at the moment radio 1's PTT is reported.
        // This proves the report waits for the ESP32's acknowledgement.
        _coordinator!.RadioPttChanged += (r, tx) => { if (r == 0 && tx) keyedWhenConfirmed = server.IsKeyed(0); };

        Logger(TxFocus.Radio1, ptt: true);
        await Until(() => Changes().Contains((0, true)));
        Assert.True(keyedWhenConfirmed);
        // Keying radio 1 reports radio 1 on and radio 2 off, in that order.
        Assert.Equal([(0, true), (1, false)], Changes());

        // Radio 1 is still keyed, so the server refuses radio 2 as busy. The coordinator must
        // alert and clear focus and PTT in the app state.
        _coordinator.SetRadioPtt(1, true);
        await Until(() => Alerts().Any(a => a.Contains("Radio 2 BUSY")));
        Assert.False(server.IsKeyed(1));
        Assert.Equal(TxFocus.None, _appState.CurrentState.TxFocus);
        Assert.False(_appState.CurrentState.Ptt);
    }

    [Fact]
    public async Task Esp32ForceOffReleasesTheRadioAndAlerts()
    {
        // A 300 ms safety timeout makes the server force radio 1 off on its own.
        var server = Esp32(safetyTimeoutMs: 300);
        Join(Config(PttServerType.Esp32Server, server.Port(0), server.Port(1)));
        await Until(() => _coordinator!.IsRadio1PttConnected);

        Logger(TxFocus.Radio1, ptt: true);
        await Until(() => server.IsKeyed(0));
        await Until(() => Alerts().Any(a => a.Contains("forced off")));

        Assert.False(server.IsKeyed(0));
        // The forced release is the second-to-last change, not the last.
        Assert.Equal((0, false), Changes()[^2]);
        Assert.False(_appState.CurrentState.Ptt);
    }

    [Fact]
    public async Task APedalPortThatCannotOpenInhibitsTxAndPanicReleasesBothRadios()
    {
        var server = Esp32();
        var inhibits = new List<bool>();
        // The pedal port cannot open and inhibit is on, so TX must be inhibited once and direct
        // PTT requests ignored.
        _coordinator = new PedalCoordinator(Config(PttServerType.Esp32Server, server.Port(0), server.Port(1), inhibit: true), _appState);
        _coordinator.TxInhibitChanged += (on, _) => inhibits.Add(on);
        _coordinator.PedalAlert += a => { lock (_alerts) _alerts.Add(a); };
        _coordinator.Start();
        await Until(() => _coordinator.IsTxInhibited);
        await Until(() => _coordinator.IsRadio1PttConnected);

        _coordinator.SetRadioPtt(0, true);
        await Task.Delay(200);
        Assert.False(server.IsKeyed(0));
        Assert.Equal([true], inhibits);
        // The alert names the port that failed.
        Assert.Contains(Alerts(), a => a.Contains("/dev/so2r-no-pedal") && a.Contains("TX INHIBITED"));

        // A second coordinator without inhibit on the same server checks that PanicRx releases a
        // keyed radio. It is not stored in _coordinator, so it is disposed here.
        var free = new PedalCoordinator(Config(PttServerType.Esp32Server, server.Port(0), server.Port(1)), _appState);
        free.Start();
        await Until(() => free.IsRadio2PttConnected);
        free.SetRadioPtt(1, true);
        await Until(() => server.IsKeyed(1));
        free.PanicRx();
        await Until(() => !server.IsKeyed(1));
        await free.DisposeAsync();
    }

    [Fact]
    public async Task Esp32RepliesLateForAPedalNeitherKeyAfterTheReleaseNorDropTheLink()
    {
        using var server = new HeldEsp32();
        var config = Config(PttServerType.Esp32Server, server.Port, server.Port);
        // Radio 2 is disabled, so the single held connection carries only radio 1's commands.
        config.Radio2.Enabled = false;
        Join(config);
        var pedal = PedalRulesTests.ReaderOf(_coordinator!);
        await Until(() => _coordinator!.IsRadio1PttConnected);

        // Hold (from PedalRulesTests) feeds the pedal reader a press or release state and returns
        // the time to use for the next call.
        long t = PedalRulesTests.Hold(pedal, true, false, 0);
        Assert.Equal("T 1", await server.ReadLine());
        t = PedalRulesTests.Hold(pedal, false, false, t);
        // The acknowledgement arrives after the pedal was released, and it must not key the radio.
        // The release must still follow as "T 0", and the recorded changes stay off for both
        // radios.
        server.Reply("ACKT1");  // confirms the press after its release
        Assert.Equal("T 0", await server.ReadLine());
        Assert.Equal([(0, false), (1, false)], Changes());

        t = PedalRulesTests.Hold(pedal, true, false, t);
        Assert.Equal("T 1", await server.ReadLine());
        // The old release's acknowledgement and the new press's acknowledgement arrive back to
        // back. Only the second may report radio 1 on.
        server.Reply("ACKT0");  // the release's answer, after the next press was sent
        server.Reply("ACKT1");
        await Until(() => Changes().Count == 4);
        Assert.Equal([(0, true), (1, false)], Changes()[2..]);
        PedalRulesTests.Hold(pedal, false, false, t);
        // Reading the release on the same accepted socket shows the late replies did not make the
        // coordinator reconnect.
        Assert.Equal("T 0", await server.ReadLine());  // on the same link
    }

    /// <summary>An ESP32 PTT server for one radio that answers only when the test says.</summary>
    private sealed class HeldEsp32 : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Task<TcpClient> _client;

        public HeldEsp32()
        {
            _listener.Start();
            // Accepting starts in the constructor, so the coordinator's connection is taken as
            // soon as it connects. It accepts exactly one client.
            _client = _listener.AcceptTcpClientAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Reads one byte at a time up to a newline, skipping zero bytes. It returns null if the
        /// peer closes, and the 5 s token cancels the read if nothing arrives.
        /// </summary>
        public async Task<string?> ReadLine()
        {
            var stream = (await _client).GetStream();
            var line = new StringBuilder();
            var one = new byte[1];
            using var timeout = new CancellationTokenSource(5000);
            while (await stream.ReadAsync(one, timeout.Token) == 1)
                if (one[0] == '\n') return line.ToString();
                else if (one[0] != 0) line.Append((char)one[0]);
            return null;
        }

        /// <summary>
        /// Uses .Result, so call it only after a client has connected (after the first ReadLine).
        /// Each reply is one newline-terminated ASCII line.
        /// </summary>
        public void Reply(string line) => _client.Result.GetStream().Write(Encoding.ASCII.GetBytes(line + "\n"));

        public void Dispose() => _listener.Stop();
    }

    private List<string> Alerts() { lock (_alerts) return [.. _alerts]; }

    private List<(int, bool)> Changes() { lock (_pttChanges) return [.. _pttChanges]; }

    /// <summary>
    /// Polls every 20 ms and fails the test through Assert once timeoutMs (default 5000) has
    /// passed.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Disposes the coordinator first, then the ESP32 server, then the audio engine that
    /// AppStateService was built on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_coordinator is not null)
            await _coordinator.DisposeAsync();
        if (_esp32 is not null)
            await _esp32.DisposeAsync();
        await _rx.DisposeAsync();
    }
}
