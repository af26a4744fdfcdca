using System.Runtime.InteropServices;
using PedalControl;
using So2rAudio;
using So2rCommon;
using So2rControl;

// The box's start: load the configuration, start what it enables, join the parts, serve OTRSP,
// and on Ctrl+C or SIGTERM dispose everything in reverse order.

var load = ConfigService.LoadWithStatus();
if (load.WarningMessage is not null)
    Console.WriteLine("Warning: " + load.WarningMessage);
var cfg = load.Config;

AudioEngineService rx;
try
{
    rx = new AudioEngineService(cfg.Audio);
    await rx.StartAsync();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"{ex.Message}: {ex.InnerException?.Message}");
    return 1;
}

bool localTx = cfg.Audio.EnableTxAudio && cfg.Audio.TxSourceType == AudioSourceType.Local;
bool networkTx = cfg.Audio.EnableTxAudio && cfg.Audio.TxSourceType == AudioSourceType.Network;
TxAudioEngineService? tx = null;
try
{
    if (localTx)
        tx = new TxAudioEngineService(cfg.Audio, new RadioState());
}
catch (Exception ex)
{
    Console.Error.WriteLine($"TX audio could not start: {ex.Message}");
    await rx.DisposeAsync();
    return 1;
}

var appState = new AppStateService(rx, tx);

VoiceKeyerService? voiceKeyer = tx?.VoiceKeyer;
VoiceKeyerService? networkVoiceKeyer = null;
if (networkTx && cfg.Audio.VoiceKeyer.Enabled)
{
    networkVoiceKeyer = new VoiceKeyerService(cfg.Audio.VoiceKeyer,
        () => appState.SetVoiceKeyerPtt(true),
        () => appState.SetVoiceKeyerPtt(false),
        cfg.Audio.SampleRate);
    rx.SetVoiceKeyer(networkVoiceKeyer);
    voiceKeyer = networkVoiceKeyer;
}

var otrsp = new OTRSPService(voiceKeyer);
otrsp.RadioStateChanged += state => appState.OnRadioStateChanged(state);
PedalCoordinator? pedal = null;
int exitCode = 0;
try
{
    if (cfg.TcpOtrsp.Enabled)
        otrsp.StartTcp(cfg.TcpOtrsp.Port);
    if (cfg.SerialOtrsp.Enabled)
        otrsp.StartSerial(cfg.SerialOtrsp.PortName, cfg.SerialOtrsp.BaudRate);

    if (cfg.Pedal.Enabled)
    {
        pedal = new PedalCoordinator(cfg.Pedal, appState);
        pedal.PedalAlert += alert => Console.WriteLine("Pedal: " + alert);
        pedal.TxInhibitChanged += (inhibited, reason) =>
            Console.WriteLine(inhibited ? "TX inhibited: " + reason : "TX inhibit cleared");
        pedal.Start();
        appState.AttachPttController(pedal);
    }

    var stop = new TaskCompletionSource();
    using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
    using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
    void Stop(PosixSignalContext context)
    {
        context.Cancel = true;
        stop.TrySetResult();
    }

    Console.WriteLine(cfg.TcpOtrsp.Enabled
        ? $"SO2R Virtual Box running, OTRSP on TCP port {cfg.TcpOtrsp.Port}. Ctrl+C stops it."
        : "SO2R Virtual Box running. Ctrl+C stops it.");
    await stop.Task;
    Console.WriteLine("Stopping");
}
catch (Exception ex)
{
    Console.Error.WriteLine($"The box could not start: {ex.Message}");
    exitCode = 1;
}
finally
{
    if (pedal is not null)
        await pedal.DisposeAsync();
    otrsp.Dispose();
    networkVoiceKeyer?.Dispose();
    tx?.Dispose();
    await rx.DisposeAsync();
}
return exitCode;
