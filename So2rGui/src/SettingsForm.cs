/*
 * Edits an AppConfig held by reference. The Load handler copies its audio, OTRSP and recording
 * values into the controls, and the SAVE handler copies them back into the same object, sets
 * DialogResult.OK and closes. Nothing is written to the config before SAVE, so CANCEL leaves it as
 * it was. Audio devices come from NAudio's active capture and render endpoints, and they are
 * matched and stored by endpoint ID. The recording controls are enabled or disabled from the
 * master switch, the rotate switch and the CBR/VBR choice whenever any of those changes.
 */
using NAudio.CoreAudioApi;

namespace So2rGui
{
	public partial class SettingsForm : Form
	{
		/// <summary>
		/// Owned by the caller and changed in place by btnOk_Click; the form hands back no separate
		/// result object.
		/// </summary>
		private readonly So2rCommon.AppConfig _cfg;

		public SettingsForm( So2rCommon.AppConfig cfg )
		{
			// The designer laid the form out at 9 pt (AutoScaleDimensions 7x15); at the 8.25 pt
			// default it scales down and the buttons grow too short for Mono to draw their text.
			Font = new Font( Font.FontFamily, 9F );
			InitializeComponent();
			_cfg = cfg;
		}

		private void SettingsForm_Load( object sender, EventArgs e )
		{
			PopulateAudioDevices( );

			cbSampleRate.Items.AddRange(new object[] { "44100", "48000", "96000" });
			// The items are strings, so the stored int is converted before the Contains lookup. A
			// rate not in the list, such as 22050, falls back to index 1, which is 48000.
			string srStr = _cfg.Audio.SampleRate.ToString();
			if (cbSampleRate.Items.Contains(srStr))
				cbSampleRate.SelectedItem = srStr;
			else
				cbSampleRate.SelectedIndex = 1; // 48000 default

			// NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum.
			// That range is 0..300 here and 0..100 for numLatency, whose range keeps its default.
			numBufferMs.Value = _cfg.Audio.BufferMs;
			numLatency.Value = _cfg.Audio.WasapiLatencyMs;
			chkSingleEarMono.Checked = _cfg.Audio.FocusMonoSingleEar;

			numBufferMsTX.Value = _cfg.Audio.MicCaptureBufferMs;
			numLatencyTX.Value = _cfg.Audio.TxLatencyMs;
			chkEnableAudioTX.Checked = _cfg.Audio.EnableTxAudio;

			chkTcpEnabled.Checked = _cfg.TcpOtrsp.Enabled;
			// The range is 1..65535, so a stored port of 0 throws here.
			numTcpPort.Value = _cfg.TcpOtrsp.Port;

			chkSerialEnabled.Checked = _cfg.SerialOtrsp.Enabled;
			// Only ports present right now are listed, so a saved port that is absent is not
			// selected.
			cbComPort.Items.AddRange( System.IO.Ports.SerialPort.GetPortNames( ) );
			cbBaud.Items.AddRange( new object[] { 4800, 9600, 19200, 38400, 57600, 115200 } );

			if ( !string.IsNullOrEmpty( _cfg.SerialOtrsp.PortName ) )
			{
				int idx = cbComPort.Items.IndexOf( _cfg.SerialOtrsp.PortName );
				if ( idx >= 0 )
					cbComPort.SelectedIndex = idx;
			}

			// This compares with Equals against the boxed int items, so it selects only when the
			// saved rate equals one of them.
			cbBaud.SelectedItem = _cfg.SerialOtrsp.BaudRate;

			// Recording
			chkRecordingEnabled.Checked = _cfg.Audio.EnableRecording;
			txtRecordingPath.Text = _cfg.Audio.RecordingPath;
			chkRotateRecording.Checked = _cfg.Audio.RotateRecording;
			numRotateSizeMb.Value = _cfg.Audio.MaxFileSizeMb;

			// If Mp3Mode is neither value, both radios stay unchecked and SAVE then stores Vbr.
			rbMp3Cbr.Checked = _cfg.Audio.Mp3Mode == So2rCommon.AudioConfig.Mp3EncodingMode.Cbr;
			rbMp3Vbr.Checked = _cfg.Audio.Mp3Mode == So2rCommon.AudioConfig.Mp3EncodingMode.Vbr;

			cbMp3Bitrate.Items.Clear( );
			cbMp3Bitrate.Items.AddRange( new object[] { 32, 48, 64, 96, 128 } );
			cbMp3Bitrate.SelectedItem = _cfg.Audio.Mp3BitrateKbps;
			numMp3VbrQuality.Value = _cfg.Audio.Mp3VbrQuality;

			// Runs last, after every value is loaded, so the enabled states match the loaded
			// switches.
			UpdateRecordingUiState( );
		}

		private void PopulateAudioDevices( )
		{
			using var enumerator = new MMDeviceEnumerator( );

			// INPUT devices (RX Radio Audio + MIC)
			var inputDevices = enumerator.EnumerateAudioEndPoints( DataFlow.Capture, DeviceState.Active ).ToList( );

			// OUTPUT devices (headphones)
			var outputDevices = enumerator.EnumerateAudioEndPoints( DataFlow.Render, DeviceState.Active ).ToList( );

			// ---- RX INPUT LISTS ----
			cbInputA.DataSource = new List<MMDevice>( inputDevices );
			// Each combo gets its own list copy. Combos bound to one shared list share a
			// CurrencyManager and would change selection together.
			cbInputB.DataSource = new List<MMDevice>( inputDevices );
			cbOutput.DataSource = new List<MMDevice>( outputDevices );

			// ---- TX OUTPUT LISTS ----
			cbRadioAOutput.DataSource = new List<MMDevice>( outputDevices );
			cbRadioBOutput.DataSource = new List<MMDevice>( outputDevices );

			// ---- MIC INPUT LIST (uses capture endpoints) ----
			cbMicrophoneInput.DataSource = new List<MMDevice>( inputDevices );

			// Display settings
			cbInputA.DisplayMember = cbInputB.DisplayMember =
			cbOutput.DisplayMember = cbRadioAOutput.DisplayMember =
			cbRadioBOutput.DisplayMember = cbMicrophoneInput.DisplayMember = "FriendlyName";

			cbInputA.ValueMember = cbInputB.ValueMember =
			cbOutput.ValueMember = cbRadioAOutput.ValueMember =
			cbRadioBOutput.ValueMember = cbMicrophoneInput.ValueMember = "ID";

			// ---- SELECTION FROM CONFIG ----
			SelectDevice( cbInputA, _cfg.Audio.InputADeviceId );
			SelectDevice( cbInputB, _cfg.Audio.InputBDeviceId );
			SelectDevice( cbOutput, _cfg.Audio.OutputDeviceId );

			SelectDevice( cbRadioAOutput, _cfg.Audio.Radio1TxDeviceId );
			SelectDevice( cbRadioBOutput, _cfg.Audio.Radio2TxDeviceId );
			SelectDevice( cbMicrophoneInput, _cfg.Audio.MicDeviceId );
		}

		/// <summary>
		/// Matches by endpoint ID across the bound items. An empty ID, or one for a device that is
		/// no longer active, leaves whatever selection the binding made.
		/// </summary>
		private static void SelectDevice( ComboBox cb, string deviceId )
		{
			if ( string.IsNullOrEmpty( deviceId ) )
				return;

			foreach ( MMDevice item in cb.Items )
			{
				if ( item.ID == deviceId )
				{
					cb.SelectedItem = item;
					return;
				}
			}
		}

		/// <summary>
		/// Each device ID is overwritten only when an item is selected, so with no active endpoints
		/// the previous IDs are kept.
		/// </summary>
		private void btnOk_Click( object sender, EventArgs e )
		{
			// RX INPUTS
			if ( cbInputA.SelectedItem is MMDevice a )
				_cfg.Audio.InputADeviceId = a.ID;

			if ( cbInputB.SelectedItem is MMDevice b )
				_cfg.Audio.InputBDeviceId = b.ID;

			// OUTPUT DEVICES
			if ( cbOutput.SelectedItem is MMDevice o )
				_cfg.Audio.OutputDeviceId = o.ID;

			if ( cbRadioAOutput.SelectedItem is MMDevice r1 )
				_cfg.Audio.Radio1TxDeviceId = r1.ID;

			if ( cbRadioBOutput.SelectedItem is MMDevice r2 )
				_cfg.Audio.Radio2TxDeviceId = r2.ID;

			if ( cbMicrophoneInput.SelectedItem is MMDevice mic )
				_cfg.Audio.MicDeviceId = mic.ID;

			// Load always selects a rate, so SelectedItem is not null here.
			_cfg.Audio.SampleRate = int.Parse( cbSampleRate.SelectedItem.ToString( ) );
			_cfg.Audio.BufferMs = (int)numBufferMs.Value;
			_cfg.Audio.WasapiLatencyMs = (int)numLatency.Value;

			_cfg.Audio.MicCaptureBufferMs = ( int )numBufferMsTX.Value;
			_cfg.Audio.TxLatencyMs = ( int )numLatencyTX.Value;

			_cfg.Audio.FocusMonoSingleEar = chkSingleEarMono.Checked;

			_cfg.TcpOtrsp.Enabled = chkTcpEnabled.Checked;
			_cfg.TcpOtrsp.Port = ( int )numTcpPort.Value;

			// Serial settings
			_cfg.SerialOtrsp.Enabled = chkSerialEnabled.Checked;
			// When SelectedItem is not a string, for example when nothing is selected, the port
			// name is set to empty rather than left unchanged.
			if ( cbComPort.SelectedItem is string port )
				_cfg.SerialOtrsp.PortName = port;
			else
				_cfg.SerialOtrsp.PortName = "";
			// Convert.ToInt32 returns 0 for a null SelectedItem, so an unselected baud rate is
			// stored as 0.
			_cfg.SerialOtrsp.BaudRate = Convert.ToInt32( cbBaud.SelectedItem );

			// Recording settings

			_cfg.Audio.EnableRecording = chkRecordingEnabled.Checked;
			_cfg.Audio.RecordingPath = txtRecordingPath.Text;
			_cfg.Audio.RotateRecording = chkRotateRecording.Checked;
			_cfg.Audio.MaxFileSizeMb = ( long )numRotateSizeMb.Value;

			// Only the active mode's value is saved; the other mode's setting keeps its previous
			// value.
			if ( rbMp3Cbr.Checked )
			{
				_cfg.Audio.Mp3Mode = So2rCommon.AudioConfig.Mp3EncodingMode.Cbr;
				_cfg.Audio.Mp3BitrateKbps = Convert.ToInt32( cbMp3Bitrate.SelectedItem );
			}
			else
			{
				_cfg.Audio.Mp3Mode = So2rCommon.AudioConfig.Mp3EncodingMode.Vbr;
				_cfg.Audio.Mp3VbrQuality = (int)numMp3VbrQuality.Value;
			}

			// Audio Output save
			_cfg.Audio.EnableTxAudio = chkEnableAudioTX.Checked;

			// Tells a ShowDialog caller that the config was updated.
			DialogResult = DialogResult.OK;
			Close( );
		}

		private void UpdateRecordingUiState( )
		{
			bool enabled = chkRecordingEnabled.Checked;

			txtRecordingPath.Enabled = enabled;
			btnBrowseRecordingPath.Enabled = enabled;
			chkRotateRecording.Enabled = enabled;
			// A sub-control is enabled only when both the master switch and its own switch or mode
			// are on. With recording on and rotate off, for example, the size box is disabled.
			numRotateSizeMb.Enabled = enabled && chkRotateRecording.Checked;
			cbMp3Bitrate.Enabled = enabled && rbMp3Cbr.Checked;
			numMp3VbrQuality.Enabled = enabled && rbMp3Vbr.Checked;
		}

		private void RecordingUiChanged( object sender, EventArgs e )
		{
			UpdateRecordingUiState( );
		}

		private void btnBrowseRecordingPath_Click( object sender, EventArgs e )
		{
			using var dlg = new FolderBrowserDialog( );
			// Starts from the current text; cancelling the browser leaves the path unchanged.
			dlg.SelectedPath = txtRecordingPath.Text;

			if ( dlg.ShowDialog( this ) == DialogResult.OK )
			{
				txtRecordingPath.Text = dlg.SelectedPath;
			}
		}

		private void btnCancel_Click( object sender, EventArgs e )
		{
			// Closes without touching _cfg, so the edits are discarded.
			Close( );
		}
	}
}
