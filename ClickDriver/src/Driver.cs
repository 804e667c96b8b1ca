using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WxCommunication;
using WxCommunication.SerialComm;

namespace ClickDriver
{
	/// <summary>
	/// Driver for a bus of Click devices, reached through the WxCommPort that the connection
	/// dialog opens and hands over with SetCommPort.
	///
	/// The wire: every request and every reply is one line of ASCII text ended by a carriage
	/// return. A request is "subnet:id command[ argument]", and "*:*" addresses every device. A
	/// device answers with its own "subnet:id", the command letter and the result:
	///   F                    find: every device answers "F module description"
	///   P                    protocol: "P version"
	///   I                    ping: "I"
	///   G name               get a value: "G name=value"
	///   S name=value         set a value: "S name=value", as the device now holds it
	///   L                    list the device's settings: "L name,name,..."
	///   W offset hex         a firmware packet of bytes in hex, at offset: "W offset"
	///   U version length     end of the firmware upload: "U version" once all length bytes came
	/// A device that cannot carry out a request answers "E reason".
	/// </summary>
	public class Driver
	{
		public delegate void DriverEventHandler(object sender, DriverEventArgs e);
		public delegate void DriverInfoHandler(object sender, DriverInfoArgs e);
		public delegate void ThreadKillResponseHandler(object sender, EventArgs e);

		/// <summary>
		/// Raised on the search thread for each device found.
		/// </summary>
		public event DriverEventHandler DriverEvent;
		/// <summary>
		/// Raised on the search thread after each pass; Passes of -1 carries a status message.
		/// </summary>
		public event DriverInfoHandler DriverInfo;
		/// <summary>
		/// Raised on the search thread once it has stopped searching for a _pauseThread request.
		/// </summary>
		public event ThreadKillResponseHandler ThreadKillResponseEvent;
		/// <summary>
		/// Raised by UploadFirmware, on the caller's thread: ready before the first packet, packets
		/// finished after the last, sensor reset once the device takes the end of the upload,
		/// finished when it then reports the new version, canceled otherwise.
		/// </summary>
		public event EventHandler UploadReady;
		public event EventHandler UploadPacketsFinished;
		public event EventHandler UploadSensorReset;
		public event EventHandler UploadFinished;
		public event EventHandler UploadCanceled;

		public DeviceList				_devices = new DeviceList();
		public int						threadCount;
		public volatile bool			startThread;
		public volatile bool			_pauseThread;
		public volatile bool			_killThread;
		public volatile bool			_autobaud;
		public volatile bool			_connected;
		/// <summary>
		/// Set to stop a running UploadFirmware after its current packet.
		/// </summary>
		public volatile bool			_cancelUpload;
		public int						destID;
		public int						destSubnet;
		public System.Timers.Timer		heartbeatTimer;
		public int						_formX;
		public int						_formY;
		public int						_progressBarLeft;
		public int						_progressBarTop;

		/// <summary>
		/// The rates the serial settings dialog offers, tried in turn when the rate is auto-detected.
		/// </summary>
		private static readonly Baud[] _rates = { Baud.bps300, Baud.bps600, Baud.bps1200, Baud.bps2400,
			Baud.bps4800, Baud.bps9600, Baud.bps19200, Baud.bps38400, Baud.bps57600, Baud.bps115200 };
		private const int		_packetSize = 128;
		private const string	_firmwarePrefix = "ClickDriver.fw_";

		private bool			_fullFramework;
		private string			_exePath;
		private WxCommPort		_port;
		private object			_portLock = new object();
		private Thread			_thread;
		private int				_module;
		private Icon			_homepageIcon;
		private Form			_progressForm;
		private ProgressBar		_progressBar;
		private SetupForm		_setupForm;

		public Driver(bool fullFramework, string exePath)
		{
			_fullFramework = fullFramework;
			_exePath = exePath;
			_homepageIcon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("ClickDriver.homepage.ico"));
			heartbeatTimer = new System.Timers.Timer(2000);
			heartbeatTimer.Elapsed += new System.Timers.ElapsedEventHandler(HeartbeatTick);
		}

		public Icon HomepageIcon
		{
			get { return _homepageIcon; }
		}

		public string HomepageString
		{
			get { return "Device Setup"; }
		}

		public bool ProgressBarOpen
		{
			get { return _progressForm != null; }
		}

		/// <summary>
		/// Takes the open port the driver talks through, closing the one it had. The wire's
		/// carriage return becomes the port's terminator; a network port takes it only when it
		/// opens, so an open one is opened again.
		/// </summary>
		public void SetCommPort(WxCommPort port)
		{
			lock (_portLock)
			{
				if (_port != null && _port != port && _port.IsOpen)
					_port.ClosePort();
				_port = port;
				_port.TxTerminator = (byte)'\r';
				_port.RxTerminator = (byte)'\r';
				if (_port.PortType == CommType.network && _port.IsOpen)
				{
					_port.ClosePort();
					_port.OpenPort();
				}
			}
		}

		public void StartThread()
		{
			_thread = new Thread(new ThreadStart(SearchThread));
			_thread.IsBackground = true;
			_thread.Start();
		}

		/// <summary>
		/// Searches while startThread is set: a pass at each rate (every offered rate with
		/// _autobaud, else the port's own), then the passes again.
		/// </summary>
		private void SearchThread()
		{
			int passes = 0;
			bool portReported = false;
			while (!_killThread)
			{
				if (_pauseThread)
				{
					_pauseThread = false;
					if (startThread)
					{
						startThread = false;
						passes = 0;
						if (ThreadKillResponseEvent != null)
							ThreadKillResponseEvent(this, EventArgs.Empty);
					}
					continue;
				}
				if (!startThread || _port == null || !_port.IsOpen)
				{
					if (startThread && !portReported && DriverInfo != null)
						DriverInfo(this, new DriverInfoArgs(-1, "Port not open"));
					portReported = startThread;
					Thread.Sleep(50);
					continue;
				}
				portReported = false;
				bool network = _port.PortType == CommType.network;
				Baud[] rates = (_autobaud && !network) ? _rates : new Baud[] { _port.PortBaud };
				for (int i = 0; i < rates.Length && startThread && !_pauseThread && !_killThread; i++)
				{
					if (!network)
						_port.PortBaud = rates[i];
					foreach (DeviceInfo device in FindDevices())
						if (DriverEvent != null)
							DriverEvent(this, new DriverEventArgs(device.ID, device.Click, device.Desc));
					passes++;
					if (DriverInfo != null)
						DriverInfo(this, new DriverInfoArgs(passes, network ? "" : ((uint)rates[i]).ToString()));
				}
			}
		}

		/// <summary>
		/// One pass: asks every device to answer and keeps the ones not yet known.
		/// </summary>
		private ArrayList FindDevices()
		{
			ArrayList found = new ArrayList();
			lock (_portLock)
			{
				_port.FlushRxBuffer();
				if (!SendLine("*:* F"))
					return found;
				string reply;
				while ((reply = ReceiveLine()) != null)
				{
					// "subnet:id F module description"
					string[] parts = reply.Split(new char[] {' '}, 4);
					string[] address = parts[0].Split(':');
					if (parts.Length < 3 || parts[1] != "F" || address.Length != 2)
						continue;
					DeviceInfo device = new DeviceInfo();
					try
					{
						device.Subnet = Convert.ToInt32(address[0]);
						device.ID = Convert.ToInt32(address[1]);
						device.Click = Convert.ToInt32(parts[2]);
					}
					catch (FormatException)
					{
						continue;
					}
					device.Desc = parts.Length > 3 ? parts[3] : "";
					if (_devices.Add(device))
						found.Add(device);
				}
			}
			return found;
		}

		private bool SendLine(string line)
		{
			byte[] data = Encoding.ASCII.GetBytes(line + "\r");
			return _port.Send(data, data.Length) > 0;
		}

		/// <summary>
		/// The next reply line without its carriage return, or null when none came in time.
		/// </summary>
		private string ReceiveLine()
		{
			byte[] buffer = new byte[2048];
			int count = _port.Receive(ref buffer, 0);
			if (count <= 0)
				return null;
			return Encoding.ASCII.GetString(buffer, 0, count).TrimEnd('\r');
		}

		/// <summary>
		/// Sends a request to the chosen device (destSubnet:destID) and returns its reply after
		/// the address, such as "G name=value", or null when it did not answer.
		/// </summary>
		internal string Request(string command)
		{
			lock (_portLock)
			{
				if (_port == null || !_port.IsOpen)
					return null;
				string address = destSubnet + ":" + destID + " ";
				_port.FlushRxBuffer();
				if (!SendLine(address + command))
					return null;
				string reply;
				while ((reply = ReceiveLine()) != null)
					if (reply.StartsWith(address))
						return reply.Substring(address.Length);
				return null;
			}
		}

		/// <summary>
		/// The port's last error, which tells why a request got no reply.
		/// </summary>
		internal WxError LastError
		{
			get
			{
				if (_port == null)
					return WxError.WXERR_INVALID;
				return _port.LastError;
			}
		}

		public void SetModuleNumber(int module)
		{
			_module = module;
		}

		/// <summary>
		/// Asks the chosen device for its protocol; false when it does not answer (after a second
		/// try with retry), said in a message box with reportFailure.
		/// </summary>
		public bool GetDeviceProtocol(bool retry, bool reportFailure)
		{
			string reply = Request("P");
			if (reply == null && retry)
				reply = Request("P");
			if (reply != null && reply.StartsWith("P "))
				return true;
			if (reportFailure)
				MessageBox.Show("Device " + destID + " does not answer.", "No Answer");
			return false;
		}

		private void HeartbeatTick(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (_connected && Request("I") == null)
			{
				_connected = false;
				heartbeatTimer.Enabled = false;
			}
		}

		/// <summary>
		/// The version in the name of the shipped firmware image, such as "3.12.4.7.2.1".
		/// </summary>
		private string FirmwareResource(out string version)
		{
			version = null;
			foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
				if (name.StartsWith(_firmwarePrefix))
				{
					version = ImageVersion(name);
					return name;
				}
			return null;
		}

		/// <summary>
		/// The version in a firmware image's name, after its last '_' and before its extension.
		/// </summary>
		private static string ImageVersion(string name)
		{
			string version = Path.GetFileNameWithoutExtension(name);
			return version.Substring(version.LastIndexOf('_') + 1);
		}

		/// <summary>
		/// The device's firmware version, from its "Firmware" value "DSP: fw_version FPGA: nnnn".
		/// </summary>
		private string DeviceFirmwareVersion()
		{
			string reply = Request("G Firmware");
			if (reply == null || reply.IndexOf("fw_") < 0)
				return null;
			string version = reply.Substring(reply.IndexOf("fw_") + 3);
			int end = version.IndexOf(' ');
			return end < 0 ? version : version.Substring(0, end);
		}

		private static int CompareVersions(string a, string b)
		{
			string[] x = a.Split('.');
			string[] y = b.Split('.');
			for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
			{
				int left = i < x.Length ? Convert.ToInt32(x[i]) : 0;
				int right = i < y.Length ? Convert.ToInt32(y[i]) : 0;
				if (left != right)
					return left.CompareTo(right);
			}
			return 0;
		}

		/// <summary>
		/// True when the chosen device's firmware is older than the image the driver ships.
		/// </summary>
		public bool CheckUpgrade()
		{
			string shipped;
			FirmwareResource(out shipped);
			string device = DeviceFirmwareVersion();
			if (shipped == null || device == null)
				return false;
			try
			{
				return CompareVersions(device, shipped) < 0;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		/// <summary>
		/// Sends the shipped firmware image to the chosen device, with a progress bar; true when
		/// the device then reports the new version.
		/// </summary>
		public bool UpgradeClickDevice()
		{
			string version;
			string name = FirmwareResource(out version);
			if (name == null)
				return false;
			OpenProgressBar();
			try
			{
				return UploadFirmware(Assembly.GetExecutingAssembly().GetManifestResourceStream(name), name, _progressBar);
			}
			finally
			{
				CloseProgressBar();
			}
		}

		/// <summary>
		/// Sends a firmware image, whose version is in its name after the last '_', to the chosen
		/// device in packets, moving bar from 0 to 100, and ends the upload with that version;
		/// true when the device then reports it. Raises the upload events on the way.
		/// </summary>
		public bool UploadFirmware(Stream stream, string name, ProgressBar bar)
		{
			string version = ImageVersion(name);
			byte[] image = new byte[stream.Length];
			using (stream)
				stream.Read(image, 0, image.Length);
			_cancelUpload = false;
			Raise(UploadReady, false);
			for (int offset = 0; offset < image.Length; offset += _packetSize)
			{
				int count = Math.Min(_packetSize, image.Length - offset);
				string hex = BitConverter.ToString(image, offset, count).Replace("-", "");
				if (Request("W " + offset + " " + hex) != "W " + offset)
					return Raise(UploadCanceled, false);
				bar.Value = (offset + count) * 100 / image.Length;
				bar.Refresh();
				Application.DoEvents();
				if (_cancelUpload)
					return Raise(UploadCanceled, false);
			}
			Raise(UploadPacketsFinished, false);
			string reply = Request("U " + version + " " + image.Length);
			if (reply == null || !reply.StartsWith("U "))
				return Raise(UploadCanceled, false);
			Raise(UploadSensorReset, false);
			if (DeviceFirmwareVersion() != version)
				return Raise(UploadCanceled, false);
			return Raise(UploadFinished, true);
		}

		/// <summary>
		/// Raises one of the upload events and returns result.
		/// </summary>
		private bool Raise(EventHandler uploadEvent, bool result)
		{
			if (uploadEvent != null)
				uploadEvent(this, EventArgs.Empty);
			Application.DoEvents();
			return result;
		}

		private void OpenProgressBar()
		{
			_progressForm = new Form();
			_progressForm.Text = "Upgrading firmware";
			_progressForm.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			_progressForm.StartPosition = FormStartPosition.Manual;
			_progressForm.Location = new Point(_progressBarLeft, _progressBarTop);
			_progressForm.ClientSize = new Size(224, 36);
			_progressBar = new ProgressBar();
			_progressBar.Location = new Point(8, 8);
			_progressBar.Size = new Size(208, 20);
			_progressForm.Controls.Add(_progressBar);
			_progressForm.Show();
			Application.DoEvents();
		}

		private void CloseProgressBar()
		{
			_progressForm.Close();
			_progressForm.Dispose();
			_progressForm = null;
		}

		/// <summary>
		/// Called each second from the home page: a setup form left open when the device is lost
		/// is closed, so no stale values are edited.
		/// </summary>
		public void HomepageMaintenance(ref bool suspend)
		{
			if (!_connected && IsFormOpen())
				_setupForm.Close();
		}

		public bool IsFormOpen()
		{
			return _setupForm != null && !_setupForm.IsDisposed && _setupForm.Visible;
		}

		/// <summary>
		/// True when a connected device of known module is chosen; otherwise says why.
		/// </summary>
		public bool SelectDriver()
		{
			if (!_connected)
			{
				MessageBox.Show("No device is connected.", "Device Setup");
				return false;
			}
			if (_module <= 0)
			{
				MessageBox.Show("The module of device " + destID + " is not known.", "Device Setup");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Opens the setup form of the connected device at _formX, _formY.
		/// </summary>
		public void ConfigureDriver()
		{
			_setupForm = new SetupForm(this);
			_setupForm.Location = new Point(_formX, _formY);
			_setupForm.Show();
		}

		/// <summary>
		/// Ends the search thread and the heartbeat, closes the setup form and the port.
		/// </summary>
		public void CloseProgram()
		{
			_killThread = true;
			if (_thread != null)
				_thread.Join(2000);
			heartbeatTimer.Enabled = false;
			if (IsFormOpen())
				_setupForm.Close();
			lock (_portLock)
				if (_port != null && _port.IsOpen)
					_port.ClosePort();
		}
	}

	/// <summary>
	/// The devices a search found, in the order found.
	/// </summary>
	public class DeviceList
	{
		private ArrayList _list = new ArrayList();

		public int DeviceCount
		{
			get { lock (_list) return _list.Count; }
		}

		public DeviceInfo Get(int index)
		{
			lock (_list) return (DeviceInfo)_list[index];
		}

		public void Clear()
		{
			lock (_list) _list.Clear();
		}

		/// <summary>
		/// Adds a device not yet listed (by subnet and ID); false when it was.
		/// </summary>
		internal bool Add(DeviceInfo device)
		{
			lock (_list)
			{
				foreach (DeviceInfo known in _list)
					if (known.ID == device.ID && known.Subnet == device.Subnet)
						return false;
				_list.Add(device);
				return true;
			}
		}
	}

	public class DeviceInfo
	{
		public int		ID;
		public int		Subnet;
		/// <summary>
		/// The device's module number.
		/// </summary>
		public int		Click;
		public string	Desc;
	}

	public class DriverEventArgs : EventArgs
	{
		public int		ID;
		public int		Module;
		public string	Desc;

		public DriverEventArgs(int id, int module, string desc)
		{
			ID = id;
			Module = module;
			Desc = desc;
		}
	}

	public class DriverInfoArgs : EventArgs
	{
		public int		Passes;
		public string	Baud;

		public DriverInfoArgs(int passes, string baud)
		{
			Passes = passes;
			Baud = baud;
		}
	}

	/// <summary>
	/// Reads named values of the connected device.
	/// </summary>
	public class Translator
	{
		private Driver _driver;

		public Translator(ref Driver driver)
		{
			_driver = driver;
		}

		/// <summary>
		/// "name=value"; "Not Connected!" without a connection, the WXERR_ name of the port's
		/// error when the device did not answer, and "" when it refused.
		/// </summary>
		public string Get(string name)
		{
			if (!_driver._connected)
				return "Not Connected!";
			string reply = _driver.Request("G " + name);
			if (reply == null)
				return _driver.LastError.ToString();
			if (!reply.StartsWith("G "))
				return "";
			return reply.Substring(2);
		}
	}
}
