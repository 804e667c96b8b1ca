/*
 * Tests HomeForm: its splash screen and job rows, the about page and version messages, the window
 * position it keeps in the registry, and a full program run through start.sh. Start builds the
 * form as Main does without a command line and waits until the job rows are initialized. Messages
 * wraps an action, recording every message box as "title|text" and pressing OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using GarnoLia;
using WxConnectionJob;
using Xunit;

namespace Tests
{
	public class HomeFormTests
	{
		const uint HKCU = BaseRegistry.HKEY_CURRENT_USER;

		/// <summary>
		/// The home page after its splash, as Main starts it without a command line.
		/// </summary>
		static HomeForm Start()
		{
			// CommandLine is static, so it is reset before each form is built.
			HomeForm.CommandLine = 0;
			HomeForm form = new HomeForm(JobType.connect, JobType.setup, JobType.empty, JobType.empty, JobType.empty,
				JobType.empty, JobType.empty, JobType.empty, JobType.empty);
			form.Show();
			Assert.True(Ui.Field<PictureBox>(form, "_splashPic").Visible);
			// The splash picture shows first, and the test pumps events until _jobsInitialized
			// turns true.
			Assert.True(Ui.PumpUntil(() => Ui.Field<bool>(form, "_jobsInitialized"), 10000));
			return form;
		}

		static List<string> Messages(HomeForm form, Action action)
		{
			List<string> messages = new List<string>();
			using (Ui.Answer(f => { if (Ui.IsMessageBox(f)) { messages.Add(f.Text + "|" + Ui.MessageText(f)); Ui.Press(f, "OK"); } }))
				action();
			return messages;
		}

		[Fact]
		public void HomePageShowsBothRowsAndAsksForAConnectionBeforeSetup()
		{
			HomeForm form = Start();
			Assert.False(Ui.Field<PictureBox>(form, "_splashPic").Visible);
			Assert.Equal(new[] { "Communication", "Device Setup" }, Ui.Field<string[]>(form, "_newJobStringsArr").Take(2));
			Assert.Equal("Supervisor - 1/14/10", form.Text);

			// Running job 2 with no device connected brings up a single "No Connection..." box.
			List<string> messages = Messages(form, () => { form._selection = 2; Ui.Call(form, "ExecuteTheJob"); });
			Assert.StartsWith("No Connection...", messages.Single());
			form.Close();
		}

		[Fact]
		public void ContextMenuShowsTheAboutPageAndTheDecodedVersions()
		{
			HomeForm form = Start();
			Button close = Ui.Field<Button>(form, "_okBtn");
			// While the about page is shown, the Close button is visible and the context menu is
			// removed; pressing Close restores both.
			Ui.Call(form, "ContextMenuItem1Click", null, EventArgs.Empty);
			Assert.True(close.Visible);
			Assert.Equal("Close", close.Text);
			Assert.Null(form.ContextMenu);
			close.PerformClick();
			Assert.False(close.Visible);
			Assert.NotNull(form.ContextMenu);

			// Each version appears as "1:0:" followed by six numbers. Item 2 shows one such
			// version and item 3 shows three.
			Regex decoded = new Regex(@"1:0:\d+:\d+:\d+:\d+:\d+:\d+");
			string version = Messages(form, () => Ui.Call(form, "ContextMenuItem2Click", null, EventArgs.Empty)).Single();
			Assert.Single(decoded.Matches(version));
			string components = Messages(form, () => Ui.Call(form, "ContextMenuItem3Click", null, EventArgs.Empty)).Single();
			Assert.Equal(3, decoded.Matches(components).Count);
			form.Close();
		}

		[Fact]
		public void WindowPositionIsStoredOnCloseAndRestoredOnStart()
		{
			Env.ClearKey(@"Software\OBDELIN\Click");
			HomeForm form = Start();
			form.Location = new System.Drawing.Point(60, 40);
			// Closing stores the position, and the value named X reads back as 40. The next Start
			// restores Top 40 and Left 60.
			form.Close();
			Assert.Equal(40, new BaseRegistry(true).GetInt(HKCU, @"Software\OBDELIN\Click", "X"));

			HomeForm next = Start();
			Assert.Equal(40, next.Top);
			Assert.Equal(60, next.Left);
			next.Close();
		}

		[Fact]
		public void ProgramStartedAsTheReadmeDoesStoresTheCommandLineSerialValues()
		{
			// A fresh run folder per test keeps this run's registry files apart from other runs.
			string run = Path.Combine(Path.GetTempPath(), "click-run-" + Guid.NewGuid().ToString("N"));
			// setsid puts start.sh in a new process group, so KillGroup can end it and all its
			// children by the process ID.
			ProcessStartInfo start = new ProcessStartInfo("setsid", "./start.sh Serial COM3 9600 even one 700");
			start.WorkingDirectory = Env.Root;
			start.UseShellExecute = false;
			start.EnvironmentVariables["CLICK_RUN"] = run;
			start.EnvironmentVariables["CLICK_TCP_PORT"] = Env.FreeTcpPort().ToString();
			Process program = Process.Start(start);
			// Each registry key is a folder with one file per value.
			string key = Path.Combine(run, "registry", "HKEY_CURRENT_USER", "Software", "OBDELIN", "Click", "Serial");
			try
			{
				Assert.True(Ui.PumpUntil(() => File.Exists(Path.Combine(key, "Timeout")), 20000));
				// String values are stored as "1" and a newline before the text, and the baud
				// gains " bps".
				Assert.Equal("1\nCOM3", File.ReadAllText(Path.Combine(key, "Port")));
				Assert.Equal("1\n9600 bps", File.ReadAllText(Path.Combine(key, "Baud")));
				Assert.Equal("1\neven", File.ReadAllText(Path.Combine(key, "Parity")));
				Assert.Equal("1\none", File.ReadAllText(Path.Combine(key, "StopBits")));
				// The integer value is stored as "4" and a newline, then four little-endian bytes:
				// 0xBC plus 0x02 times 256 gives 700, the command line's timeout.
				Assert.Equal(new byte[] { (byte)'4', (byte)'\n', 0xBC, 0x02, 0, 0 }, File.ReadAllBytes(Path.Combine(key, "Timeout")));
			}
			finally
			{
				// The finally block ends the process group and removes the run folder, even after
				// a failed assertion.
				Env.KillGroup(program.Id);
				program.WaitForExit(10000);
				Directory.Delete(run, true);
			}
		}
	}
}
