// Part of the stand-in for the Windows audio devices: the clock that paces a device in real time.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.CoreAudioApi
{
    /// <summary>
    /// Runs a step once per period on its own thread, catching up after a late wake-up, until
    /// stopped.
    /// </summary>
    internal sealed class RealTimeLoop
    {
        private readonly int _periodMs;
        private readonly Action _step;
        private readonly string _name;
        private Thread? _thread;
        private volatile bool _running;

        public RealTimeLoop(int periodMs, Action step, string name)
        {
            _periodMs = Math.Max(1, periodMs);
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
            var clock = Stopwatch.StartNew();
            long done = 0;
            while (_running)
            {
                long due = clock.ElapsedMilliseconds / _periodMs + 1;
                while (_running && done < due)
                {
                    _step();
                    done++;
                }
                Thread.Sleep(1);
            }
        }
    }
}
