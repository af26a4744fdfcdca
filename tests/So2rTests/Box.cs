/*
 * Runs the built box as a separate dotnet process, with a config.json serialized into a temp XDG
 * config folder and the shared audio device folder, and blocks until its output prints the running
 * line. Both stdout and stderr are collected line by line so that failures can report them.
 * OtrspClient connects to the box's TCP port and appends everything it receives on a background
 * task, and Ask finds its reply by looking only at text that arrived after its own send.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using So2rCommon;
using Xunit;

namespace So2rTests;

/// <summary>
/// The built box program run as a user runs it: its config.json in a temp ApplicationData folder,
/// the audio device stand-in's folder, stopped with SIGTERM.
/// </summary>
internal sealed class Box : IDisposable
{
    private readonly Process _process;
    private readonly string _configHome = Directory.CreateTempSubdirectory("so2r-box-").FullName;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// TrySetResult is called from the process's output event; asynchronous continuations keep that
    /// event thread from running anything that waits on this task inline.
    /// </summary>
    private readonly TaskCompletionSource _running = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Box(AppConfig config)
    {
        string dir = Path.Combine(_configHome, "So2rVirtualBox");
        Directory.CreateDirectory(dir);
        // The box reads this file as its own saved config, since XDG_CONFIG_HOME below points at
        // the parent folder.
        File.WriteAllText(Path.Combine(dir, "config.json"), JsonSerializer.Serialize(config));

        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "So2rVirtualBox.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["XDG_CONFIG_HOME"] = _configHome;
        start.Environment["SO2R_AUDIO_DEVICES"] = AudioDevices.Root;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => Record(e.Data);
        _process.ErrorDataReceived += (_, e) => Record(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Waits at most 15 seconds for the running line that Record looks for; the exception
        // carries everything printed so far.
        if (!_running.Task.Wait(15000))
            throw new InvalidOperationException("The box did not start: " + Output);
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    private void Record(string? line)
    {
        // The output events deliver a null line when a stream closes.
        if (line is null)
            return;
        lock (_output)
            _output.AppendLine(line);
        if (line.Contains("SO2R Virtual Box running"))
            _running.TrySetResult();
    }

    /// <summary>Sends SIGTERM and returns the exit code.</summary>
    public int Stop()
    {
        // Waiting for kill itself only confirms that the signal was sent; the box's own exit is
        // awaited on the next line.
        Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
        Assert.True(_process.WaitForExit(15000), "the box did not stop");
        // The parameterless WaitForExit also waits for the redirected output to be read to its
        // end, so Output is complete before the exit code is returned.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // A test that fails before Stop leaves the box running, so it is killed here before the
        // config folder is deleted.
        if (!_process.HasExited)
            _process.Kill();
        _process.Dispose();
        Directory.Delete(_configHome, true);
    }
}

/// <summary>An OTRSP client over TCP, as a logger is.</summary>
internal sealed class OtrspClient : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly StringBuilder _received = new();
    private readonly Task _reader;

    public OtrspClient(int port)
    {
        _client = new TcpClient("127.0.0.1", port);
        _stream = _client.GetStream();
        // The loop ends when the box closes the connection (ReadAsync returns 0); the IOException
        // that comes when Dispose closes the socket mid-read is swallowed.
        _reader = Task.Run(async () =>
        {
            var buffer = new byte[256];
            int n;
            try
            {
                while ((n = await _stream.ReadAsync(buffer)) > 0)
                    lock (_received) _received.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            catch (IOException) { }
        });
    }

    public string Received { get { lock (_received) return _received.ToString(); } }

    public void Send(string text) => _stream.Write(Encoding.ASCII.GetBytes(text));

    /// <summary>Sends a command and waits for the reply line it adds.</summary>
    public string Ask(string command)
    {
        // Only text after this length counts as the reply, so earlier replies and broadcasts are
        // skipped; for example, with 12 characters already received, the reply is taken from index
        // 12 up to the first CRLF after it.
        int before = Received.Length;
        Send(command + "\r");
        PedalPttTests.Until(() => Received.IndexOf("\r\n", before, StringComparison.Ordinal) >= 0).Wait();
        string text = Received;
        int end = text.IndexOf("\r\n", before, StringComparison.Ordinal);
        return text[before..end];
    }

    public void Dispose() => _client.Dispose();
}
