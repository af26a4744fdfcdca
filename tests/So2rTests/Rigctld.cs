/*
 * Starts a rigctld process for a test on a free loopback port and waits until it accepts TCP
 * connections. It reads the rig's PTT back through a separate rigctl call and kills the process on
 * Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace So2rTests;

/// <summary>Hamlib's rigctld with the dummy rig (PTT by CAT) on a free loopback port.</summary>
internal sealed class Rigctld : IDisposable
{
    private readonly Process _process;

    /// <summary>
    /// Chosen once per instance, before the constructor body runs, so the arguments below can use
    /// it.
    /// </summary>
    public int Port { get; } = FreePort();

    public Rigctld()
    {
        _process = Process.Start(new ProcessStartInfo("rigctld",
            $"-m 1 -P RIG -T 127.0.0.1 -t {Port}")
        { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // Both output streams are read asynchronously, so the child process never stalls on a full
        // pipe.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        // Up to 100 tries, 50 ms apart, about five seconds in all, before giving up with the
        // exception below.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        throw new InvalidOperationException("rigctld did not start");
    }

    /// <summary>The rig's PTT as `rigctl -m 2 t` reads it back.</summary>
    public bool Keyed()
    {
        var rigctl = Process.Start(new ProcessStartInfo("rigctl", $"-m 2 -r 127.0.0.1:{Port} t")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = rigctl.StandardOutput.ReadToEnd().Trim();
        rigctl.WaitForExit();
        // Anything other than exactly "1" after trimming counts as not keyed, including empty
        // output from a failed call.
        return output == "1";
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port, which is read back from the bound endpoint.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill can throw if the process has already exited; the error is ignored so that disposal
        // still waits for the process and releases it.
        try { _process.Kill(); } catch { }
        _process.WaitForExit();
        _process.Dispose();
    }
}
