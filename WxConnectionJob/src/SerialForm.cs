/*
 * A small Windows Forms dialog that shows whether the driver is connected and lets the user open a
 * link to a device. Connect first drops any existing link, builds a WxCommPort (serial from this
 * session's settings, saved registry values or defaults; network from saved registry values),
 * opens it, hands it to the Driver and shows DeviceSelection modally. The form closes itself once
 * the driver reports a connection. A non-zero command-line mode passed to the constructor triggers
 * one automatic Connect the first time the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClickDriver;
using WxCommunication;
using WxCommunication.SerialComm;
using WxCommunication.NetworkComm;

namespace WxConnectionJob
{
	/// <summary>
	/// The connection dialog. Connect opens a port with the serial settings (or, from the command
	/// line, the saved network address), hands it to the driver and runs the device selection;
	/// the dialog closes once a device is connected.
	/// </summary>
	public class SerialForm : System.Windows.Forms.Form
	{
		public  System.Windows.Forms.Label _statusLbl;
		private System.Windows.Forms.Button _settingsBtn;
		private System.Windows.Forms.Button _connectBtn;
		private System.Windows.Forms.Button _disconnectBtn;
		private Translator _translator;
		private Driver _driver;
		private bool _fullFramework;
		// 0 - no command line, 1 - serial, 2 - ip; acted on once, when the dialog first shows.
		private int _commandLine;
		private SerialSettingsForm _serialSettings;
		private DeviceSelection _deviceSelection;
		private WxCommPort _port;
		private bool _doPing = true;

		public SerialForm(ref Translator translator, bool fullFramework, ref Driver driver, int commandLine)
		{
			_translator = translator;
			_driver = driver;
			_fullFramework = fullFramework;
			_commandLine = commandLine;
			InitializeComponent();
			// Created before DeviceSelection, which receives it; UpdateStatus comes last because
			// it writes to the label InitializeComponent creates.
			_serialSettings = new SerialSettingsForm(0, 0, fullFramework);
			_deviceSelection = new DeviceSelection(ref _driver, fullFramework, _serialSettings);
			UpdateStatus();
		}

		public void InitForm(int x, int y)
		{
			Location = new Point(x, y);
		}

		/// <summary>
		/// While set, the driver's heartbeat keeps the connection state current. The home page
		/// sets it each second, which also brings the status label up to date.
		/// </summary>
		public bool DoPing
		{
			get { return _doPing; }
			set
			{
				_doPing = value;
				// When the driver is not connected, the timer is left as it is.
				if (_driver._connected)
					_driver.heartbeatTimer.Enabled = value;
				UpdateStatus();
			}
		}

		private void InitializeComponent()
		{
			this._statusLbl = new System.Windows.Forms.Label();
			this._settingsBtn = new System.Windows.Forms.Button();
			this._connectBtn = new System.Windows.Forms.Button();
			this._disconnectBtn = new System.Windows.Forms.Button();
			this._statusLbl.ForeColor = System.Drawing.Color.White;
			this._statusLbl.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._statusLbl.Location = new System.Drawing.Point(8, 12);
			this._statusLbl.Size = new System.Drawing.Size(216, 20);
			this._statusLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this._settingsBtn.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._settingsBtn.Location = new System.Drawing.Point(56, 44);
			this._settingsBtn.Size = new System.Drawing.Size(120, 24);
			this._settingsBtn.Text = "Settings";
			this._settingsBtn.Click += new System.EventHandler(this.SettingsBtnClick);
			this._connectBtn.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._connectBtn.Location = new System.Drawing.Point(56, 76);
			this._connectBtn.Size = new System.Drawing.Size(120, 24);
			this._connectBtn.Text = "Connect";
			this._connectBtn.Click += new System.EventHandler(this.ConnectBtnClick);
			this._disconnectBtn.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._disconnectBtn.Location = new System.Drawing.Point(56, 108);
			this._disconnectBtn.Size = new System.Drawing.Size(120, 24);
			this._disconnectBtn.Text = "Disconnect";
			this._disconnectBtn.Click += new System.EventHandler(this.DisconnectBtnClick);
			this.BackColor = System.Drawing.Color.FromArgb(42, 104, 37);
			this.ClientSize = new System.Drawing.Size(232, 144);
			this.Controls.Add(this._disconnectBtn);
			this.Controls.Add(this._connectBtn);
			this.Controls.Add(this._settingsBtn);
			this.Controls.Add(this._statusLbl);
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Communication";
			if (_fullFramework)
			{
				foreach (Button button in new Button[] { _settingsBtn, _connectBtn, _disconnectBtn })
				{
					button.BackColor = Color.White;
					button.ForeColor = Color.Black;
				}
				this.FormBorderStyle = FormBorderStyle.FixedDialog;
				this.MaximizeBox = false;
				this.MinimizeBox = false;
			}
			this.Shown += new System.EventHandler(this.SerialForm_Shown);
		}

		private void UpdateStatus()
		{
			// Example: destID 42 shows "Device 00042"; PadLeft only adds zeros, so an ID longer
			// than five digits is shown in full.
			if (_driver._connected)
				_statusLbl.Text = "Device " + _driver.destID.ToString().PadLeft(5, '0');
			else
				_statusLbl.Text = "Offline";
		}

		private void SerialForm_Shown(object sender, System.EventArgs e)
		{
			int commandLine = _commandLine;
			// Cleared before connecting so a later Shown event does not connect again; 2 selects
			// the network port, any other non-zero value the serial port.
			_commandLine = 0;
			if (commandLine != 0)
				Connect(commandLine == 2);
		}

		private void SettingsBtnClick(object sender, System.EventArgs e)
		{
			_serialSettings.InitForm(Left, Top);
			_serialSettings.ShowDialog();
		}

		private void ConnectBtnClick(object sender, System.EventArgs e)
		{
			Connect(false);
		}

		private void DisconnectBtnClick(object sender, System.EventArgs e)
		{
			Disconnect();
			UpdateStatus();
		}

		private void Disconnect()
		{
			// The port is closed only when one was built and is open, so this can run before any
			// Connect.
			_driver.heartbeatTimer.Enabled = false;
			_driver._connected = false;
			if (_port != null && _port.IsOpen)
				_port.ClosePort();
		}

		/// <summary>
		/// Opens the port, hands it to the driver and runs the device selection.
		/// </summary>
		private void Connect(bool network)
		{
			Cursor.Current = Cursors.WaitCursor;
			// Any earlier link is dropped first, so a failed attempt leaves the driver
			// disconnected.
			Disconnect();
			try
			{
				// Parse errors from the entered or saved settings (Enum.Parse, Convert) are caught
				// here, and no port is opened.
				_port = network ? NetworkPort() : SerialPort();
			}
			catch (Exception ex)
			{
				Cursor.Current = Cursors.Default;
				MessageBox.Show("The connection settings are not valid: " + ex.Message, "Connection");
				return;
			}
			// A return of 0 is treated as failure; the message names the address text for a
			// network port and the port name otherwise.
			if (_port.OpenPort() == 0)
			{
				Cursor.Current = Cursors.Default;
				MessageBox.Show("Could not open " + (network ? _port.NetAddress.AddressString : _port.PortName) + ".", "Connection");
				UpdateStatus();
				return;
			}
			_driver.SetCommPort(_port);
			_deviceSelection.isIP = network;
			_deviceSelection.InitForm(Left, Top);
			// isIP is set before InitForm and InitThread run; ShowDialog blocks until that dialog
			// closes, and only then is _connected checked.
			_deviceSelection.InitThread();
			_deviceSelection.ShowDialog();
			UpdateStatus();
			if (_driver._connected)
				Close();
		}

		/// <summary>
		/// A serial port with this session's settings (the settings dialog's, when OK was pressed
		/// without the defaults box), else the saved ones, else the first port with the dialog's
		/// defaults. A rate of "0" means auto-detect.
		/// </summary>
		private WxCommPort SerialPort()
		{
			SettingsStruct s = _serialSettings._dynamicSettings;
			// An empty port name means this session has no settings, so every field is reloaded
			// from the registry, replacing what s held.
			if (s.portNum == "")
			{
				BaseRegistry registry = new BaseRegistry(_fullFramework);
				string key = "Software\\OBDELIN\\Click\\Serial";
				s.portNum = registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "Port");
				s.baudrate = registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "Baud");
				s.parity = registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "Parity");
				s.stopBits = registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "StopBits");
				s.flowCtrl = registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "FlowControl");
				s.targetNet = registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "TargetNet");
				s.timeout = SavedNumber(registry, key, "Timeout");
				s.dataBits = SavedNumber(registry, key, "DataBits");
				s.bufferSz = SavedNumber(registry, key, "BufferSize");
			}
			// Still empty means nothing was saved: the first listed port is used with a 1024-byte
			// buffer, while the other fields keep what the registry returned.
			if (s.portNum == "")
			{
				s.portNum = _serialSettings._firstPort;
				s.bufferSz = "1024";
			}
			WxCommPort port = new WxCommPort();
			port.PortName = s.portNum;
			// Example: "bps19200" becomes "19200" and is cast to Baud; "" or "0" turns on
			// auto-baud and opens at 9600.
			string baud = s.baudrate.Replace("bps", "").Trim();
			_driver._autobaud = (baud == "" || baud == "0");
			port.PortBaud = _driver._autobaud ? Baud.bps9600 : (Baud)Convert.ToUInt32(baud);
			// An empty string leaves WxCommPort's own default; names are matched
			// case-insensitively.
			if (s.parity != "")
				port.PortParity = (Parity)Enum.Parse(typeof(Parity), s.parity, true);
			if (s.stopBits != "")
				port.PortStopBits = (StopBits)Enum.Parse(typeof(StopBits), s.stopBits, true);
			if (s.flowCtrl != "")
				port.PortFlow = (Handshake)Enum.Parse(typeof(Handshake), s.flowCtrl, true);
			if (s.targetNet != "")
				port.TargetNet = (TargetNetwork)Enum.Parse(typeof(TargetNetwork), s.targetNet, true);
			if (s.dataBits != "")
				port.PortByteSize = Convert.ToByte(s.dataBits);
			if (s.timeout != "")
				port.RxTimeout = Convert.ToInt32(s.timeout);
			if (s.bufferSz != "")
				port.RxBufSize = Convert.ToUInt32(s.bufferSz);
			return port;
		}

		/// <summary>
		/// A network port to the Address, Port and Timeout saved from the command line.
		/// </summary>
		private WxCommPort NetworkPort()
		{
			BaseRegistry registry = new BaseRegistry(_fullFramework);
			string key = "Software\\OBDELIN\\Click\\IP";
			WxCommPort port = new WxCommPort();
			port.PortType = CommType.network;
			port.NetAddress = new WxCommunication.NetworkComm.IPAddress(registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "Address"));
			// PortNumber parses the text with Convert.ToInt32, so a non-numeric port throws here
			// and Connect reports it.
			port.PortNum = new PortNumber(registry.GetString(BaseRegistry.HKEY_CURRENT_USER, key, "Port"));
			string timeout = SavedNumber(registry, key, "Timeout");
			if (timeout != "")
				port.RxTimeout = Convert.ToInt32(timeout);
			return port;
		}

		/// <summary>
		/// A number saved in the registry, as text; "" when there is none.
		/// </summary>
		private static string SavedNumber(BaseRegistry registry, string key, string name)
		{
			int number = registry.GetInt(BaseRegistry.HKEY_CURRENT_USER, key, name);
			// GetInt's -1 is taken as "not saved"; e.g. 500 becomes "500", so callers only need to
			// test for "".
			return number == -1 ? "" : number.ToString();
		}
	}
}
