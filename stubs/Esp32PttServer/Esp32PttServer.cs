// Stand-in for the ESP32 PTT hardware: one TCP port per radio on 127.0.0.1, line protocol
// `T 1` -> ACKT1 (or BUSY while the other radio is keyed), `T 0` -> ACKT0, 0x00 keepalive bytes
// ignored, FORCEOFF and release when a key is held past the safety timeout. Prints every change.
//
//   dotnet run --project stubs/Esp32PttServer -- --radio1-port 4601 --radio2-port 4602 --safety-timeout-ms 30000
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Esp32PttServer;

public sealed class PttServer : IAsyncDisposable
{
    private readonly TcpListener[] _listeners;
    private readonly int _safetyTimeoutMs;
    private readonly TextWriter _log;
    private readonly object _lock = new();
    private readonly bool[] _keyed = new bool[2];
    private readonly long[] _keyedAtMs = new long[2];
    private readonly List<NetworkStream>[] _clients = [[], []];
    private readonly CancellationTokenSource _cts = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<Task> _tasks = [];

    public PttServer(int radio1Port, int radio2Port, int safetyTimeoutMs, TextWriter log)
    {
        _listeners = [new TcpListener(IPAddress.Loopback, radio1Port), new TcpListener(IPAddress.Loopback, radio2Port)];
        _safetyTimeoutMs = safetyTimeoutMs;
        _log = log;
    }

    public int Port(int radio) => ((IPEndPoint)_listeners[radio].LocalEndpoint).Port;

    public bool IsKeyed(int radio) { lock (_lock) return _keyed[radio]; }

    public void Start()
    {
        for (int radio = 0; radio < 2; radio++)
        {
            _listeners[radio].Start();
            int r = radio;
            _tasks.Add(Task.Run(() => AcceptLoop(r)));
            _log.WriteLine($"Radio {radio + 1} listening on 127.0.0.1:{Port(radio)}");
        }
        _tasks.Add(Task.Run(SafetyLoop));
    }

    private async Task AcceptLoop(int radio)
    {
        try
        {
            while (true)
            {
                var client = await _listeners[radio].AcceptTcpClientAsync(_cts.Token);
                _log.WriteLine($"Radio {radio + 1}: client connected");
                _ = Task.Run(() => ClientLoop(radio, client));
            }
        }
        catch (Exception) when (_cts.IsCancellationRequested) { }
    }

    private async Task ClientLoop(int radio, TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        lock (_lock) _clients[radio].Add(stream);
        var line = new StringBuilder();
        var buffer = new byte[256];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, _cts.Token)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    char ch = (char)buffer[i];
                    if (ch == '\0' || ch == '\r')
                        continue;
                    if (ch != '\n')
                    {
                        line.Append(ch);
                        continue;
                    }
                    string reply = Command(radio, line.ToString().Trim());
                    line.Clear();
                    if (reply.Length > 0)
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\n"), _cts.Token);
                }
            }
        }
        catch (Exception) { }
        finally
        {
            lock (_lock) _clients[radio].Remove(stream);
            _log.WriteLine($"Radio {radio + 1}: client disconnected");
        }
    }

    private string Command(int radio, string command)
    {
        lock (_lock)
        {
            switch (command)
            {
                case "T 1":
                    if (_keyed[1 - radio])
                    {
                        _log.WriteLine($"Radio {radio + 1}: BUSY (radio {2 - radio} is keyed)");
                        return "BUSY";
                    }
                    if (!_keyed[radio])
                    {
                        _keyed[radio] = true;
                        _keyedAtMs[radio] = _clock.ElapsedMilliseconds;
                        _log.WriteLine($"Radio {radio + 1}: PTT ON");
                    }
                    return "ACKT1";
                case "T 0":
                    if (_keyed[radio])
                        _log.WriteLine($"Radio {radio + 1}: PTT OFF");
                    _keyed[radio] = false;
                    return "ACKT0";
                default:
                    return "";
            }
        }
    }

    private async Task SafetyLoop()
    {
        try
        {
            while (true)
            {
                await Task.Delay(10, _cts.Token);
                var forced = new List<NetworkStream>();
                lock (_lock)
                {
                    for (int radio = 0; radio < 2; radio++)
                    {
                        if (_keyed[radio] && _clock.ElapsedMilliseconds - _keyedAtMs[radio] >= _safetyTimeoutMs)
                        {
                            _keyed[radio] = false;
                            _log.WriteLine($"Radio {radio + 1}: FORCEOFF after {_safetyTimeoutMs} ms");
                            forced.AddRange(_clients[radio]);
                        }
                    }
                }
                foreach (var stream in forced)
                {
                    try { await stream.WriteAsync(Encoding.ASCII.GetBytes("FORCEOFF\n"), _cts.Token); } catch (IOException) { }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var listener in _listeners)
            listener.Stop();
        lock (_lock)
            foreach (var stream in _clients.SelectMany(c => c))
                stream.Close();
        try { await Task.WhenAll(_tasks); } catch { }
    }

    public static async Task<int> Main(string[] args)
    {
        int Arg(string name, int fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;
        }

        await using var server = new PttServer(Arg("--radio1-port", 4601), Arg("--radio2-port", 4602),
            Arg("--safety-timeout-ms", 30000), Console.Out);
        server.Start();
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
        return 0;
    }
}
