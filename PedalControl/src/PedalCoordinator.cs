using System;
using System.Threading.Tasks;
using So2rCommon;
using So2rControl;

namespace PedalControl
{
    /// <summary>
    /// Coordinates pedal input with PTT clients for two radios.
    /// Includes TX-inhibit: blocks TX (and clears PTT) on pedal disconnect
    /// when TxInhibitOnDisconnect is enabled in PedalConfig.
    /// </summary>
    public sealed class PedalCoordinator : IDisposable, IAsyncDisposable, IRadioPttController
    {
        private readonly PedalConfig    _config;
        private readonly IServiceTxControl _txControl;
        private readonly PedalReader      _reader;
        private readonly IPttClient[]     _pttClients;
        private readonly object _stateLock = new();
        private Task? _disposeTask;

        /// <summary>
        /// Holds the pedal index, not the radio index. Zero means idle, so pedal indices are
        /// assumed to be nonzero.
        /// </summary>
        private int  _activePedal;     // pedal idx with PTT active, or 0 if none
        private bool _txInhibited;
        private bool _disposed;

        // ESP32 mode: pending PTT radio index (awaiting ACKT1 confirmation)
        private int? _pendingTxRadioIdx;

        // Events (fired from background threads -- UI must marshal)
        public event Action<int, bool>? RadioPttChanged;     // radio idx, isTx
        public event Action<bool, string>? TxInhibitChanged; // inhibited, reason
        public event Action<string>? PedalAlert;             // hardware alert (BUSY/FORCEOFF/etc), warning message

        public bool IsTxInhibited         { get { lock (_stateLock) { return _txInhibited; } } }
        public bool IsPedalConnected      => _reader.IsConnected;
        public int  ActivePedal           { get { lock (_stateLock) { return _activePedal; } } }
        public bool IsRadio1PttConnected  => _pttClients[0].IsConnected;
        public bool IsRadio2PttConnected  => _pttClients[1].IsConnected;

        public PedalCoordinator(PedalConfig config, IServiceTxControl txControl)
        {
            _config    = config ?? throw new ArgumentNullException(nameof(config));
            _txControl = txControl ?? throw new ArgumentNullException(nameof(txControl));
            _reader    = new PedalReader(config);
            _reader.PedalChanged      += OnPedalChanged;
            _reader.ConnectionChanged += OnConnectionChanged;

            _pttClients = new IPttClient[2]
            {
                CreatePttClient(config, config.Radio1),
                CreatePttClient(config, config.Radio2)
            };

            // Hook connection changed for both radios
            _pttClients[0].ConnectionChanged += (ok, msg) => { };
            // Empty handlers; radio link status is read by polling IsRadio1PttConnected and
            // IsRadio2PttConnected.
            _pttClients[1].ConnectionChanged += (ok, msg) => { };

            // Wire ESP32 hardware push events
            WireEsp32Events();
        }

        // Create appropriate PTT client based on server type
        private static IPttClient CreatePttClient(PedalConfig config, PedalRadioConfig radioConfig)
        {
            // Server types other than ESP32 fall back to the rigctld client.
            return config.PttServerType switch
            {
                PttServerType.Esp32Server => new Esp32PttClient(radioConfig, config.Esp32),
                _                        => new RigctldClient(radioConfig)
            };
        }

        // Wire ESP32-specific hardware push events (BUSY/FORCEOFF/PTT confirmed)
        private void WireEsp32Events()
        {
            if (_config.PttServerType != PttServerType.Esp32Server) return;

            // A lambda capturing i directly would see the final loop value, so each client gets
            // its own copy in radioIdx.
            for (int i = 0; i < _pttClients.Length; i++)
            {
                if (_pttClients[i] is Esp32PttClient esp32)
                {
                    int radioIdx = i;
                    esp32.PttConfirmed  += (pttOn) => OnEsp32PttConfirmed(radioIdx, pttOn);
                    esp32.BusyReceived  += ()      => OnEsp32BusyReceived(radioIdx);
                    esp32.ForceOffReceived += ()   => OnEsp32ForceOffReceived(radioIdx);
                }
            }
        }

        // Start pedal polling and PTT clients
        public void Start()
        {
            lock (_stateLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(PedalCoordinator));
                // The lock covers only the dispose check; client Start calls run outside it so
                // event callbacks cannot deadlock against it.
                if (!_config.Enabled) return;
            }
            // For ESP32 mode and rigctld mode, start PTT clients
            if (_config.Radio1.Enabled) _pttClients[0].Start();
            if (_config.Radio2.Enabled) _pttClients[1].Start();
            _reader.Start();
        }

        // Emergency stop: clear PTT on both radios
        public void PanicRx()
        {
            int prevPedal;
            lock (_stateLock)
            {
                prevPedal = _activePedal;
                _activePedal = 0;
                _pendingTxRadioIdx = null;
            }
            // Both radios are released no matter what state is recorded, in case PTT was set from
            // the UI while no pedal was active.
            SendPtt(0, false);
            SendPtt(1, false);
            ApplyTxControl(TxFocus.None, false);
            // The UI is notified only when a pedal was active; SetRadioPtt does not update
            // _activePedal, so UI-driven PTT gets no event here.
            if (prevPedal != 0)
            {
                FireRadioPttChanged(0, false);
                FireRadioPttChanged(1, false);
            }
        }

        // Release resources
        public ValueTask DisposeAsync()
        {
            lock (_stateLock)
            {
                _disposed = true;
                _disposeTask ??= DisposeCoreAsync();
                return new ValueTask(_disposeTask);
            }
        }

        private async Task DisposeCoreAsync()
        {
            // Release PTT before the clients are disposed, so the off commands can still be
            // queued.
            PanicRx();
            _reader.PedalChanged      -= OnPedalChanged;
            _reader.ConnectionChanged -= OnConnectionChanged;
            _reader.Dispose();
            // DisposeAsync on clients closes the connections
            await Task.WhenAll(
                _pttClients[0].DisposeAsync().AsTask(),
                _pttClients[1].DisposeAsync().AsTask()
            ).ConfigureAwait(false);
        }

        public void Dispose()
        {
            Task.Run(async () =>
            {
                await DisposeAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        // Pedal state change from reader thread
        private void OnPedalChanged(int pedalIdx, bool pressed)
        {
            bool inhibited;
            int? newRadio = null;   // which radio to TX on
            int? targetRadio = null;
            bool radioChanged = false;

            bool shouldStopPendingTx = false;

            // State is decided under the lock while the I/O and events run after it, since
            // subscribers and clients may call back into this class.
            lock (_stateLock)
            {
                if (_disposed) return;
                inhibited = _txInhibited;
                var prevPedal = _activePedal;

                if (!inhibited)
                {
                    targetRadio = GetRadioForPedal(pedalIdx);
                    if (pressed)
                    {
                        // First pedal wins: a press while another pedal is active changes nothing.
                        if (targetRadio.HasValue && prevPedal == 0)
                        {
                            _activePedal = pedalIdx;
                            radioChanged = true;
                            newRadio = targetRadio;
                            // ESP32 mode: pending before the PTT is sent, so a quick ACKT1 finds it
                            if (_config.PttServerType == PttServerType.Esp32Server)
                                _pendingTxRadioIdx = targetRadio;
                        }
                    }
                    else
                    {
                        // Release
                        if (_activePedal == pedalIdx)
                        {
                            _activePedal = 0;
                            _pendingTxRadioIdx = null;
                            shouldStopPendingTx = true;
                        }
                    }
                }
            }

            // While inhibited, presses and releases are both ignored; the inhibit step has already
            // cleared PTT.
            if (inhibited) return;

            // Pedal press for unassigned radio: ignore
            if (!targetRadio.HasValue && pressed) return;
            // Concurrent press: ignore (first pedal wins)
            if (pressed && !radioChanged && targetRadio.HasValue) return;

            if (radioChanged && newRadio.HasValue)
            {
                // Apply TX control: this radio ON, other OFF
                var tx = newRadio.Value == 0 ? TxFocus.Radio1 : TxFocus.Radio2;
                // TX control is set before PTT so that focus is on the radio when keying starts.
                ApplyTxControl(tx, true);

                // Send PTT -- ESP32 mode waits for server confirmation before TX begins
                SendPtt(newRadio.Value, true);

                // ESP32 mode: TX begins only after PttConfirmed event (the radio is pending)
                // RadioPttChanged will fire in OnEsp32PttConfirmed
                if (_config.PttServerType != PttServerType.Esp32Server)
                {
                    // rigctld: immediate confirm - ApplyTxControl already done
                    FireRadioPttChanged(0, newRadio.Value == 0);
                    FireRadioPttChanged(1, newRadio.Value == 1);
                }
            }
            else if (shouldStopPendingTx)
            {
                // targetRadio comes from the current mapping, so a pedal reassigned while held
                // sends its off to the newly mapped radio; the TX control clear still covers both.
                if (targetRadio.HasValue)
                    SendPtt(targetRadio.Value, false);
                ApplyTxControl(TxFocus.None, false);
                FireRadioPttChanged(0, false);
                FireRadioPttChanged(1, false);
            }
        }

        // ESP32 push events
        private void OnEsp32PttConfirmed(int clientIdx, bool pttOn)
        {
            if (pttOn)
            {
                // ACKT1 received: fire RadioPttChanged for the radio we were waiting for
                int? pendingRadio;
                lock (_stateLock)
                {
                    pendingRadio = _pendingTxRadioIdx;
                    _pendingTxRadioIdx = null;
                }
                // An ACKT1 with nothing pending, for instance after a release or panic, is ignored
                // so a late confirmation cannot flag TX.
                if (!pendingRadio.HasValue) return;
                FireRadioPttChanged(0, pendingRadio.Value == 0);
                FireRadioPttChanged(1, pendingRadio.Value == 1);
            }
        }

        private void OnEsp32BusyReceived(int clientIdx)
        {
            // Other radio is already TX'ing: cancel this PTT, show warning
            lock (_stateLock)
            {
                // BUSY cancels the press, so releasing the pedal later will not find it as active
                // and sends no PTT-off.
                _activePedal = 0;
                _pendingTxRadioIdx = null;
            }
            ApplyTxControl(TxFocus.None, false);
            FirePedalAlert($"⚠️ Radio {clientIdx + 1} BUSY – other channel is transmitting");
        }

        private void OnEsp32ForceOffReceived(int clientIdx)
        {
            // Hardware released PTT
            lock (_stateLock)
            {
                _activePedal = 0;
                _pendingTxRadioIdx = null;
            }
            ApplyTxControl(TxFocus.None, false);
            // An explicit off keeps the channel's last command consistent with the hardware state.
            SendPtt(clientIdx, false);
            FireRadioPttChanged(0, false);
            FireRadioPttChanged(1, false);
            FirePedalAlert($"⚠️ Radio {clientIdx + 1}: PTT forced off by hardware (safety timeout)");
        }

        // Pedal connection changed -- activate TX-inhibit on disconnect
        private void OnConnectionChanged(bool connected, string msg)
        {
            bool doInhibit = false;
            bool doRestore = false;

            lock (_stateLock)
            {
                if (_disposed) return;

                // The !_txInhibited check makes repeated disconnect events inhibit only once.
                if (!connected && _config.TxInhibitOnDisconnect && !_txInhibited)
                {
                    _txInhibited = true;
                    _activePedal = 0;
                    _pendingTxRadioIdx = null;
                    doInhibit = true;
                }
                else if (connected && _txInhibited)
                {
                    _txInhibited = false;
                    doRestore = true;
                }
            }

            if (doInhibit)
            {
                // Clear TX control and PTT; TX stays inhibited until the pedal reconnects.
                ApplyTxControl(TxFocus.None, false);
                SendPtt(0, false);
                SendPtt(1, false);
                FireRadioPttChanged(0, false);
                FireRadioPttChanged(1, false);
                FireTxInhibitChanged(true, "Pedal disconnected");
                FirePedalAlert("⚠️ " + msg + " - TX INHIBITED");
            }
            else if (doRestore)
            {
                FireTxInhibitChanged(false, "");
                FirePedalAlert("✅ " + msg);
            }
            else if (connected)
            {
                // Normal reconnect (no TxInhibitOnDisconnect): show alert
                FirePedalAlert("✅ " + msg);
            }
        }

        // Mouse/UI PTT control
        public void SetRadioPtt(int radioIdx, bool pttOn)
        {
            if (radioIdx < 0 || radioIdx >= _pttClients.Length) return;
            lock (_stateLock)
            {
                if (_disposed) return;
                // UI PTT-on is refused while inhibited; PTT-off always goes through.
                if (pttOn && _txInhibited) return;
                if (pttOn && _config.PttServerType == PttServerType.Esp32Server)
                    _pendingTxRadioIdx = radioIdx;
                else if (!pttOn && _pendingTxRadioIdx == radioIdx)
                    _pendingTxRadioIdx = null;
            }
            SendPtt(radioIdx, pttOn);
        }

        // Pedal->radio mapping
        private int? GetRadioForPedal(int pedalIdx)
        {
            // When both radios map to the same pedal, Radio1 wins.
            if (_config.Radio1.Enabled && _config.Radio1.AssignedPedal == pedalIdx) return 0;
            if (_config.Radio2.Enabled && _config.Radio2.AssignedPedal == pedalIdx) return 1;
            return null;
        }

        // Safe wrappers for side-effect calls
        private void ApplyTxControl(TxFocus focus, bool ptt)
        {
            try { _txControl.SetTxControl(focus, ptt); }
            catch (Exception) { }
        }

        private void SendPtt(int clientIdx, bool pttOn)
        {
            // An exception from a client is swallowed so one radio's failure cannot stop the other
            // radio's release in PanicRx.
            try { _pttClients[clientIdx].SetPtt(pttOn); }
            catch (Exception) { }
        }

        // Safe event firing (subscriber exceptions caught)
        private void FireRadioPttChanged(int radioIdx, bool isTx)
        {
            try { RadioPttChanged?.Invoke(radioIdx, isTx); }
            catch (Exception) { }
        }

        private void FireTxInhibitChanged(bool inhibited, string reason)
        {
            try { TxInhibitChanged?.Invoke(inhibited, reason); }
            catch (Exception) { }
        }

        private void FirePedalAlert(string message)
        {
            try { PedalAlert?.Invoke(message); }
            catch (Exception) { }
        }
    }
}
