using System.Diagnostics;
using System.IO.Ports;
using So2rCommon;

namespace PedalControl
{
    /// <summary>
    /// Reads the foot pedal's two switches on a serial port's modem-status lines (pedal 1 on CTS,
    /// pedal 2 on DSR) every PollMs. A change that holds DebounceMs raises PedalChanged. The port
    /// is opened again while it is missing.
    /// </summary>
    internal sealed class PedalReader : IDisposable
    {
        private const int RetryOpenMs = 1000;

        private readonly PedalConfig _config;
        private readonly CancellationTokenSource _cts = new();
        private readonly bool[] _stable = new bool[2];
        private readonly bool[] _candidate = new bool[2];
        private readonly long[] _candidateSinceMs = new long[2];
        private Task? _pollTask;
        private bool? _reportedConnected;
        private volatile bool _isConnected;

        /// <summary>Pedal number (1 or 2) and whether it is pressed.</summary>
        public event Action<int, bool>? PedalChanged;

        /// <summary>Connected or not, with a message naming the port.</summary>
        public event Action<bool, string>? ConnectionChanged;

        public bool IsConnected => _isConnected;

        public PedalReader(PedalConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public void Start()
        {
            _pollTask ??= Task.Run(PollLoop);
        }

        private async Task PollLoop()
        {
            var clock = Stopwatch.StartNew();
            while (!_cts.IsCancellationRequested)
            {
                SerialPort? port = null;
                try
                {
                    port = new SerialPort(_config.ComPort) { DtrEnable = true, RtsEnable = true };
                    port.Open();
                    SetConnected(true, $"Pedal connected on {_config.ComPort}");
                    while (!_cts.IsCancellationRequested)
                    {
                        Sample(port.CtsHolding, port.DsrHolding, clock.ElapsedMilliseconds);
                        await Task.Delay(Math.Max(1, _config.PollMs), _cts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    SetConnected(false, _isConnected
                        ? $"Pedal on {_config.ComPort} disconnected: {ex.Message}"
                        : $"Pedal port {_config.ComPort} could not be opened: {ex.Message}");
                }
                finally
                {
                    try { port?.Dispose(); } catch { }
                }

                try { await Task.Delay(RetryOpenMs, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// One sampling step: the switches' raw states at nowMs. A pedal whose state differs from
        /// its stable one for DebounceMs becomes stable and is reported.
        /// </summary>
        internal void Sample(bool pedal1Pressed, bool pedal2Pressed, long nowMs)
        {
            Debounce(0, pedal1Pressed, nowMs);
            Debounce(1, pedal2Pressed, nowMs);
        }

        private void Debounce(int index, bool raw, long nowMs)
        {
            if (raw == _stable[index])
            {
                _candidate[index] = raw;
                return;
            }

            if (raw != _candidate[index])
            {
                _candidate[index] = raw;
                _candidateSinceMs[index] = nowMs;
            }

            if (nowMs - _candidateSinceMs[index] >= _config.DebounceMs)
            {
                _stable[index] = raw;
                try { PedalChanged?.Invoke(index + 1, raw); } catch (Exception) { }
            }
        }

        private void SetConnected(bool connected, string message)
        {
            _isConnected = connected;
            if (_reportedConnected == connected)
                return;
            _reportedConnected = connected;
            try { ConnectionChanged?.Invoke(connected, message); } catch (Exception) { }
        }

        public void Dispose()
        {
            _cts.Cancel();
            try { _pollTask?.Wait(1000); } catch { }
            _cts.Dispose();
        }
    }
}
