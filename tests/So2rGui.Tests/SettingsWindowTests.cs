/*
 * Opens the settings window through Program.Main on a thread of its own, with the config folder
 * and the audio device folder both under one temp root, and acts on the window's controls from the
 * loop's first idle moment after the form shows. Each window test first writes a known config with
 * ConfigService, then compares what the controls show against it, or what config.json holds after
 * OK or Cancel. The toggle test draws a ToggleSwitch to a bitmap without any window and reads
 * pixels on each side.
 */
using System.Text;
using NAudio.CoreAudioApi;
using So2rCommon;
using Xunit;

namespace So2rGui.Tests;

/// <summary>
/// The settings window as its start opens it: config.json in a temp ApplicationData folder, the
/// device lists from the audio device stand-in, driven from the window's own message loop.
/// </summary>
public sealed class SettingsWindowTests
{
    /// <summary>
    /// Any read of Home, as in ConfigPath, first runs Setup, so the environment variables and
    /// device files exist before the path is used.
    /// </summary>
    private static readonly string Home = Setup();

    private static string Setup()
    {
        // A fresh GUID folder per test run keeps this run's config.json and device files apart
        // from any other run's.
        string root = Path.Combine(Path.GetTempPath(), "so2r-gui-" + Guid.NewGuid().ToString("N"));
        // With XDG_CONFIG_HOME here, the program's config.json lands under config/So2rVirtualBox,
        // the path ConfigPath builds.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("SO2R_AUDIO_DEVICES", Path.Combine(root, "devices"));
        // Three capture and three render files; each file name with .wav becomes a device ID, such
        // as "Radio 2 RX.wav".
        foreach (string device in new[] { "capture/Microphone", "capture/Radio 1 RX", "capture/Radio 2 RX", "render/Headphones", "render/Radio 1 TX", "render/Radio 2 TX" })
        {
            string path = Path.Combine(root, "devices", device + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Disposing the writer at once leaves a 48 kHz 16-bit mono file that has a header and
            // no samples.
            using var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(48000, 16, 1));
        }
        return root;
    }

    private static string ConfigPath => Path.Combine(Home, "config", "So2rVirtualBox", "config.json");

    /// <summary>Runs the program's start; <paramref name="user"/> acts on the window once it shows.</summary>
    private static void RunProgram(Action<Func<string, Control>> user)
    {
        // Written on the window thread and read only after Join has returned, so the test thread
        // sees the value.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            bool acted = false;
            EventHandler idle = (_, _) =>
            {
                var form = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                // Idle fires again and again while the loop runs; acted limits the user's actions
                // to one run, and the Visible check waits until the form is actually shown.
                if (acted || form is null || !form.Visible)
                    return;
                acted = true;
                try
                {
                    // Find with true searches nested containers too, and Single throws when a name
                    // is missing or used twice, which fails the test through failure.
                    user(name => form.Controls.Find(name, true).Single());
                }
                catch (Exception ex)
                {
                    failure = ex;
                    // Closing the form after a failed action lets Program.Main return, so the Join
                    // below ends early instead of waiting out its 30 seconds.
                    form.Close();
                }
            };
            // The handler is removed in finally, so a later RunProgram never runs this run's
            // closure as well as its own.
            Application.Idle += idle;
            try { Program.Main(); }
            catch (Exception ex) { failure = ex; }
            finally { Application.Idle -= idle; }
        });
        // Windows Forms needs a single-threaded apartment thread for its message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The user's actions have to end by closing the window with OK or Cancel; otherwise
        // Program.Main keeps running and this 30-second wait fails.
        Assert.True(thread.Join(30000), "the window did not close");
        if (failure is not null)
            throw new Exception("In the window: " + failure.Message, failure);
    }

    /// <summary>
    /// Inputs and TX outputs are deliberately crossed (A gets Radio 2, Radio 1 TX gets Radio 2 TX)
    /// and every other value is set explicitly, so a control filled from the wrong field or from
    /// list order shows the mismatch.
    /// </summary>
    private static AppConfig Saved()
    {
        var cfg = new AppConfig();
        cfg.Audio.InputADeviceId = "Radio 2 RX.wav";
        cfg.Audio.InputBDeviceId = "Radio 1 RX.wav";
        cfg.Audio.OutputDeviceId = "Headphones.wav";
        cfg.Audio.Radio1TxDeviceId = "Radio 2 TX.wav";
        cfg.Audio.Radio2TxDeviceId = "Radio 1 TX.wav";
        cfg.Audio.MicDeviceId = "Microphone.wav";
        cfg.Audio.SampleRate = 44100;
        cfg.Audio.BufferMs = 150;
        cfg.Audio.WasapiLatencyMs = 30;
        cfg.Audio.MicCaptureBufferMs = 80;
        cfg.Audio.TxLatencyMs = 40;
        cfg.TcpOtrsp.Port = 12345;
        cfg.SerialOtrsp.Enabled = true;
        cfg.SerialOtrsp.BaudRate = 19200;
        cfg.Audio.EnableRecording = true;
        cfg.Audio.RecordingPath = "/tmp/so2r-recordings";
        cfg.Audio.MaxFileSizeMb = 50;
        cfg.Audio.Mp3Mode = AudioConfig.Mp3EncodingMode.Vbr;
        cfg.Audio.Mp3VbrQuality = 3;
        Assert.True(ConfigService.Save(cfg).Succeeded);
        return cfg;
    }

    /// <summary>
    /// The device combos hold MMDevice objects, so the shown device is read back through its ID,
    /// which is the file name.
    /// </summary>
    private static string Id(Control combo) => ((MMDevice)((ComboBox)combo).SelectedItem).ID;

    [Fact]
    public void TheWindowShowsTheSavedConfigAndSaveWritesTheChanges()
    {
        Saved();
        var shown = new StringBuilder();

        RunProgram(find =>
        {
            // The fields are joined with | in a fixed order, so a single string comparison below
            // points out any control that differs.
            shown.Append($"{Id(find("cbInputA"))}|{Id(find("cbInputB"))}|{Id(find("cbOutput"))}|");
            shown.Append($"{Id(find("cbRadioAOutput"))}|{Id(find("cbRadioBOutput"))}|{Id(find("cbMicrophoneInput"))}|");
            shown.Append($"{((ComboBox)find("cbSampleRate")).SelectedItem}|{((NumericUpDown)find("numBufferMs")).Value}|");
            shown.Append($"{((NumericUpDown)find("numLatency")).Value}|{((NumericUpDown)find("numBufferMsTX")).Value}|");
            shown.Append($"{((NumericUpDown)find("numLatencyTX")).Value}|{((NumericUpDown)find("numTcpPort")).Value}|");
            shown.Append($"{((CheckBox)find("chkSerialEnabled")).Checked}|{((ComboBox)find("cbBaud")).SelectedItem}|");
            shown.Append($"{((CheckBox)find("chkRecordingEnabled")).Checked}|{find("txtRecordingPath").Text}|");
            shown.Append($"{((NumericUpDown)find("numRotateSizeMb")).Value}|{((RadioButton)find("rbMp3Vbr")).Checked}|");
            // The last field is whether the bitrate list is enabled; with VBR saved it is expected
            // to be False.
            shown.Append($"{((NumericUpDown)find("numMp3VbrQuality")).Value}|{find("cbMp3Bitrate").Enabled}");

            ((ComboBox)find("cbInputA")).SelectedIndex = 0;
            ((ComboBox)find("cbSampleRate")).SelectedItem = "96000";
            ((NumericUpDown)find("numTcpPort")).Value = 23456;
            ((CheckBox)find("chkRotateRecording")).Checked = false;
            ((RadioButton)find("rbMp3Cbr")).Checked = true;
            ((ComboBox)find("cbMp3Bitrate")).SelectedItem = 128;
            ((Button)find("btnOk")).PerformClick();
        });

        // numBufferMs shows BufferMs, numLatency shows WasapiLatencyMs, numBufferMsTX shows
        // MicCaptureBufferMs and numLatencyTX shows TxLatencyMs, as the values 150, 30, 80 and 40
        // pin down.
        Assert.Equal("Radio 2 RX.wav|Radio 1 RX.wav|Headphones.wav|Radio 2 TX.wav|Radio 1 TX.wav|Microphone.wav|"
            + "44100|150|30|80|40|12345|True|19200|True|/tmp/so2r-recordings|50|True|3|False", shown.ToString());
        var saved = ConfigService.Load();
        // SelectedIndex 0 was chosen above, so this shows that the first entry in the input list
        // is the microphone.
        Assert.Equal("Microphone.wav", saved.Audio.InputADeviceId);
        Assert.Equal(96000, saved.Audio.SampleRate);
        Assert.Equal(23456, saved.TcpOtrsp.Port);
        Assert.False(saved.Audio.RotateRecording);
        Assert.Equal(AudioConfig.Mp3EncodingMode.Cbr, saved.Audio.Mp3Mode);
        Assert.Equal(128, saved.Audio.Mp3BitrateKbps);
        // Input B was never touched, so this checks that OK writes back unchanged fields as they
        // were shown, and not only the edited ones.
        Assert.Equal("Radio 1 RX.wav", saved.Audio.InputBDeviceId);
    }

    [Fact]
    public void CancelLeavesTheFileAsItWas()
    {
        Saved();
        // The raw bytes are compared, so even a rewrite with identical values but a different
        // layout would fail the test.
        byte[] before = File.ReadAllBytes(ConfigPath);
        int buttonHeight = 0;

        RunProgram(find =>
        {
            // Scaled below its designed 23 px, a button is too short for Mono to draw its text.
            buttonHeight = find("btnCancel").Height;
            ((NumericUpDown)find("numTcpPort")).Value = 4000;
            ((CheckBox)find("chkTcpEnabled")).Checked = false;
            ((Button)find("btnCancel")).PerformClick();
        });

        Assert.Equal(before, File.ReadAllBytes(ConfigPath));
        Assert.True(buttonHeight >= 23, $"CANCEL is {buttonHeight} px high");
    }

    [Fact]
    public void SwitchingRecordingOrRotationOffDisablesWhatDependsOnIt()
    {
        Saved();
        var states = new List<string>();
        // One on/off word per dependent control, in a fixed order, read after each change of the
        // checkboxes.
        string State(Func<string, Control> find) =>
            string.Join(",", new[] { "txtRecordingPath", "btnBrowseRecordingPath", "chkRotateRecording", "numRotateSizeMb", "numMp3VbrQuality" }
                .Select(name => find(name).Enabled ? "on" : "off"));

        RunProgram(find =>
        {
            states.Add(State(find));
            ((CheckBox)find("chkRecordingEnabled")).Checked = false;
            states.Add(State(find));
            ((CheckBox)find("chkRecordingEnabled")).Checked = true;
            ((CheckBox)find("chkRotateRecording")).Checked = false;
            states.Add(State(find));
            ((Button)find("btnCancel")).PerformClick();
        });

        // Recording off disables all five controls; with recording on and rotation off, only the
        // rotate size is disabled, and VBR quality stays on because VBR is the saved MP3 mode.
        Assert.Equal(new[] { "on,on,on,on,on", "off,off,off,off,off", "on,on,on,off,on" }, states);
    }

    [Fact]
    public void ToggleSwitchClickTogglesAndDrawsTheKnobOnItsSide()
    {
        // With no corners, no visible border and a 2 px margin on a 60 by 20 control, the pixel at
        // x 10 lies in the knob when it sits on the left and x 50 when it sits on the right, and
        // the other one shows the background colour.
        using var toggle = new ClickableToggle
        {
            Size = new Size(60, 20), KnobMargin = 2, CornerRadius = 0, BorderColor = Color.Transparent,
            KnobColor = Color.White, OffBackColor = Color.Black, OnBackColor = Color.Green,
        };
        int changes = 0;
        toggle.CheckedChanged += (_, _) => changes++;

        var off = Render(toggle);
        Assert.Equal(Color.White.ToArgb(), off.GetPixel(10, 10).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), off.GetPixel(50, 10).ToArgb());

        // OnClick is protected, so ClickableToggle exposes it; a single click has to flip Checked
        // and raise CheckedChanged exactly once.
        toggle.Click();
        Assert.True(toggle.Checked);
        Assert.Equal(1, changes);
        var on = Render(toggle);
        Assert.Equal(Color.Green.ToArgb(), on.GetPixel(10, 10).ToArgb());
        Assert.Equal(Color.White.ToArgb(), on.GetPixel(50, 10).ToArgb());
    }

    private static Bitmap Render(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        // DrawToBitmap renders the control without it being shown in any window, so the test needs
        // no message loop.
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
        return bitmap;
    }

    private sealed class ClickableToggle : ToggleSwitch
    {
        public void Click() => OnClick(EventArgs.Empty);
    }
}
