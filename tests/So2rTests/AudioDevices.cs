using NAudio.Wave;

namespace So2rTests;

/// <summary>
/// The audio device stand-in's folder for the whole test run (SO2R_AUDIO_DEVICES is process-wide),
/// with tone files to capture from and output files to read back.
/// </summary>
internal static class AudioDevices
{
    public static readonly string Root = CreateRoot();

    private static string CreateRoot()
    {
        string root = Directory.CreateTempSubdirectory("so2r-devices-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "capture"));
        Directory.CreateDirectory(Path.Combine(root, "render"));
        Environment.SetEnvironmentVariable("SO2R_AUDIO_DEVICES", root);
        return root;
    }

    /// <summary>A capture device playing a tone per channel (frequency 0 is silence); returns its ID.</summary>
    public static string Tone(string name, int rate, params (float Hz, float Amp)[] channels) =>
        Tone(name, new WaveFormat(rate, 16, channels.Length), channels);

    /// <summary>A tone capture device whose file has the given format.</summary>
    public static string Tone(string name, WaveFormat format, params (float Hz, float Amp)[] channels)
    {
        string path = Path.Combine(Root, "capture", name + ".wav");
        int rate = format.SampleRate;
        using var writer = new WaveFileWriter(path, format);
        for (int n = 0; n < rate; n++)
            foreach (var (hz, amp) in channels)
                writer.WriteSample(amp * MathF.Sin(2 * MathF.PI * hz * n / rate));
        return name + ".wav";
    }

    /// <summary>An output device; its file is overwritten by what the box plays.</summary>
    public static string Output(string name)
    {
        string path = Path.Combine(Root, "render", name + ".wav");
        using (new WaveFileWriter(path, new WaveFormat(48000, 16, 2))) { }
        return name + ".wav";
    }

    /// <summary>The last <paramref name="ms"/> of an output device's file, one array per channel.</summary>
    public static float[][] Played(string id, int ms) => LastOf(Path.Combine(Root, "render", id), ms);

    /// <summary>The last <paramref name="ms"/> of a WAV file being written, one array per channel.</summary>
    public static float[][] LastOf(string path, int ms)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new WaveFileReader(stream);
        var samples = reader.ToSampleProvider();
        int channels = reader.WaveFormat.Channels;
        var all = new float[reader.SampleCount * channels];
        int read = samples.Read(all, 0, all.Length);
        int frames = read / channels;
        int take = Math.Min(frames, reader.WaveFormat.SampleRate * ms / 1000);
        var result = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            result[c] = new float[take];
            for (int i = 0; i < take; i++)
                result[c][i] = all[(frames - take + i) * channels + c];
        }
        return result;
    }

    /// <summary>Amplitude of the sine at <paramref name="hz"/> in samples (Goertzel).</summary>
    public static double Level(float[] samples, double hz, int rate)
    {
        if (samples.Length == 0)
            return 0;
        double w = 2 * Math.PI * hz / rate, coeff = 2 * Math.Cos(w), s1 = 0, s2 = 0;
        foreach (float x in samples)
        {
            double s0 = x + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        double power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
        return 2 * Math.Sqrt(Math.Max(power, 0)) / samples.Length;
    }

    public static double Peak(float[] samples) => samples.Length == 0 ? 0 : samples.Max(Math.Abs);
}
