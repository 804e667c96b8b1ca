/*
 * Exercises the connection workflow of the WxConnectionJob forms against the two-device bus from
 * DriverTests.TwoDevices and the file-backed registry. It covers the serial settings dialog, the
 * connection job started from the command line and from its dialog, the device selection search,
 * and the firmware compatibility and upload dialogs. Calls that open modal dialogs run inside
 * Ui.Answer, whose timer hands every visible form to the test's handler while the call blocks. The
 * registry persists between tests, so tests that read the serial key first clear it with
 * Env.ClearKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ClickDriver;
using WxConnectionJob;
using Xunit;

namespace Tests
{
	public class ConnectionJobTests
	{
		/// <summary>
		/// Root key that every BaseRegistry call in these tests reads or writes under.
		/// </summary>
		const uint HKCU = BaseRegistry.HKEY_CURRENT_USER;
		/// <summary>
		/// SerialSettingsForm saves its defaults here and loads them when built, as the third
		/// dialog in the first test shows.
		/// </summary>
		const string SerialKey = @"Software\OBDELIN\Click\Serial";

		static string[] Items(ComboBox box)
		{
			// Converts items to their display text, so assertions compare strings rather than item
			// objects.
			return box.Items.Cast<object>().Select(i => i.ToString()).ToArray();
		}

		[Fact]
		public void SettingsDialogListsTheMappedPortsAndKeepsTheChoices()
		{
			Env.SeedSerialComm("COM11", "COM3:", "LPT1");
			Env.ClearKey(SerialKey);
			BaseRegistry registry = new BaseRegistry(true);

			SerialSettingsForm session = new SerialSettingsForm(0, 0, true);
			Assert.Equal(new[] { "COM3", "COM11" }, Items(Ui.Field<ComboBox>(session, "_comPortCBox")));
			Assert.Equal("COM3", session._firstPort);
			Ui.Field<ComboBox>(session, "_baudCBox").SelectedItem = "19200 bps";
			Ui.Field<ComboBox>(session, "_targetCBox").SelectedItem = "Single Node";
			TextBox timeout = Ui.Field<TextBox>(session, "_timeoutTxt");
			// The timeout box keeps only digits, so "3x00" becomes "300".
			timeout.Text = "3x00";
			Assert.Equal("300", timeout.Text);
			// An emptied box takes its default.
			timeout.Text = "";
			// The buffer size box filters the same way, so it yields "2048".
			Ui.Field<TextBox>(session, "_bufferSzTxt").Text = "2x048";
			// OK is invoked by reflection with a null sender, without the form ever being shown.
			Ui.Call(session, "OkBtnClick", null, EventArgs.Empty);
			Assert.Equal("COM3", session._dynamicSettings.portNum);
			Assert.Equal("19200", session._dynamicSettings.baudrate);
			// The emptied timeout box falls back to "500".
			Assert.Equal("500", session._dynamicSettings.timeout);
			Assert.Equal("2048", session._dynamicSettings.bufferSz);
			// The target choice "Single Node" is stored as "single".
			Assert.Equal("single", session._dynamicSettings.targetNet);
			// Without the default check, OK fills _dynamicSettings only and writes no Port value
			// to the registry.
			Assert.Equal("", registry.GetString(HKCU, SerialKey, "Port"));

			SerialSettingsForm defaults = new SerialSettingsForm(0, 0, true);
			Ui.Field<ComboBox>(defaults, "_comPortCBox").SelectedItem = "COM11";
			Ui.Field<ComboBox>(defaults, "_parityCBox").SelectedItem = "Even";
			Ui.Field<TextBox>(defaults, "_timeoutTxt").Text = "x250000";
			Ui.Field<CheckBox>(defaults, "_defaultCheck").Checked = true;
			Ui.Call(defaults, "OkBtnClick", null, EventArgs.Empty);
			// Saving as default writes to the registry and leaves the session's portNum empty.
			Assert.Equal("", defaults._dynamicSettings.portNum);
			Assert.Equal("COM11", registry.GetString(HKCU, SerialKey, "Port"));
			// The baud was never chosen, so "0" is saved; the next dialog shows that value as
			// "Auto-detect".
			Assert.Equal("0", registry.GetString(HKCU, SerialKey, "Baud"));
			// Parity is saved in lower case, while the list item is "Even".
			Assert.Equal("even", registry.GetString(HKCU, SerialKey, "Parity"));
			Assert.Equal(100000, registry.GetInt(HKCU, SerialKey, "Timeout"));

			// The next dialog starts from the saved choices.
			SerialSettingsForm next = new SerialSettingsForm(0, 0, true);
			Assert.Equal("COM11", Ui.Field<ComboBox>(next, "_comPortCBox").Text);
			Assert.Equal("Even", Ui.Field<ComboBox>(next, "_parityCBox").Text);
			Assert.Equal("Auto-detect", Ui.Field<ComboBox>(next, "_baudCBox").Text);
			Assert.Equal("100000", Ui.Field<TextBox>(next, "_timeoutTxt").Text);
		}

		[Fact]
		public void SettingsDialogRefusesAnEmptyPort()
		{
			// No ports are seeded, so the port list comes up empty.
			Env.SeedSerialComm();
			Env.ClearKey(SerialKey);
			SerialSettingsForm form = new SerialSettingsForm(0, 0, true);
			Assert.Empty(Ui.Field<ComboBox>(form, "_comPortCBox").Items);
			List<string> messages = new List<string>();
			// The handler records each message box's text and presses OK, so the modal box closes
			// and OkBtnClick returns.
			using (Ui.Answer(f => { if (Ui.IsMessageBox(f)) { messages.Add(Ui.MessageText(f)); Ui.Press(f, "OK"); } }))
				Ui.Call(form, "OkBtnClick", null, EventArgs.Empty);
			Assert.Contains("Please select a COM port.", messages.Single());
			// After the refusal, portNum stays empty.
			Assert.Equal("", form._dynamicSettings.portNum);
		}

		/// <summary>
		/// Picks the device of this ID in the device selection once the search listed it.
		/// </summary>
		static void SelectDevice(Form form, int id)
		{
			// Only a DeviceSelection with nothing selected yet is handled, so later timer ticks
			// neither reselect nor press OK twice.
			DeviceSelection selection = form as DeviceSelection;
			if (selection == null || selection._deviceList.SelectedIndex != -1)
				return;
			// Rows begin with the ID padded to five digits, so 42 matches a row starting "00042".
			string row = selection._deviceList.Items.Cast<string>().FirstOrDefault(r => r.StartsWith(id.ToString().PadLeft(5, '0')));
			// Until the search has listed the device there is no row, and the next tick tries
			// again.
			if (row == null)
				return;
			selection._deviceList.SelectedItem = row;
			Ui.Call(selection, "_okBtn_Click", null, EventArgs.Empty);
		}

		[Fact]
		public void ConnectionJobConnectsOverTheNetworkFromTheCommandLine()
		{
			using (Bus bus = DriverTests.TwoDevices("COM6"))
			{
				BaseRegistry registry = new BaseRegistry(true);
				// The job reads its network address, port and timeout from the IP key; the port is
				// the bus's own TCP port.
				registry.SetString(HKCU, @"Software\OBDELIN\Click\IP", "Address", "127.0.0.1");
				registry.SetString(HKCU, @"Software\OBDELIN\Click\IP", "Port", bus.TcpPort.ToString());
				registry.SetInt(HKCU, @"Software\OBDELIN\Click\IP", "Timeout", 300);
				Driver driver = new Driver(true, "");
				// With a last argument of 2, the job connects through the IP key's settings.
				ConnectionJob job = new ConnectionJob(0, 0, ref driver, 2);
				List<string> titles = new List<string>();
				using (Ui.Answer(f => { titles.Add(f.Text); SelectDevice(f, 42); }))
					job.ExecuteTheJob(0, 0);

				Assert.True(driver._connected);
				Assert.Equal(42, driver.destID);
				// Device 42 runs the Shipped firmware, so no compatibility dialog comes up.
				Assert.DoesNotContain("Firmware Compatibility", titles);
				bool suspend = false;
				// HomepageMaintenance refreshes HomepageString and the heartbeat from the upgrade
				// form's state. It is called again after each SuspendPing change below.
				job.HomepageMaintenance(ref suspend);
				// The device ID appears padded to five digits.
				Assert.Equal("Communication (Device 00042)", job.HomepageString);
				Assert.True(driver.heartbeatTimer.Enabled);
				// The compatibility dialog asks to suspend the monitoring, then to resume it.
				UpgradeForm upgrade = Ui.Field<UpgradeForm>(job, "_upgradeForm");
				upgrade.SuspendPing = true;
				job.HomepageMaintenance(ref suspend);
				Assert.Contains("monitor suspended", job.HomepageString);
				Assert.False(driver.heartbeatTimer.Enabled);
				upgrade.SuspendPing = false;
				job.HomepageMaintenance(ref suspend);
				Assert.True(driver.heartbeatTimer.Enabled);
				// The driver is closed before the job is killed.
				driver.CloseProgram();
				job.KillTheJob();
			}
		}

		[Fact]
		public void ConnectionDialogConnectsWithTheSavedSerialSettingsAndReportsOldFirmware()
		{
			using (Bus bus = DriverTests.TwoDevices("COM8"))
			{
				// COM8 is seeded so the serial dialog can list the bus's port.
				Env.SeedSerialComm("COM8");
				Env.ClearKey(SerialKey);
				BaseRegistry registry = new BaseRegistry(true);
				registry.SetString(HKCU, SerialKey, "Port", "COM8");
				registry.SetString(HKCU, SerialKey, "Baud", "9600 bps");
				registry.SetInt(HKCU, SerialKey, "Timeout", 300);
				Driver driver = new Driver(true, "");
				ConnectionJob job = new ConnectionJob(0, 0, ref driver, 0);
				bool connectPressed = false;
				List<string> answered = new List<string>();
				bool? compatible = null;
				using (Ui.Answer(f =>
				{
					// The flag makes Connect get pressed only once. BeginInvoke defers the click
					// until after this tick's handler returns, so the connect work does not run
					// inside the timer callback.
					if (f is SerialForm && !connectPressed)
					{
						connectPressed = true;
						f.BeginInvoke((MethodInvoker)delegate { Ui.Field<Button>(f, "_connectBtn").PerformClick(); });
					}
					// Device 7 runs the Older firmware, which brings up the upgrade prompt and the
					// compatibility dialog.
					SelectDevice(f, 7);
					// The search thread's stop is answered on the dialog's own thread, so the
					// prompt is too.
					if (Ui.IsMessageBox(f))
					{
						answered.Add(f.InvokeRequired ? "prompt off the UI thread" : f.Text);
						// Answering No declines the upgrade, so the compatibility dialog then
						// opens with the firmware unchanged.
						Ui.Press(f, "No");
					}
					if (f is UpgradeForm)
					{
						// Compatible is read before the form is closed.
						compatible = ((UpgradeForm)f).Compatible;
						f.Close();
					}
				}))
					job.ExecuteTheJob(0, 0);

				Assert.True(driver._connected);
				Assert.Equal(7, driver.destID);
				// Exactly one prompt, titled "Upgrade", came up on the UI thread.
				Assert.Equal(new[] { "Upgrade" }, answered);
				Assert.False(compatible);
				Assert.False(driver._autobaud);
				driver.CloseProgram();
				job.KillTheJob();
			}
		}

		[Fact]
		public void DeviceSelectionRestartsAndClearsWhenASerialSettingChanges()
		{
			Driver driver;
			// The settings form is passed to DeviceSelection, so that changing its baud later
			// reaches the running selection.
			SerialSettingsForm settings = new SerialSettingsForm(0, 0, true);
			DeviceSelection selection;
			using (Bus bus = DriverTests.TwoDevices("COM6"))
			{
				driver = new Driver(true, "");
				driver.SetCommPort(DriverTests.NetworkPort(bus));
				selection = new DeviceSelection(ref driver, true, settings);
				// isIP is set before InitThread, so the search runs over the network port.
				selection.isIP = true;
				selection.InitThread();
				// The title counts the search passes, and both devices are listed by the second
				// pass.
				Assert.True(Ui.PumpUntil(() => selection._deviceList.Items.Count == 2 && selection.Text.StartsWith("Passes: 2"), 10000));

				// Restart resets the pass count to 1 and lists the devices again.
				Ui.Call(selection, "_restartButton_Click", null, EventArgs.Empty);
				Assert.True(Ui.PumpUntil(() => selection.Text == "Passes: 1", 5000));
				Assert.True(Ui.PumpUntil(() => selection._deviceList.Items.Count == 2, 5000));
			}
			// Changing the baud after the bus is gone empties both the list and the driver's
			// device table.
			Ui.Field<ComboBox>(settings, "_baudCBox").SelectedItem = "9600 bps";
			Assert.Empty(selection._deviceList.Items);
			Assert.Equal(0, driver._devices.DeviceCount);
			// A search that stops while the dialog is not shown leaves it for the next Connect.
			driver._pauseThread = true;
			Assert.False(Ui.PumpUntil(() => selection.IsDisposed, 500));
			driver.CloseProgram();
		}

		[Fact]
		public void CompatibilityDialogComparesTheDeviceFirmwareWithTheShippedOne()
		{
			using (Bus bus = DriverTests.TwoDevices("COM6"))
			{
				Driver driver = DriverTests.Connected(bus, 42, 3);
				Translator translator = new Translator(ref driver);
				UpgradeForm form = new UpgradeForm(ref translator, true, ref driver);
				// InitForm reads the connected device's versions and compares them with the
				// shipped firmware.
				form.InitForm(0, 0);
				Assert.True(form.Compatible);
				Assert.Equal("12", Ui.Field<Label>(form, "_fpga1Lbl").Text);
				Assert.Equal("2.1", Ui.Field<Label>(form, "_hardware2Lbl").Text);

				// The device is switched to 7, which has the Older firmware. After Recheck,
				// _fpga1Lbl follows the device, changing from 12 to 11, while _fpga2Lbl keeps 12.
				driver.destID = 7;
				Ui.Call(form, "RecheckBtnClick", null, EventArgs.Empty);
				Assert.False(form.Compatible);
				Assert.Equal("11", Ui.Field<Label>(form, "_fpga1Lbl").Text);
				Assert.Equal("12", Ui.Field<Label>(form, "_fpga2Lbl").Text);
				// A dialog never shown disposes cleanly.
				new UpgradeForm(ref translator, true, ref driver).Dispose();
				driver.CloseProgram();
			}
		}

		[Fact]
		public void InstallUploadsTheShippedFirmwareUnlessCanceled()
		{
			using (Bus bus = DriverTests.TwoDevices("COM6"))
			{
				Driver driver = DriverTests.Connected(bus, 7, 5);
				// The upload reads the firmware named after Shipped, from the WxConnectionJob.fw_
				// resource name.
				UploadForm canceled = new UploadForm(ref driver, "WxConnectionJob.fw_" + DriverTests.Shipped + ".bin", "");
				// The cancel is raised from UploadReady, so it arrives once the upload is under
				// way. The handler is detached right after, so the later install runs to
				// completion.
				EventHandler cancel = delegate { Ui.Call(canceled, "CancelBtnClick", null, EventArgs.Empty); };
				driver.UploadReady += cancel;
				Ui.Call(canceled, "StartBtnClick", null, EventArgs.Empty);
				driver.UploadReady -= cancel;
				Assert.True(canceled._canceled);
				Assert.Equal("Upgrade canceled.  Press Quit to exit.", Ui.Field<Label>(canceled, "_label").Text);
				// The canceled upload leaves device 7 on the Older firmware.
				Assert.Contains("fw_" + DriverTests.Older + " ", bus.Ask("1:7 G Firmware"));
				canceled.Dispose();

				Translator translator = new Translator(ref driver);
				UpgradeForm form = new UpgradeForm(ref translator, true, ref driver);
				form.InitForm(0, 0);
				Assert.False(form.Compatible);
				bool started = false;
				List<string> ends = new List<string>();
				using (Ui.Answer(f =>
				{
					// Only an upload form with its start button enabled is handled. Any other text
					// than "Start" marks the end of the upload.
					Button start = f is UploadForm ? Ui.Field<Button>(f, "_startBtn") : null;
					if (start == null || !start.Enabled)
						return;
					if (start.Text != "Start")
					{
						// The end text and the progress value are recorded, then the button is
						// pressed to close the form.
						ends.Add(start.Text + " " + Ui.Field<ProgressBar>(f, "_progressBar").Value);
						start.PerformClick();
					}
					else if (!started)
					{
						started = true;
						// Start is pressed once, deferred with BeginInvoke so the upload does not
						// run inside the timer tick.
						f.BeginInvoke((MethodInvoker)start.PerformClick);
					}
				}))
					Ui.Call(form, "InstallBtnClick", null, EventArgs.Empty);
				// One upload finished, with "OK" shown and the progress bar at 100.
				Assert.Equal(new[] { "OK 100" }, ends);
				Assert.True(form.Compatible);
				Assert.Contains("fw_" + DriverTests.Shipped + " ", bus.Ask("1:7 G Firmware"));
				driver.CloseProgram();
			}
		}
	}
}
