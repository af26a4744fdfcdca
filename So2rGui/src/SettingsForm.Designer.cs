namespace So2rGui
{
	partial class SettingsForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent( )
		{
			tabControl1 = new TabControl( );
			tabPage1 = new TabPage( );
			groupBox3 = new GroupBox( );
			label10 = new Label( );
			cbOutput = new ComboBox( );
			label3 = new Label( );
			chkSingleEarMono = new ToggleSwitch( );
			groupBox2 = new GroupBox( );
			cbSampleRate = new ComboBox( );
			cbInputA = new ComboBox( );
			label9 = new Label( );
			cbInputB = new ComboBox( );
			label7 = new Label( );
			numBufferMs = new NumericUpDown( );
			label5 = new Label( );
			numLatency = new NumericUpDown( );
			label8 = new Label( );
			label1 = new Label( );
			label6 = new Label( );
			label2 = new Label( );
			label4 = new Label( );
			tabPage5 = new TabPage( );
			groupBox5 = new GroupBox( );
			cbMicrophoneInput = new ComboBox( );
			label23 = new Label( );
			groupBox6 = new GroupBox( );
			label22 = new Label( );
			chkEnableAudioTX = new ToggleSwitch( );
			cbRadioAOutput = new ComboBox( );
			label24 = new Label( );
			cbRadioBOutput = new ComboBox( );
			label25 = new Label( );
			numBufferMsTX = new NumericUpDown( );
			numLatencyTX = new NumericUpDown( );
			label27 = new Label( );
			label28 = new Label( );
			label29 = new Label( );
			label30 = new Label( );
			tabPage2 = new TabPage( );
			label12 = new Label( );
			label11 = new Label( );
			chkTcpEnabled = new ToggleSwitch( );
			numTcpPort = new NumericUpDown( );
			tabPage3 = new TabPage( );
			label15 = new Label( );
			label14 = new Label( );
			label13 = new Label( );
			chkSerialEnabled = new ToggleSwitch( );
			cbBaud = new ComboBox( );
			cbComPort = new ComboBox( );
			tabPage4 = new TabPage( );
			groupBox4 = new GroupBox( );
			label20 = new Label( );
			label19 = new Label( );
			label18 = new Label( );
			chkRotateRecording = new ToggleSwitch( );
			numRotateSizeMb = new NumericUpDown( );
			label17 = new Label( );
			chkRecordingEnabled = new ToggleSwitch( );
			label16 = new Label( );
			txtRecordingPath = new TextBox( );
			btnBrowseRecordingPath = new Button( );
			groupBox1 = new GroupBox( );
			label21 = new Label( );
			numMp3VbrQuality = new NumericUpDown( );
			cbMp3Bitrate = new ComboBox( );
			rbMp3Vbr = new RadioButton( );
			rbMp3Cbr = new RadioButton( );
			btnOk = new Button( );
			btnCancel = new Button( );
			tabControl1.SuspendLayout( );
			tabPage1.SuspendLayout( );
			groupBox3.SuspendLayout( );
			groupBox2.SuspendLayout( );
			( ( System.ComponentModel.ISupportInitialize )numBufferMs ).BeginInit( );
			( ( System.ComponentModel.ISupportInitialize )numLatency ).BeginInit( );
			tabPage5.SuspendLayout( );
			groupBox5.SuspendLayout( );
			groupBox6.SuspendLayout( );
			( ( System.ComponentModel.ISupportInitialize )numBufferMsTX ).BeginInit( );
			( ( System.ComponentModel.ISupportInitialize )numLatencyTX ).BeginInit( );
			tabPage2.SuspendLayout( );
			( ( System.ComponentModel.ISupportInitialize )numTcpPort ).BeginInit( );
			tabPage3.SuspendLayout( );
			tabPage4.SuspendLayout( );
			groupBox4.SuspendLayout( );
			( ( System.ComponentModel.ISupportInitialize )numRotateSizeMb ).BeginInit( );
			groupBox1.SuspendLayout( );
			( ( System.ComponentModel.ISupportInitialize )numMp3VbrQuality ).BeginInit( );
			SuspendLayout( );
			// 
			// tabControl1
			// 
			tabControl1.Controls.Add( tabPage1 );
			tabControl1.Controls.Add( tabPage5 );
			tabControl1.Controls.Add( tabPage2 );
			tabControl1.Controls.Add( tabPage3 );
			tabControl1.Controls.Add( tabPage4 );
			tabControl1.Location = new Point( 12, 12 );
			tabControl1.Name = "tabControl1";
			tabControl1.SelectedIndex = 0;
			tabControl1.Size = new Size( 678, 359 );
			tabControl1.TabIndex = 0;
			// 
			// tabPage1
			// 
			tabPage1.BorderStyle = BorderStyle.FixedSingle;
			tabPage1.Controls.Add( groupBox3 );
			tabPage1.Controls.Add( groupBox2 );
			tabPage1.Location = new Point( 4, 24 );
			tabPage1.Name = "tabPage1";
			tabPage1.Padding = new Padding( 3 );
			tabPage1.Size = new Size( 670, 331 );
			tabPage1.TabIndex = 0;
			tabPage1.Text = "Audio Input (RX)";
			// 
			// groupBox3
			// 
			groupBox3.Controls.Add( label10 );
			groupBox3.Controls.Add( cbOutput );
			groupBox3.Controls.Add( label3 );
			groupBox3.Controls.Add( chkSingleEarMono );
			groupBox3.Location = new Point( 2, 222 );
			groupBox3.Name = "groupBox3";
			groupBox3.Size = new Size( 453, 97 );
			groupBox3.TabIndex = 24;
			groupBox3.TabStop = false;
			groupBox3.Text = "AUDIO OUTPUT Parameters";
			// 
			// label10
			// 
			label10.AutoSize = true;
			label10.Location = new Point( 10, 55 );
			label10.Name = "label10";
			label10.Size = new Size( 112, 15 );
			label10.TabIndex = 23;
			label10.Text = "MONO on RX Radio";
			// 
			// cbOutput
			// 
			cbOutput.DropDownStyle = ComboBoxStyle.DropDownList;
			cbOutput.FormattingEnabled = true;
			cbOutput.Location = new Point( 178, 22 );
			cbOutput.Name = "cbOutput";
			cbOutput.Size = new Size( 264, 23 );
			cbOutput.TabIndex = 13;
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new Point( 10, 25 );
			label3.Name = "label3";
			label3.Size = new Size( 168, 15 );
			label3.TabIndex = 22;
			label3.Text = "HEADPHONES Audio Interface";
			// 
			// chkSingleEarMono
			// 
			chkSingleEarMono.Appearance = Appearance.Button;
			chkSingleEarMono.BorderColor = Color.Transparent;
			chkSingleEarMono.CornerRadius = 5;
			chkSingleEarMono.FlatAppearance.BorderSize = 3;
			chkSingleEarMono.FlatStyle = FlatStyle.Flat;
			chkSingleEarMono.Font = new Font( "Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
			chkSingleEarMono.ForeColor = Color.Transparent;
			chkSingleEarMono.KnobColor = Color.White;
			chkSingleEarMono.KnobMargin = 5;
			chkSingleEarMono.Location = new Point( 178, 51 );
			chkSingleEarMono.MinimumSize = new Size( 50, 22 );
			chkSingleEarMono.Name = "chkSingleEarMono";
			chkSingleEarMono.OffBackColor = Color.Black;
			chkSingleEarMono.OffText = "OFF";
			chkSingleEarMono.OnBackColor = Color.ForestGreen;
			chkSingleEarMono.OnText = "ON";
			chkSingleEarMono.ShowText = true;
			chkSingleEarMono.Size = new Size( 55, 22 );
			chkSingleEarMono.TabIndex = 21;
			chkSingleEarMono.Text = "toggleSwitch1";
			chkSingleEarMono.TextAlign = ContentAlignment.MiddleCenter;
			chkSingleEarMono.TextColor = Color.White;
			chkSingleEarMono.UseVisualStyleBackColor = true;
			// 
			// groupBox2
			// 
			groupBox2.Controls.Add( cbSampleRate );
			groupBox2.Controls.Add( cbInputA );
			groupBox2.Controls.Add( label9 );
			groupBox2.Controls.Add( cbInputB );
			groupBox2.Controls.Add( label7 );
			groupBox2.Controls.Add( numBufferMs );
			groupBox2.Controls.Add( label5 );
			groupBox2.Controls.Add( numLatency );
			groupBox2.Controls.Add( label8 );
			groupBox2.Controls.Add( label1 );
			groupBox2.Controls.Add( label6 );
			groupBox2.Controls.Add( label2 );
			groupBox2.Controls.Add( label4 );
			groupBox2.Location = new Point( 2, 2 );
			groupBox2.Name = "groupBox2";
			groupBox2.Size = new Size( 453, 214 );
			groupBox2.TabIndex = 23;
			groupBox2.TabStop = false;
			groupBox2.Text = "AUDIO INPUT Parameters";
			// 
			// cbSampleRate
			// 
			cbSampleRate.DropDownStyle = ComboBoxStyle.DropDownList;
			cbSampleRate.FormattingEnabled = true;
			cbSampleRate.Location = new Point( 178, 77 );
			cbSampleRate.Name = "cbSampleRate";
			cbSampleRate.Size = new Size( 80, 23 );
			cbSampleRate.TabIndex = 16;
			// 
			// cbInputA
			// 
			cbInputA.DropDownStyle = ComboBoxStyle.DropDownList;
			cbInputA.FormattingEnabled = true;
			cbInputA.Location = new Point( 178, 19 );
			cbInputA.Name = "cbInputA";
			cbInputA.Size = new Size( 264, 23 );
			cbInputA.TabIndex = 15;
			// 
			// label9
			// 
			label9.AutoSize = true;
			label9.Location = new Point( 264, 137 );
			label9.Name = "label9";
			label9.Size = new Size( 76, 15 );
			label9.TabIndex = 22;
			label9.Text = "Default 20ms";
			// 
			// cbInputB
			// 
			cbInputB.DropDownStyle = ComboBoxStyle.DropDownList;
			cbInputB.FormattingEnabled = true;
			cbInputB.Location = new Point( 178, 48 );
			cbInputB.Name = "cbInputB";
			cbInputB.Size = new Size( 264, 23 );
			cbInputB.TabIndex = 14;
			// 
			// label7
			// 
			label7.AutoSize = true;
			label7.Location = new Point( 264, 108 );
			label7.Name = "label7";
			label7.Size = new Size( 82, 15 );
			label7.TabIndex = 22;
			label7.Text = "Default 100ms";
			// 
			// numBufferMs
			// 
			numBufferMs.Location = new Point( 178, 106 );
			numBufferMs.Maximum = new decimal( new int[] { 300, 0, 0, 0 } );
			numBufferMs.Name = "numBufferMs";
			numBufferMs.Size = new Size( 80, 23 );
			numBufferMs.TabIndex = 18;
			// 
			// label5
			// 
			label5.AutoSize = true;
			label5.Location = new Point( 264, 80 );
			label5.Name = "label5";
			label5.Size = new Size( 78, 15 );
			label5.TabIndex = 22;
			label5.Text = "Default 48000";
			// 
			// numLatency
			// 
			numLatency.Location = new Point( 178, 135 );
			numLatency.Name = "numLatency";
			numLatency.Size = new Size( 80, 23 );
			numLatency.TabIndex = 17;
			// 
			// label8
			// 
			label8.AutoSize = true;
			label8.Location = new Point( 10, 137 );
			label8.Name = "label8";
			label8.Size = new Size( 168, 15 );
			label8.TabIndex = 22;
			label8.Text = "RADIO INPUT WASAPI Latency";
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new Point( 10, 22 );
			label1.Name = "label1";
			label1.Size = new Size( 135, 15 );
			label1.TabIndex = 22;
			label1.Text = "RADIO 1 Audio Interface";
			// 
			// label6
			// 
			label6.AutoSize = true;
			label6.Location = new Point( 10, 108 );
			label6.Name = "label6";
			label6.Size = new Size( 145, 15 );
			label6.TabIndex = 22;
			label6.Text = "RADIO INPUT Buffer in ms";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new Point( 10, 51 );
			label2.Name = "label2";
			label2.Size = new Size( 135, 15 );
			label2.TabIndex = 22;
			label2.Text = "RADIO 2 Audio Interface";
			// 
			// label4
			// 
			label4.AutoSize = true;
			label4.Location = new Point( 10, 80 );
			label4.Name = "label4";
			label4.Size = new Size( 146, 15 );
			label4.TabIndex = 22;
			label4.Text = "RADIO INPUT Sample Rate";
			// 
			// tabPage5
			// 
			tabPage5.Controls.Add( groupBox5 );
			tabPage5.Controls.Add( groupBox6 );
			tabPage5.Location = new Point( 4, 24 );
			tabPage5.Name = "tabPage5";
			tabPage5.Size = new Size( 670, 331 );
			tabPage5.TabIndex = 4;
			tabPage5.Text = "Audio Output (TX)";
			// 
			// groupBox5
			// 
			groupBox5.Controls.Add( cbMicrophoneInput );
			groupBox5.Controls.Add( label23 );
			groupBox5.Location = new Point( 3, 223 );
			groupBox5.Name = "groupBox5";
			groupBox5.Size = new Size( 453, 97 );
			groupBox5.TabIndex = 26;
			groupBox5.TabStop = false;
			groupBox5.Text = "AUDIO INPUT Parameters";
			// 
			// cbMicrophoneInput
			// 
			cbMicrophoneInput.DropDownStyle = ComboBoxStyle.DropDownList;
			cbMicrophoneInput.FormattingEnabled = true;
			cbMicrophoneInput.Location = new Point( 178, 22 );
			cbMicrophoneInput.Name = "cbMicrophoneInput";
			cbMicrophoneInput.Size = new Size( 264, 23 );
			cbMicrophoneInput.TabIndex = 13;
			// 
			// label23
			// 
			label23.AutoSize = true;
			label23.Location = new Point( 10, 25 );
			label23.Name = "label23";
			label23.Size = new Size( 169, 15 );
			label23.TabIndex = 22;
			label23.Text = "MICROPHONE Audio Interface";
			// 
			// groupBox6
			// 
			groupBox6.Controls.Add( label22 );
			groupBox6.Controls.Add( chkEnableAudioTX );
			groupBox6.Controls.Add( cbRadioAOutput );
			groupBox6.Controls.Add( label24 );
			groupBox6.Controls.Add( cbRadioBOutput );
			groupBox6.Controls.Add( label25 );
			groupBox6.Controls.Add( numBufferMsTX );
			groupBox6.Controls.Add( numLatencyTX );
			groupBox6.Controls.Add( label27 );
			groupBox6.Controls.Add( label28 );
			groupBox6.Controls.Add( label29 );
			groupBox6.Controls.Add( label30 );
			groupBox6.Location = new Point( 3, 3 );
			groupBox6.Name = "groupBox6";
			groupBox6.Size = new Size( 453, 214 );
			groupBox6.TabIndex = 25;
			groupBox6.TabStop = false;
			groupBox6.Text = "AUDIO OUTPUT Parameters";
			// 
			// label22
			// 
			label22.AutoSize = true;
			label22.Location = new Point( 10, 139 );
			label22.Name = "label22";
			label22.Size = new Size( 97, 15 );
			label22.TabIndex = 26;
			label22.Text = "Enable AUDIO TX";
			// 
			// chkEnableAudioTX
			// 
			chkEnableAudioTX.Appearance = Appearance.Button;
			chkEnableAudioTX.BorderColor = Color.Transparent;
			chkEnableAudioTX.CornerRadius = 5;
			chkEnableAudioTX.FlatAppearance.BorderSize = 3;
			chkEnableAudioTX.FlatStyle = FlatStyle.Flat;
			chkEnableAudioTX.Font = new Font( "Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
			chkEnableAudioTX.ForeColor = Color.Transparent;
			chkEnableAudioTX.KnobColor = Color.White;
			chkEnableAudioTX.KnobMargin = 5;
			chkEnableAudioTX.Location = new Point( 178, 135 );
			chkEnableAudioTX.MinimumSize = new Size( 50, 22 );
			chkEnableAudioTX.Name = "chkEnableAudioTX";
			chkEnableAudioTX.OffBackColor = Color.Black;
			chkEnableAudioTX.OffText = "OFF";
			chkEnableAudioTX.OnBackColor = Color.ForestGreen;
			chkEnableAudioTX.OnText = "ON";
			chkEnableAudioTX.ShowText = true;
			chkEnableAudioTX.Size = new Size( 55, 22 );
			chkEnableAudioTX.TabIndex = 25;
			chkEnableAudioTX.Text = "toggleSwitch1";
			chkEnableAudioTX.TextAlign = ContentAlignment.MiddleCenter;
			chkEnableAudioTX.TextColor = Color.White;
			chkEnableAudioTX.UseVisualStyleBackColor = true;
			// 
			// cbRadioAOutput
			// 
			cbRadioAOutput.DropDownStyle = ComboBoxStyle.DropDownList;
			cbRadioAOutput.FormattingEnabled = true;
			cbRadioAOutput.Location = new Point( 178, 19 );
			cbRadioAOutput.Name = "cbRadioAOutput";
			cbRadioAOutput.Size = new Size( 264, 23 );
			cbRadioAOutput.TabIndex = 15;
			// 
			// label24
			// 
			label24.AutoSize = true;
			label24.Location = new Point( 264, 108 );
			label24.Name = "label24";
			label24.Size = new Size( 76, 15 );
			label24.TabIndex = 22;
			label24.Text = "Default 20ms";
			// 
			// cbRadioBOutput
			// 
			cbRadioBOutput.DropDownStyle = ComboBoxStyle.DropDownList;
			cbRadioBOutput.FormattingEnabled = true;
			cbRadioBOutput.Location = new Point( 178, 48 );
			cbRadioBOutput.Name = "cbRadioBOutput";
			cbRadioBOutput.Size = new Size( 264, 23 );
			cbRadioBOutput.TabIndex = 14;
			// 
			// label25
			// 
			label25.AutoSize = true;
			label25.Location = new Point( 264, 79 );
			label25.Name = "label25";
			label25.Size = new Size( 82, 15 );
			label25.TabIndex = 22;
			label25.Text = "Default 100ms";
			// 
			// numBufferMsTX
			// 
			numBufferMsTX.Location = new Point( 178, 77 );
			numBufferMsTX.Maximum = new decimal( new int[] { 300, 0, 0, 0 } );
			numBufferMsTX.Name = "numBufferMsTX";
			numBufferMsTX.Size = new Size( 80, 23 );
			numBufferMsTX.TabIndex = 18;
			// 
			// numLatencyTX
			// 
			numLatencyTX.Location = new Point( 178, 106 );
			numLatencyTX.Name = "numLatencyTX";
			numLatencyTX.Size = new Size( 80, 23 );
			numLatencyTX.TabIndex = 17;
			// 
			// label27
			// 
			label27.AutoSize = true;
			label27.Location = new Point( 10, 108 );
			label27.Name = "label27";
			label27.Size = new Size( 168, 15 );
			label27.TabIndex = 22;
			label27.Text = "RADIO INPUT WASAPI Latency";
			// 
			// label28
			// 
			label28.AutoSize = true;
			label28.Location = new Point( 10, 22 );
			label28.Name = "label28";
			label28.Size = new Size( 135, 15 );
			label28.TabIndex = 22;
			label28.Text = "RADIO 1 Audio Interface";
			// 
			// label29
			// 
			label29.AutoSize = true;
			label29.Location = new Point( 10, 79 );
			label29.Name = "label29";
			label29.Size = new Size( 145, 15 );
			label29.TabIndex = 22;
			label29.Text = "RADIO INPUT Buffer in ms";
			// 
			// label30
			// 
			label30.AutoSize = true;
			label30.Location = new Point( 10, 51 );
			label30.Name = "label30";
			label30.Size = new Size( 135, 15 );
			label30.TabIndex = 22;
			label30.Text = "RADIO 2 Audio Interface";
			// 
			// tabPage2
			// 
			tabPage2.Controls.Add( label12 );
			tabPage2.Controls.Add( label11 );
			tabPage2.Controls.Add( chkTcpEnabled );
			tabPage2.Controls.Add( numTcpPort );
			tabPage2.Location = new Point( 4, 24 );
			tabPage2.Name = "tabPage2";
			tabPage2.Padding = new Padding( 3 );
			tabPage2.Size = new Size( 670, 331 );
			tabPage2.TabIndex = 1;
			tabPage2.Text = "OTRSP -TCP";
			// 
			// label12
			// 
			label12.AutoSize = true;
			label12.Location = new Point( 6, 41 );
			label12.Name = "label12";
			label12.Size = new Size( 89, 15 );
			label12.TabIndex = 24;
			label12.Text = "OTRSP TCP Port";
			// 
			// label11
			// 
			label11.AutoSize = true;
			label11.Location = new Point( 6, 15 );
			label11.Name = "label11";
			label11.Size = new Size( 120, 15 );
			label11.TabIndex = 23;
			label11.Text = "Enable OTRSP via TCP";
			// 
			// chkTcpEnabled
			// 
			chkTcpEnabled.Appearance = Appearance.Button;
			chkTcpEnabled.BorderColor = Color.Transparent;
			chkTcpEnabled.CornerRadius = 5;
			chkTcpEnabled.FlatAppearance.BorderSize = 3;
			chkTcpEnabled.FlatStyle = FlatStyle.Flat;
			chkTcpEnabled.Font = new Font( "Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
			chkTcpEnabled.ForeColor = Color.Transparent;
			chkTcpEnabled.KnobColor = Color.White;
			chkTcpEnabled.KnobMargin = 5;
			chkTcpEnabled.Location = new Point( 147, 11 );
			chkTcpEnabled.MinimumSize = new Size( 50, 22 );
			chkTcpEnabled.Name = "chkTcpEnabled";
			chkTcpEnabled.OffBackColor = Color.Black;
			chkTcpEnabled.OffText = "OFF";
			chkTcpEnabled.OnBackColor = Color.ForestGreen;
			chkTcpEnabled.OnText = "ON";
			chkTcpEnabled.ShowText = true;
			chkTcpEnabled.Size = new Size( 55, 22 );
			chkTcpEnabled.TabIndex = 22;
			chkTcpEnabled.Text = "toggleSwitch1";
			chkTcpEnabled.TextAlign = ContentAlignment.MiddleCenter;
			chkTcpEnabled.TextColor = Color.White;
			chkTcpEnabled.UseVisualStyleBackColor = true;
			// 
			// numTcpPort
			// 
			numTcpPort.Location = new Point( 147, 39 );
			numTcpPort.Maximum = new decimal( new int[] { 65535, 0, 0, 0 } );
			numTcpPort.Minimum = new decimal( new int[] { 1, 0, 0, 0 } );
			numTcpPort.Name = "numTcpPort";
			numTcpPort.Size = new Size( 55, 23 );
			numTcpPort.TabIndex = 1;
			numTcpPort.Value = new decimal( new int[] { 1, 0, 0, 0 } );
			// 
			// tabPage3
			// 
			tabPage3.Controls.Add( label15 );
			tabPage3.Controls.Add( label14 );
			tabPage3.Controls.Add( label13 );
			tabPage3.Controls.Add( chkSerialEnabled );
			tabPage3.Controls.Add( cbBaud );
			tabPage3.Controls.Add( cbComPort );
			tabPage3.Location = new Point( 4, 24 );
			tabPage3.Name = "tabPage3";
			tabPage3.Padding = new Padding( 3 );
			tabPage3.Size = new Size( 670, 331 );
			tabPage3.TabIndex = 2;
			tabPage3.Text = "OTRSP - Serial";
			// 
			// label15
			// 
			label15.AutoSize = true;
			label15.Location = new Point( 6, 69 );
			label15.Name = "label15";
			label15.Size = new Size( 120, 15 );
			label15.TabIndex = 26;
			label15.Text = "COM Port BAUD Rate";
			// 
			// label14
			// 
			label14.AutoSize = true;
			label14.Location = new Point( 6, 40 );
			label14.Name = "label14";
			label14.Size = new Size( 97, 15 );
			label14.TabIndex = 25;
			label14.Text = "OTRSP COM Port";
			// 
			// label13
			// 
			label13.AutoSize = true;
			label13.Location = new Point( 6, 13 );
			label13.Name = "label13";
			label13.Size = new Size( 136, 15 );
			label13.TabIndex = 24;
			label13.Text = "Enable OTRSP via SERIAL";
			// 
			// chkSerialEnabled
			// 
			chkSerialEnabled.Appearance = Appearance.Button;
			chkSerialEnabled.BorderColor = Color.Transparent;
			chkSerialEnabled.CornerRadius = 5;
			chkSerialEnabled.FlatAppearance.BorderSize = 3;
			chkSerialEnabled.FlatStyle = FlatStyle.Flat;
			chkSerialEnabled.Font = new Font( "Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
			chkSerialEnabled.ForeColor = Color.Transparent;
			chkSerialEnabled.KnobColor = Color.White;
			chkSerialEnabled.KnobMargin = 5;
			chkSerialEnabled.Location = new Point( 166, 9 );
			chkSerialEnabled.MinimumSize = new Size( 50, 22 );
			chkSerialEnabled.Name = "chkSerialEnabled";
			chkSerialEnabled.OffBackColor = Color.Black;
			chkSerialEnabled.OffText = "OFF";
			chkSerialEnabled.OnBackColor = Color.ForestGreen;
			chkSerialEnabled.OnText = "ON";
			chkSerialEnabled.ShowText = true;
			chkSerialEnabled.Size = new Size( 55, 22 );
			chkSerialEnabled.TabIndex = 23;
			chkSerialEnabled.Text = "toggleSwitch1";
			chkSerialEnabled.TextAlign = ContentAlignment.MiddleCenter;
			chkSerialEnabled.TextColor = Color.White;
			chkSerialEnabled.UseVisualStyleBackColor = true;
			// 
			// cbBaud
			// 
			cbBaud.FormattingEnabled = true;
			cbBaud.Location = new Point( 166, 66 );
			cbBaud.Name = "cbBaud";
			cbBaud.Size = new Size( 66, 23 );
			cbBaud.TabIndex = 1;
			// 
			// cbComPort
			// 
			cbComPort.FormattingEnabled = true;
			cbComPort.Location = new Point( 166, 37 );
			cbComPort.Name = "cbComPort";
			cbComPort.Size = new Size( 66, 23 );
			cbComPort.TabIndex = 1;
			// 
			// tabPage4
			// 
			tabPage4.Controls.Add( groupBox4 );
			tabPage4.Controls.Add( groupBox1 );
			tabPage4.Location = new Point( 4, 24 );
			tabPage4.Name = "tabPage4";
			tabPage4.Padding = new Padding( 3 );
			tabPage4.Size = new Size( 670, 331 );
			tabPage4.TabIndex = 3;
			tabPage4.Text = "Recording";
			// 
			// groupBox4
			// 
			groupBox4.Controls.Add( label20 );
			groupBox4.Controls.Add( label19 );
			groupBox4.Controls.Add( label18 );
			groupBox4.Controls.Add( chkRotateRecording );
			groupBox4.Controls.Add( numRotateSizeMb );
			groupBox4.Controls.Add( label17 );
			groupBox4.Controls.Add( chkRecordingEnabled );
			groupBox4.Controls.Add( label16 );
			groupBox4.Controls.Add( txtRecordingPath );
			groupBox4.Controls.Add( btnBrowseRecordingPath );
			groupBox4.Location = new Point( 6, 6 );
			groupBox4.Name = "groupBox4";
			groupBox4.Size = new Size( 457, 144 );
			groupBox4.TabIndex = 5;
			groupBox4.TabStop = false;
			groupBox4.Text = "Recording Files";
			// 
			// label20
			// 
			label20.AutoSize = true;
			label20.Location = new Point( 228, 104 );
			label20.Name = "label20";
			label20.Size = new Size( 25, 15 );
			label20.TabIndex = 29;
			label20.Text = "MB";
			// 
			// label19
			// 
			label19.AutoSize = true;
			label19.Location = new Point( 6, 104 );
			label19.Name = "label19";
			label19.Size = new Size( 59, 15 );
			label19.TabIndex = 28;
			label19.Text = "ROTATE at";
			// 
			// label18
			// 
			label18.AutoSize = true;
			label18.Location = new Point( 6, 76 );
			label18.Name = "label18";
			label18.Size = new Size( 129, 15 );
			label18.TabIndex = 27;
			label18.Text = "ROTATE Recording Files";
			// 
			// chkRotateRecording
			// 
			chkRotateRecording.Appearance = Appearance.Button;
			chkRotateRecording.BorderColor = Color.Transparent;
			chkRotateRecording.CornerRadius = 5;
			chkRotateRecording.FlatAppearance.BorderSize = 3;
			chkRotateRecording.FlatStyle = FlatStyle.Flat;
			chkRotateRecording.Font = new Font( "Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
			chkRotateRecording.ForeColor = Color.Transparent;
			chkRotateRecording.KnobColor = Color.White;
			chkRotateRecording.KnobMargin = 5;
			chkRotateRecording.Location = new Point( 153, 72 );
			chkRotateRecording.MinimumSize = new Size( 50, 22 );
			chkRotateRecording.Name = "chkRotateRecording";
			chkRotateRecording.OffBackColor = Color.Black;
			chkRotateRecording.OffText = "OFF";
			chkRotateRecording.OnBackColor = Color.ForestGreen;
			chkRotateRecording.OnText = "ON";
			chkRotateRecording.ShowText = true;
			chkRotateRecording.Size = new Size( 55, 22 );
			chkRotateRecording.TabIndex = 26;
			chkRotateRecording.Text = "toggleSwitch1";
			chkRotateRecording.TextAlign = ContentAlignment.MiddleCenter;
			chkRotateRecording.TextColor = Color.White;
			chkRotateRecording.UseVisualStyleBackColor = true;
			chkRotateRecording.CheckedChanged += RecordingUiChanged;
			// 
			// numRotateSizeMb
			// 
			numRotateSizeMb.Increment = new decimal( new int[] { 10, 0, 0, 0 } );
			numRotateSizeMb.Location = new Point( 151, 100 );
			numRotateSizeMb.Maximum = new decimal( new int[] { 10000, 0, 0, 0 } );
			numRotateSizeMb.Minimum = new decimal( new int[] { 1, 0, 0, 0 } );
			numRotateSizeMb.Name = "numRotateSizeMb";
			numRotateSizeMb.Size = new Size( 71, 23 );
			numRotateSizeMb.TabIndex = 3;
			numRotateSizeMb.Value = new decimal( new int[] { 10, 0, 0, 0 } );
			// 
			// label17
			// 
			label17.AutoSize = true;
			label17.Location = new Point( 6, 46 );
			label17.Name = "label17";
			label17.Size = new Size( 115, 15 );
			label17.TabIndex = 25;
			label17.Text = "Recording Save Path";
			// 
			// chkRecordingEnabled
			// 
			chkRecordingEnabled.Appearance = Appearance.Button;
			chkRecordingEnabled.BorderColor = Color.Transparent;
			chkRecordingEnabled.CornerRadius = 5;
			chkRecordingEnabled.FlatAppearance.BorderSize = 3;
			chkRecordingEnabled.FlatStyle = FlatStyle.Flat;
			chkRecordingEnabled.Font = new Font( "Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0 );
			chkRecordingEnabled.ForeColor = Color.Transparent;
			chkRecordingEnabled.KnobColor = Color.White;
			chkRecordingEnabled.KnobMargin = 5;
			chkRecordingEnabled.Location = new Point( 153, 12 );
			chkRecordingEnabled.MinimumSize = new Size( 50, 22 );
			chkRecordingEnabled.Name = "chkRecordingEnabled";
			chkRecordingEnabled.OffBackColor = Color.Black;
			chkRecordingEnabled.OffText = "OFF";
			chkRecordingEnabled.OnBackColor = Color.ForestGreen;
			chkRecordingEnabled.OnText = "ON";
			chkRecordingEnabled.ShowText = true;
			chkRecordingEnabled.Size = new Size( 55, 22 );
			chkRecordingEnabled.TabIndex = 24;
			chkRecordingEnabled.Text = "toggleSwitch1";
			chkRecordingEnabled.TextAlign = ContentAlignment.MiddleCenter;
			chkRecordingEnabled.TextColor = Color.White;
			chkRecordingEnabled.UseVisualStyleBackColor = true;
			chkRecordingEnabled.CheckedChanged += RecordingUiChanged;
			// 
			// label16
			// 
			label16.AutoSize = true;
			label16.Location = new Point( 6, 19 );
			label16.Name = "label16";
			label16.Size = new Size( 141, 15 );
			label16.TabIndex = 3;
			label16.Text = "ENABLE Audio Recording";
			// 
			// txtRecordingPath
			// 
			txtRecordingPath.Location = new Point( 153, 43 );
			txtRecordingPath.Name = "txtRecordingPath";
			txtRecordingPath.Size = new Size( 100, 23 );
			txtRecordingPath.TabIndex = 1;
			// 
			// btnBrowseRecordingPath
			// 
			btnBrowseRecordingPath.Location = new Point( 259, 42 );
			btnBrowseRecordingPath.Name = "btnBrowseRecordingPath";
			btnBrowseRecordingPath.Size = new Size( 67, 23 );
			btnBrowseRecordingPath.TabIndex = 2;
			btnBrowseRecordingPath.Text = "Browse ...";
			btnBrowseRecordingPath.UseVisualStyleBackColor = true;
			btnBrowseRecordingPath.Click += btnBrowseRecordingPath_Click;
			// 
			// groupBox1
			// 
			groupBox1.Controls.Add( label21 );
			groupBox1.Controls.Add( numMp3VbrQuality );
			groupBox1.Controls.Add( cbMp3Bitrate );
			groupBox1.Controls.Add( rbMp3Vbr );
			groupBox1.Controls.Add( rbMp3Cbr );
			groupBox1.Location = new Point( 6, 156 );
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size( 457, 169 );
			groupBox1.TabIndex = 4;
			groupBox1.TabStop = false;
			groupBox1.Text = "MP3 Encoding Parameters";
			// 
			// label21
			// 
			label21.AutoSize = true;
			label21.Location = new Point( 127, 76 );
			label21.Name = "label21";
			label21.Size = new Size( 236, 15 );
			label21.TabIndex = 4;
			label21.Text = "0 to 9 ( 0 - Best Quality / 9 - Lowest Quality)";
			// 
			// numMp3VbrQuality
			// 
			numMp3VbrQuality.Location = new Point( 74, 72 );
			numMp3VbrQuality.Maximum = new decimal( new int[] { 9, 0, 0, 0 } );
			numMp3VbrQuality.Name = "numMp3VbrQuality";
			numMp3VbrQuality.Size = new Size( 47, 23 );
			numMp3VbrQuality.TabIndex = 3;
			// 
			// cbMp3Bitrate
			// 
			cbMp3Bitrate.FormattingEnabled = true;
			cbMp3Bitrate.Location = new Point( 74, 26 );
			cbMp3Bitrate.Name = "cbMp3Bitrate";
			cbMp3Bitrate.Size = new Size( 47, 23 );
			cbMp3Bitrate.TabIndex = 2;
			// 
			// rbMp3Vbr
			// 
			rbMp3Vbr.AutoSize = true;
			rbMp3Vbr.Location = new Point( 21, 72 );
			rbMp3Vbr.Name = "rbMp3Vbr";
			rbMp3Vbr.Size = new Size( 46, 19 );
			rbMp3Vbr.TabIndex = 1;
			rbMp3Vbr.TabStop = true;
			rbMp3Vbr.Text = "VBR";
			rbMp3Vbr.UseVisualStyleBackColor = true;
			rbMp3Vbr.CheckedChanged += RecordingUiChanged;
			// 
			// rbMp3Cbr
			// 
			rbMp3Cbr.AutoSize = true;
			rbMp3Cbr.Location = new Point( 21, 27 );
			rbMp3Cbr.Name = "rbMp3Cbr";
			rbMp3Cbr.Size = new Size( 47, 19 );
			rbMp3Cbr.TabIndex = 0;
			rbMp3Cbr.TabStop = true;
			rbMp3Cbr.Text = "CBR";
			rbMp3Cbr.UseVisualStyleBackColor = true;
			rbMp3Cbr.CheckedChanged += RecordingUiChanged;
			// 
			// btnOk
			// 
			btnOk.Location = new Point( 12, 377 );
			btnOk.Name = "btnOk";
			btnOk.Size = new Size( 75, 23 );
			btnOk.TabIndex = 1;
			btnOk.Text = "SAVE";
			btnOk.UseVisualStyleBackColor = true;
			btnOk.Click += btnOk_Click;
			// 
			// btnCancel
			// 
			btnCancel.Location = new Point( 93, 377 );
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size( 75, 23 );
			btnCancel.TabIndex = 1;
			btnCancel.Text = "CANCEL";
			btnCancel.UseVisualStyleBackColor = true;
			btnCancel.Click += btnCancel_Click;
			// 
			// SettingsForm
			// 
			AutoScaleDimensions = new SizeF( 7F, 15F );
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size( 702, 409 );
			Controls.Add( btnCancel );
			Controls.Add( btnOk );
			Controls.Add( tabControl1 );
			Name = "SettingsForm";
			Text = "LanvaVia SO2R - Settings";
			Load += SettingsForm_Load;
			tabControl1.ResumeLayout( false );
			tabPage1.ResumeLayout( false );
			groupBox3.ResumeLayout( false );
			groupBox3.PerformLayout( );
			groupBox2.ResumeLayout( false );
			groupBox2.PerformLayout( );
			( ( System.ComponentModel.ISupportInitialize )numBufferMs ).EndInit( );
			( ( System.ComponentModel.ISupportInitialize )numLatency ).EndInit( );
			tabPage5.ResumeLayout( false );
			groupBox5.ResumeLayout( false );
			groupBox5.PerformLayout( );
			groupBox6.ResumeLayout( false );
			groupBox6.PerformLayout( );
			( ( System.ComponentModel.ISupportInitialize )numBufferMsTX ).EndInit( );
			( ( System.ComponentModel.ISupportInitialize )numLatencyTX ).EndInit( );
			tabPage2.ResumeLayout( false );
			tabPage2.PerformLayout( );
			( ( System.ComponentModel.ISupportInitialize )numTcpPort ).EndInit( );
			tabPage3.ResumeLayout( false );
			tabPage3.PerformLayout( );
			tabPage4.ResumeLayout( false );
			groupBox4.ResumeLayout( false );
			groupBox4.PerformLayout( );
			( ( System.ComponentModel.ISupportInitialize )numRotateSizeMb ).EndInit( );
			groupBox1.ResumeLayout( false );
			groupBox1.PerformLayout( );
			( ( System.ComponentModel.ISupportInitialize )numMp3VbrQuality ).EndInit( );
			ResumeLayout( false );
		}

		private TabControl tabControl1;
		private TabPage tabPage1;
		private TabPage tabPage2;
		private NumericUpDown numLatency;
		private NumericUpDown numBufferMs;
		private ComboBox cbSampleRate;
		private ComboBox cbOutput;
		private ComboBox cbInputB;
		private ComboBox cbInputA;
		private TabPage tabPage3;
		private NumericUpDown numTcpPort;
		private ComboBox cbBaud;
		private ComboBox cbComPort;
		private Button btnOk;
		private Button btnCancel;
		private ToggleSwitch chkSingleEarMono;
		private TabPage tabPage4;
		private Button btnBrowseRecordingPath;
		private TextBox txtRecordingPath;
		private GroupBox groupBox1;
		private NumericUpDown numRotateSizeMb;
		private NumericUpDown numMp3VbrQuality;
		private ComboBox cbMp3Bitrate;
		private RadioButton rbMp3Vbr;
		private RadioButton rbMp3Cbr;
		private Label label3;
		private Label label2;
		private Label label1;
		private Label label5;
		private Label label4;
		private GroupBox groupBox3;
		private GroupBox groupBox2;
		private Label label9;
		private Label label7;
		private Label label8;
		private Label label6;
		private Label label10;
		private Label label12;
		private Label label11;
		private ToggleSwitch chkTcpEnabled;
		private Label label15;
		private Label label14;
		private Label label13;
		private ToggleSwitch chkSerialEnabled;
		private GroupBox groupBox4;
		private Label label19;
		private Label label18;
		private ToggleSwitch chkRotateRecording;
		private Label label17;
		private ToggleSwitch chkRecordingEnabled;
		private Label label16;
		private Label label20;
		private Label label21;
		private TabPage tabPage5;
		private GroupBox groupBox5;
		private ComboBox cbMicrophoneInput;
		private Label label23;
		private GroupBox groupBox6;
		private ComboBox cbRadioAOutput;
		private Label label24;
		private ComboBox cbRadioBOutput;
		private Label label25;
		private NumericUpDown numBufferMsTX;
		private NumericUpDown numLatencyTX;
		private Label label27;
		private Label label28;
		private Label label29;
		private Label label30;
		private Label label22;
		private ToggleSwitch chkEnableAudioTX;
	}
}
