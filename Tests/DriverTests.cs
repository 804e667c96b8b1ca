/*
 * Tests the driver directly and provides the helpers that ConnectionJobTests reuses. TwoDevices
 * starts a bus with device 42 (module 3, Shipped firmware) and device 7 (module 5, Older
 * firmware), each carrying the settings Threshold 50 and Mode count. NetworkPort opens a TCP port
 * to that bus. Connected fills in the driver state without running a search, and then marks the
 * driver connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClickDriver;
using WxCommunication;
using WxCommunication.NetworkComm;
using WxCommunication.SerialComm;
using Xunit;

namespace Tests
{
	public class DriverTests
	{
		/// <summary>
		/// Older differs from Shipped only in its second field, so device 7 starts out needing an
		/// upgrade.
		/// </summary>
		public const string Shipped = "3.12.4.7.2.1";
		public const string Older = "3.11.4.7.2.1";

		internal static Bus TwoDevices(string port)
		{
			return new Bus(port, Bus.Device(42, 3, "North", Shipped), Bus.Device(7, 5, "South", Older));
		}

		internal static WxCommPort NetworkPort(Bus bus)
		{
			WxCommPort port = new WxCommPort();
			port.PortType = CommType.network;
			port.NetAddress = new WxCommunication.NetworkComm.IPAddress("127.0.0.1");
			port.PortNum = new PortNumber(bus.TcpPort.ToString());
			port.RxTimeout = 300;
			// OpenPort returns 1 on success, and the test fails at this point otherwise.
			Assert.Equal(1, port.OpenPort());
			return port;
		}

		/// <summary>
		/// The driver connected to one device, as DeviceSelection connects it.
		/// </summary>
		internal static Driver Connected(Bus bus, int id, int module)
		{
			Driver driver = new Driver(true, "");
			driver.SetCommPort(NetworkPort(bus));
			driver.destID = id;
			driver.destSubnet = 1;
			driver.SetModuleNumber(module);
			// Reading the device's protocol has to succeed before the driver is marked connected
			// by hand.
			Assert.True(driver.GetDeviceProtocol(true, true));
			driver._connected = true;
			return driver;
		}

		[Fact]
		public void SearchFindsEveryDeviceAtEachRateAndAnswersAPause()
		{
			using (Bus bus = TwoDevices("COM6"))
			{
				Driver driver = new Driver(true, "");
				// The serial port reaches the bus on COM6, with a 200 ms receive timeout.
				WxCommPort port = new WxCommPort();
				port.PortName = "COM6";
				port.RxTimeout = 200;
				Assert.Equal(1, port.OpenPort());
				driver.SetCommPort(port);
				List<DriverEventArgs> found = new List<DriverEventArgs>();
				List<string> rates = new List<string>();
				ManualResetEvent paused = new ManualResetEvent(false);
				// The events are raised from the search thread, so the lists are locked for each
				// add and each read.
				driver.DriverEvent += delegate(object sender, DriverEventArgs e) { lock (found) found.Add(e); };
				driver.DriverInfo += delegate(object sender, DriverInfoArgs e) { lock (rates) rates.Add(e.Passes + " " + e.Baud); };
				driver.ThreadKillResponseEvent += delegate { paused.Set(); };

				// With autobaud on, each pass changes the rate: 300, then 600, then 1200.
				driver._autobaud = true;
				driver.StartThread();
				// StartThread alone does not search; the search begins once startThread is set.
				driver.startThread = true;
				Assert.True(Ui.PumpUntil(() => { lock (rates) return rates.Count >= 3; }, 10000));
				// The pause request is answered with ThreadKillResponseEvent and clears
				// startThread.
				driver._pauseThread = true;
				Assert.True(paused.WaitOne(5000));
				Assert.False(driver.startThread);

				Assert.Equal(new[] { "1 300", "2 600", "3 1200" }, rates.Take(3));
				Assert.Equal(new[] { "42 3 North", "7 5 South" }, found.Select(e => e.ID + " " + e.Module + " " + e.Desc));
				Assert.Equal(2, driver._devices.DeviceCount);
				Assert.Equal(1, driver._devices.Get(1).Subnet);
				driver.CloseProgram();
				// CloseProgram also closes the port it was given.
				Assert.False(port.IsOpen);
			}
		}

		[Fact]
		public void ConnectedDeviceAnswersAndAnOlderFirmwareIsUpgraded()
		{
			using (Bus bus = TwoDevices("COM6"))
			{
				Driver driver = Connected(bus, 7, 5);
				Translator translator = new Translator(ref driver);
				Assert.Equal("Threshold=50", translator.Get("Threshold"));
				// Get returns "" for an unknown setting, and "Not Connected!" when _connected is
				// false.
				Assert.Equal("", translator.Get("Nothing"));
				driver._connected = false;
				Assert.Equal("Not Connected!", translator.Get("Threshold"));
				driver._connected = true;

				// CheckUpgrade is true while the device runs the Older firmware and false after
				// UpgradeClickDevice.
				Assert.True(driver.CheckUpgrade());
				Assert.True(driver.UpgradeClickDevice());
				Assert.False(driver.ProgressBarOpen);
				Assert.False(driver.CheckUpgrade());
				Assert.Equal("1:7 G Firmware=DSP: fw_" + Shipped + " FPGA: 0012", bus.Ask("1:7 G Firmware"));
				driver.CloseProgram();
			}
		}

		[Fact]
		public void AnAbsentDeviceDoesNotAnswer()
		{
			using (Bus bus = TwoDevices("COM6"))
			{
				Driver driver = Connected(bus, 42, 3);
				// No device answers to ID 99, so Get returns the timeout error text and
				// CheckUpgrade is false.
				driver.destID = 99;
				Assert.False(driver.GetDeviceProtocol(false, false));
				Assert.Equal("WXERR_NETWORKPORT_TIMEOUT", new Translator(ref driver).Get("Threshold"));
				Assert.False(driver.CheckUpgrade());
				driver.CloseProgram();
			}
		}

		[Fact]
		public void SetupFormWritesAChangedSettingToTheDevice()
		{
			using (Bus bus = TwoDevices("COM6"))
			{
				Driver driver = Connected(bus, 42, 3);
				// SelectDriver succeeds for module 3.
				Assert.True(driver.SelectDriver());
				driver.ConfigureDriver();
				Assert.True(driver.IsFormOpen());
				Form setup = Application.OpenForms.Cast<Form>().First(f => f is SetupForm);
				ListBox settings = Ui.Field<ListBox>(setup, "_settingsList");
				// The settings list fills in after the form opens, so the test pumps events until
				// both entries are there.
				Assert.True(Ui.PumpUntil(() => settings.Items.Count == 2, 5000));
				Assert.Equal(new object[] { "Threshold = 50", "Mode = count" }, settings.Items.Cast<object>());

				settings.SelectedIndex = 0;
				// Selecting an entry puts its value in the value box; Write updates both the list
				// and the device.
				Assert.Equal("50", Ui.Field<TextBox>(setup, "_valueTxt").Text);
				Ui.Field<TextBox>(setup, "_valueTxt").Text = "77";
				Ui.Field<Button>(setup, "_writeBtn").PerformClick();
				Assert.Equal("Threshold = 77", settings.Items[0]);
				Assert.Equal("Threshold=77", new Translator(ref driver).Get("Threshold"));

				driver.CloseProgram();
				Assert.False(driver.IsFormOpen());
			}
		}

		[Fact]
		public void SetupRefusesADeviceOfUnknownModule()
		{
			using (Bus bus = TwoDevices("COM6"))
			{
				// Module 0 makes SelectDriver fail, after one message box saying the module is not
				// known.
				Driver driver = Connected(bus, 42, 0);
				List<string> messages = new List<string>();
				using (Ui.Answer(f => { if (Ui.IsMessageBox(f)) { messages.Add(Ui.MessageText(f)); Ui.Press(f, "OK"); } }))
					Assert.False(driver.SelectDriver());
				Assert.Contains("not known", messages.Single());
				driver.CloseProgram();
			}
		}

		[Fact]
		public void HeartbeatDropsTheConnectionWhenTheDeviceFallsSilent()
		{
			Driver driver;
			using (Bus bus = TwoDevices("COM6"))
			{
				driver = Connected(bus, 42, 3);
				driver.heartbeatTimer.Interval = 200;
				driver.heartbeatTimer.Enabled = true;
				// Three heartbeat intervals pass while the bus still answers, and the driver stays
				// connected.
				Thread.Sleep(600);
				Assert.True(driver._connected);
			}
			// Once the bus is disposed, the heartbeat drops the connection and disables its own
			// timer.
			Assert.True(Ui.PumpUntil(() => !driver._connected, 5000));
			Assert.False(driver.heartbeatTimer.Enabled);
			driver.CloseProgram();
		}
	}
}
