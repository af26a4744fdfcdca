// Part of the stand-in for the Windows audio devices: the clock that paces a device in real time.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.CoreAudioApi
{
    /// <summary>
    /// Runs a step once per period on its own thread, catching up after a late wake-up, until
    /// stopped. All devices share one clock, as the endpoints of one sound card do: a step falls
    /// on a multiple of its period plus its phase, so outputs (phase 5 ms) never race captures
    /// (phase 0) for the same packet.
    /// </summary>
    internal sealed class RealTimeLoop
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly int _periodMs;
        private readonly int _phaseMs;
        private readonly Action _step;
        private readonly string _name;
        private Thread? _thread;
        private volatile bool _running;

        public RealTimeLoop(int periodMs, int phaseMs, Action step, string name)
        {
            _periodMs = Math.Max(1, periodMs);
            _phaseMs = phaseMs;
            _step = step;
            _name = name;
        }

        public bool IsRunning => _running;

        public void Start()
        {
            if (_running)
                return;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = _name };
            _thread.Start();
        }

        /// <summary>Stops the loop and waits for a step in progress, unless called from a step.</summary>
        public void Stop()
        {
            _running = false;
            var thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            _thread = null;
        }

        private void Run()
        {
            long next = ((Clock.ElapsedMilliseconds - _phaseMs) / _periodMs + 1) * _periodMs + _phaseMs;
            while (_running)
            {
                while (_running && Clock.ElapsedMilliseconds >= next)
                {
                    _step();
                    next += _periodMs;
                }
                Thread.Sleep(1);
            }
        }
    }
}
