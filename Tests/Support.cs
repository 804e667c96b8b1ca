using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The stand-ins and the forms share one registry, one serial folder and one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The checkout's folders and the stand-ins' settings the test command sets.
	/// </summary>
	static class Env
	{
		public static string Root
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "stubs", "clickbus.py")))
					dir = Path.GetDirectoryName(dir);
				return dir;
			}
		}

		public static string SerialDir
		{
			get { return Environment.GetEnvironmentVariable("CLICK_SERIAL_DIR"); }
		}

		public static string RegistryDir
		{
			get { return Environment.GetEnvironmentVariable("CLICK_REGISTRY_DIR"); }
		}

		/// <summary>
		/// Lists port names under HKEY_LOCAL_MACHINE\Hardware\DeviceMap\SerialComm, as Windows does.
		/// </summary>
		public static void SeedSerialComm(params string[] ports)
		{
			string key = Path.Combine(RegistryDir, "HKEY_LOCAL_MACHINE", "Hardware", "DeviceMap", "SerialComm");
			if (Directory.Exists(key))
				Directory.Delete(key, true);
			Directory.CreateDirectory(key);
			for (int i = 0; i < ports.Length; i++)
				File.WriteAllText(Path.Combine(key, "Serial" + i), "1\n" + ports[i] + "\0");
		}

		public static void ClearKey(string path)
		{
			string dir = Path.Combine(RegistryDir, "HKEY_CURRENT_USER", path.Replace('\\', '/'));
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}

		[DllImport("libc", EntryPoint = "kill")] static extern int kill(int pid, int signal);

		/// <summary>
		/// Ends a process and the processes of its group.
		/// </summary>
		public static void KillGroup(int group)
		{
			kill(-group, 15);
		}

		public static int FreeTcpPort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	/// <summary>
	/// A pseudo-terminal whose slave end is linked as a COM port in the serial stand-in's folder;
	/// the test reads and writes the master end.
	/// </summary>
	class Pty : IDisposable
	{
		[DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
		[DllImport("libc")] static extern int grantpt(int fd);
		[DllImport("libc")] static extern int unlockpt(int fd);
		[DllImport("libc")] static extern IntPtr ptsname(int fd);
		[DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc")] static extern int close(int fd);
		[DllImport("libc")] static extern int symlink(string target, string link);

		private int _master;
		private string _link;

		public Pty(string portName)
		{
			_master = posix_openpt(0x902);	// O_RDWR | O_NOCTTY | O_NONBLOCK
			grantpt(_master);
			unlockpt(_master);
			_link = Path.Combine(Env.SerialDir, portName);
			File.Delete(_link);
			symlink(Marshal.PtrToStringAnsi(ptsname(_master)), _link);
		}

		public void Write(string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			write(_master, data, (IntPtr)data.Length);
		}

		/// <summary>
		/// What arrived within the time, as text.
		/// </summary>
		public string Read(int milliseconds)
		{
			StringBuilder text = new StringBuilder();
			byte[] buffer = new byte[4096];
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end)
			{
				long count = (long)read(_master, buffer, (IntPtr)buffer.Length);
				if (count > 0)
					text.Append(Encoding.ASCII.GetString(buffer, 0, (int)count));
				else
					Thread.Sleep(10);
			}
			return text.ToString();
		}

		public void Dispose()
		{
			File.Delete(_link);
			close(_master);
		}
	}

	/// <summary>
	/// The stand-in device bus (stubs/clickbus.py) with the given devices, on a COM port and a
	/// TCP port of its own.
	/// </summary>
	class Bus : IDisposable
	{
		public string Port;
		public int TcpPort;
		private Process _process;
		private string _file;

		public static string Device(int id, int module, string description, string firmware)
		{
			return "{\"id\": " + id + ", \"subnet\": 1, \"module\": " + module + ", \"description\": \"" + description
				+ "\", \"firmware\": \"" + firmware + "\", \"settings\": {\"Threshold\": \"50\", \"Mode\": \"count\"}}";
		}

		public Bus(string port, params string[] devices)
		{
			Port = port;
			TcpPort = Env.FreeTcpPort();
			_file = Path.GetTempFileName();
			File.WriteAllText(_file, "[" + string.Join(",", devices) + "]");
			ProcessStartInfo start = new ProcessStartInfo("python3",
				"\"" + Path.Combine(Env.Root, "stubs", "clickbus.py") + "\" \"" + _file + "\" --serial " + port + " --tcp " + TcpPort);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			_process = Process.Start(start);
			Assert.Equal("ready", _process.StandardOutput.ReadLine());
		}

		/// <summary>
		/// Asks the bus over TCP, as a second client, and returns its reply line.
		/// </summary>
		public string Ask(string request)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", TcpPort))
			{
				NetworkStream stream = client.GetStream();
				byte[] data = Encoding.ASCII.GetBytes(request + "\r");
				stream.Write(data, 0, data.Length);
				StringBuilder reply = new StringBuilder();
				int b;
				while ((b = stream.ReadByte()) > 0 && b != '\r')
					reply.Append((char)b);
				return reply.ToString();
			}
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.Kill();
				_process.WaitForExit();
			}
			File.Delete(Path.Combine(Env.SerialDir, Port));
			File.Delete(_file);
		}
	}

	/// <summary>
	/// Runs the forms' message loop and answers the modal dialogs that come up meanwhile.
	/// </summary>
	static class Ui
	{
		/// <summary>
		/// Pumps events until the condition holds; false when the time ran out.
		/// </summary>
		public static bool PumpUntil(Func<bool> condition, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		/// <summary>
		/// Until disposed, calls the handler for each form shown on this thread, from a timer of
		/// this thread (so also while a modal dialog runs).
		/// </summary>
		public static IDisposable Answer(Action<Form> handler)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					if (form.Visible)
						handler(form);
			};
			timer.Start();
			return timer;
		}

		public static bool IsMessageBox(Form form)
		{
			return form.GetType().Name == "MessageBoxForm";
		}

		/// <summary>
		/// The text of a message box.
		/// </summary>
		public static string MessageText(Form form)
		{
			return string.Join("|", form.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(form)));
		}

		/// <summary>
		/// Presses the message box's button with this text, such as "OK" or "No".
		/// </summary>
		public static void Press(Form form, string button)
		{
			foreach (Control control in form.Controls)
				if (control is Button && control.Text.Replace("&", "") == button)
					((Button)control).PerformClick();
		}

		public static T Field<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.Instance).GetValue(target);
		}

		public static object Call(object target, string name, params object[] args)
		{
			return target.GetType().GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static).Invoke(target, args);
		}
	}
}
