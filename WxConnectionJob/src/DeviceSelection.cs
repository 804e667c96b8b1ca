/*
 * Shows a dialog that lists the devices found by a ClickDriver.Driver search thread and connects
 * to the one the user picks. The constructor subscribes to the driver's events. DriverData adds
 * each reported device as a row, and DriverInfo shows progress in the title. KillThreadResponse
 * runs once the search thread has paused. Select, Restart and closing the dialog each set the
 * driver's _pauseThread. The pause response then uses _restartFlag and _okPressed to decide
 * whether to connect, let a restart go on, or close. The selected row index is used directly as an
 * index into the driver's device collection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClickDriver;
using System.Threading;

namespace WxConnectionJob
{

	public class DeviceSelection : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button _okBtn;
		public  System.Windows.Forms.ListBox _deviceList;
		private System.Windows.Forms.Label _idLbl;
		private System.Windows.Forms.Label _clickLbl;
		private System.Windows.Forms.Label _descriptionLbl;
		private ClickDriver.Driver _driver;
		private System.Windows.Forms.Button _restartButton;
		/// <summary>
		/// Set by the Restart click and cleared by KillThreadResponse; the Restart handler polls it
		/// until it clears.
		/// </summary>
		private bool _restartFlag = false;
		private bool FullFramework;
		private SerialSettingsForm _serial;
		private int X;
		private int Y;
		public bool isIP = false;
		/// <summary>
		/// Set by Select and reset when the dialog closes; tells KillThreadResponse whether a pause
		/// means connect or just close.
		/// </summary>
		private bool _okPressed;


		public DeviceSelection(ref ClickDriver.Driver driver, bool fullframework, SerialSettingsForm serial)
		{
			_driver = driver;
			_serial = serial;
			FullFramework = fullframework;
			// InitializeComponent must run before the colour settings below, because it creates
			// the buttons.
			InitializeComponent();
			_okPressed = false;
			Cursor.Current = Cursors.Default;
			_driver.DriverEvent			  += new ClickDriver.Driver.DriverEventHandler(DriverData);
			_driver.ThreadKillResponseEvent += new ClickDriver.Driver.ThreadKillResponseHandler(KillThreadResponse);
			_driver.DriverInfo				+= new ClickDriver.Driver.DriverInfoHandler(DriverInfo);
			_serial.BaudRateChangedEvent += new WxConnectionJob.SerialSettingsForm.BaudRateChangedResponseHandler(BaudRateChangedEvent);
			if (FullFramework) // if full framework
			{
				_okBtn.BackColor = Color.White;
				_okBtn.ForeColor = Color.Black;
				_restartButton.BackColor = Color.White;
				_restartButton.ForeColor = Color.Black;
			}
			_restartButton.Enabled = false;
		}

		public void InitForm(int x, int y)
		{
			X = x;
			Y = y;
			if (FullFramework)
				Location = new Point(X,Y);
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this._okBtn = new System.Windows.Forms.Button();
			this._deviceList = new System.Windows.Forms.ListBox();
			this._idLbl = new System.Windows.Forms.Label();
			this._clickLbl = new System.Windows.Forms.Label();
			this._descriptionLbl = new System.Windows.Forms.Label();
			this._restartButton = new System.Windows.Forms.Button();
			this._okBtn.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._okBtn.Location = new System.Drawing.Point(40, 230);
			this._okBtn.Size = new System.Drawing.Size(68, 22);
			this._okBtn.Text = "Select";
			this._okBtn.Click += new System.EventHandler(this._okBtn_Click);
			this._deviceList.Font = new System.Drawing.Font("Courier New", 9f, System.Drawing.FontStyle.Regular);
			this._deviceList.Location = new System.Drawing.Point(8, 24);
			this._deviceList.Size = new System.Drawing.Size(214, 197);
			this._idLbl.ForeColor = System.Drawing.Color.White;
			this._idLbl.Location = new System.Drawing.Point(20, 8);
			this._idLbl.Size = new System.Drawing.Size(18, 16);
			this._idLbl.Text = "ID";
			this._clickLbl.ForeColor = System.Drawing.Color.White;
			this._clickLbl.Location = new System.Drawing.Point(56, 8);
			this._clickLbl.Size = new System.Drawing.Size(30, 16);
			this._clickLbl.Text = "Click";
			this._descriptionLbl.ForeColor = System.Drawing.Color.White;
			this._descriptionLbl.Location = new System.Drawing.Point(98, 8);
			this._descriptionLbl.Size = new System.Drawing.Size(70, 16);
			this._descriptionLbl.Text = "Description";
			this._restartButton.Enabled = false;
			this._restartButton.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._restartButton.Location = new System.Drawing.Point(136, 230);
			this._restartButton.Size = new System.Drawing.Size(68, 22);
			this._restartButton.Text = "Restart";
			this._restartButton.Click += new System.EventHandler(this._restartButton_Click);
			this.BackColor = System.Drawing.Color.MediumBlue;
			this.ClientSize = new System.Drawing.Size(232, 293);
			this.Controls.Add(this._restartButton);
			this.Controls.Add(this._descriptionLbl);
			this.Controls.Add(this._clickLbl);
			this.Controls.Add(this._idLbl);
			this.Controls.Add(this._deviceList);
			this.Controls.Add(this._okBtn);
			this.Text = "Select Device";
			this.Resize += new System.EventHandler(this.DeviceSelection_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.DeviceSelection_Closing);
			this.Load += new System.EventHandler(this.DeviceSelection_Load);
			this.Closed += new System.EventHandler(this.DeviceSelection_Closed);
		}

		/// <summary>
		/// Empties both the rows and the driver's collection together, so row positions keep
		/// matching collection indices.
		/// </summary>
		public void BaudRateChangedEvent(object sender, EventArgs e)
		{
			_deviceList.Items.Clear();
			_driver._devices.Clear();
		}

		private void DeviceSelection_Load(object sender, System.EventArgs e)
		{
			_windowClosed = true;
			// Load always uses the stored X and Y, so InitForm must be called before the dialog is
			// shown for this to take effect.
			Location = new Point(X,Y);
			BackColor = Color.FromArgb(42,104,37);
		}

		/// <summary>
		/// The threadCount guard starts the driver thread only when the count is zero. The rows are
		/// then refilled from devices already known, each formatted with a zero-padded ID; for
		/// example, ID 42 becomes "00042".
		/// </summary>
		public void InitThread()
		{

			_deviceList.Items.Clear();
			// With autobaud the known devices are dropped and the search starts fresh; otherwise
			// the earlier finds are listed again below.
			if (_driver._autobaud)
                _driver._devices.Clear();
			if (_driver.threadCount == 0)
			{
				_driver.StartThread();
				_driver.threadCount++;
			}
			_driver.startThread = true;
			for (int i=0;i<_driver._devices.DeviceCount;i++)
			{
                DeviceInfo dev = _driver._devices.Get(i);
                if (!_deviceList.Items.Contains(dev.ID.ToString().PadLeft(5, '0') + " " + dev.Click + "  " + dev.Desc))
                    _deviceList.Items.Add(dev.ID.ToString().PadLeft(5, '0') + " " + dev.Click + "  " + dev.Desc);
			}
		}

		public delegate void ThreadKillHandler(object sender, EventArgs e);
		public event ThreadKillHandler ThreadKillEvent;

		protected virtual void OnThreadKillEvent( EventArgs e)
		{
			if (ThreadKillEvent != null)
				ThreadKillEvent(this,e);
		}

		public void DriverData(object sender, DriverEventArgs e)
		{
			// For example, ID 7, module 3 and description "Sensor" give "00007 3  Sensor"; a row
			// already present is not added twice.
			string device = e.ID.ToString().PadLeft(5, '0') + " " + e.Module + "  " + e.Desc;
			if (!_deviceList.Items.Contains(device))
				_deviceList.Items.Add(device);
		}

		public void DriverInfo(object sender, DriverInfoArgs e)
		{
			// Restart becomes available only once the reported baud text does not contain "Push".
			if (e.Baud.IndexOf("Push") == -1)
				_restartButton.Enabled = true;

			// A pass count of -1 means Baud carries a message that is shown as is; IP connections
			// omit the baud from the title.
			if (e.Passes == -1)
				this.Text = e.Baud;
			else
				this.Text = (isIP) ? "Passes: " + e.Passes : "Passes: " + e.Passes + " Baud: " + e.Baud;
			Thread.Sleep(10);      
        }

		/// <summary>
		/// Runs after the search thread reports it has paused; _restartFlag and _okPressed decide
		/// whether this was a restart, a Select or a close. A restart only clears the flag on the
		/// search thread, since the UI thread waits on it; the rest is handed to the UI thread
		/// while the dialog is shown.
		/// </summary>
		public 
			void KillThreadResponse(object sender, EventArgs e){
			if (!_restartFlag && InvokeRequired && IsHandleCreated)
			{
				BeginInvoke(new ClickDriver.Driver.ThreadKillResponseHandler(KillThreadResponse), new object[] { sender, e });
				return;
			}
			if (!_restartFlag)
			{
				if (!_okPressed)
				{
					// Without Select, a stop of the search simply closes the dialog, unless it is
					// closed already: Close then disposes it, and the next Connect cannot show it.
					if (Visible)
						Close();
					return;
				}
							   
				_restartFlag = false;
				if (_deviceList.SelectedIndex != -1)
				{
						// The chosen device's ID, subnet and module are copied to the driver
						// before its protocol is queried.
						DeviceInfo device = _driver._devices.Get(_deviceList.SelectedIndex);
						_driver.destID = device.ID;
						_driver.destSubnet = device.Subnet;
						_driver.SetModuleNumber(device.Click);
					if (!_driver.GetDeviceProtocol(true,true))
					{
						_driver._connected = false;
						_driver.heartbeatTimer.Enabled = false;
						Close();
						return;
					}
					// Answering No skips the upgrade and still goes on to mark the connection as
					// made.
					if (_driver.CheckUpgrade())
					{
						DialogResult dr = DialogResult.Yes;
						dr = MessageBox.Show("Upgrade needed.  Do you wish to upgrade now?","Upgrade",
							MessageBoxButtons.YesNo , MessageBoxIcon.Question , MessageBoxDefaultButton.Button1);
						if (dr == DialogResult.Yes)
						{
							if (!_driver.UpgradeClickDevice())
						{
							_driver._connected = false;
							_driver.heartbeatTimer.Enabled = false;
							Close();
							return;
						}
						}
					}
					// Only this path leaves the driver connected with the heartbeat running.
					_driver._connected = true;
					_driver.heartbeatTimer.Enabled = true;
					Close();
				}else
					Close();
			}
			// Clearing the flag here releases the Restart handler's wait loop.
			_restartFlag = false;
		}

		private bool _windowClosed = false;

		/// <summary>
		/// With no row selected the search is not paused, so the dialog stays open for another
		/// choice. Otherwise the pause leads KillThreadResponse to connect.
		/// </summary>
		private void _okBtn_Click(object sender, System.EventArgs e)
		{
			_windowClosed = false;
			this._okPressed = true;
			if (_deviceList.SelectedIndex == -1)
			{
				MessageBox.Show("No device selected.","");
				_driver._connected = false;
				_driver.heartbeatTimer.Enabled = false;
			}
			else
			{
				_driver._connected = false;
				_driver.heartbeatTimer.Enabled = false;
				this.Text = "Establishing Connection";
				_driver._pauseThread = true;
			}
		}

		private void _cancelBtn_Click(object sender, System.EventArgs e)
		{
			_driver._pauseThread = true;
		}

		/// <summary>
		/// Resetting _okPressed means a pause after closing is not taken as a Select on the next
		/// showing.
		/// </summary>
		private void DeviceSelection_Closed(object sender, System.EventArgs e)
		{
			this._okPressed = false;
			_driver._pauseThread = true;
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Blocks the UI thread, checking every 500 ms, until the search thread's pause response
		/// clears _restartFlag. It then empties the list and rescans the same way InitThread does.
		/// </summary>
		private void _restartButton_Click(object sender, System.EventArgs e)
		{
			_restartButton.Enabled = false;
			Cursor.Current = Cursors.WaitCursor;
			_restartFlag = true;
			_driver._pauseThread = true;
			while (_restartFlag)
				Thread.Sleep(500);

			_deviceList.Items.Clear();
			_driver._devices.Clear();
			if (_driver.threadCount == 0)
			{
				_driver.StartThread();
				_driver.threadCount++;
			}
			_driver.startThread = true;
			for (int i=0;i<_driver._devices.DeviceCount;i++)
			{
                DeviceInfo dev = _driver._devices.Get(i);
                if (!_deviceList.Items.Contains(dev.ID.ToString().PadLeft(5, '0') + " " + dev.Click + "  " + dev.Desc))
                    _deviceList.Items.Add(dev.ID.ToString().PadLeft(5, '0') + " " + dev.Click + "  " + dev.Desc);
			}
			Cursor.Current = Cursors.Default;
		}

		private void DeviceSelection_Resize(object sender, System.EventArgs e)
		{
			// Size is clamped to the designer minimum. For example, a height of 400 puts the
			// buttons at 335 and makes the list 302 high.
			if (Width > 246)
                _deviceList.Width = Width - 22;
			else
                _deviceList.Width = 224;
			if (Height > 295)
			{
                _okBtn.Top = Height - 65;
				_restartButton.Top = Height - 65;
                _deviceList.Height = Height - 98;
			}
			else
			{
                _okBtn.Top = 230;
				_restartButton.Top = 230;
                _deviceList.Height = 197;
			}
		}

		private void DeviceSelection_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing is refused while the driver reports its progress bar open.
			if (_driver.ProgressBarOpen)
				e.Cancel = true;
		}

	}
}
