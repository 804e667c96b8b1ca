/*
 * Exercises WxCommPort and NetworkPort against local peers: a loopback TcpListener,
 * pseudo-terminals opened under COM names, and a Modem thread that answers AT commands on such a
 * line. The tests check that a send stops at the terminator and that each receive returns one
 * terminated reply. When nothing comes within RxTimeout, a receive returns nothing and sets a
 * timeout error. They also check what ports report when closed or unavailable, and that they open
 * again after closing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WxCommunication;
using WxCommunication.ModemComm;
using WxCommunication.NetworkComm;
using WxCommunication.SerialComm;
using Xunit;

namespace Tests
{
	public class CommunicationTests
	{
		static byte[] Bytes(string text)
		{
			return Encoding.ASCII.GetBytes(text);
		}

		/// <summary>
		/// Receives once and returns what came, or null when the call failed.
		/// </summary>
		static string Receive(WxCommPort port)
		{
			byte[] buffer = new byte[64];
			int count = port.Receive(ref buffer, 0);
			// The timeout tests rely on a failed or empty receive giving null.
			return count > 0 ? Encoding.ASCII.GetString(buffer, 0, count) : null;
		}

		static string ReadFrom(NetworkStream stream, int count)
		{
			byte[] buffer = new byte[count];
			int read = 0;
			// NetworkStream.Read may return fewer bytes than asked, so the loop keeps reading
			// until count bytes arrive. The timeout keeps a missing byte from blocking the test
			// for good.
			stream.ReadTimeout = 2000;
			while (read < count)
				read += stream.Read(buffer, read, count - read);
			return Encoding.ASCII.GetString(buffer);
		}

		[Fact]
		public void NetworkPortSendsAndReceivesByTerminatorAndTimesOut()
		{
			// Port 0 lets the system pick a free port, which the port then takes from
			// LocalEndpoint.
			TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			WxCommPort port = new WxCommPort();
			port.PortType = CommType.network;
			// A dotted address is normalised before connecting.
			port.NetAddress = new WxCommunication.NetworkComm.IPAddress("127.000.000.001");
			port.PortNum = new PortNumber(((IPEndPoint)listener.LocalEndpoint).Port.ToString());
			port.RxTimeout = 200;
			port.TxTerminator = 13;
			port.RxTerminator = 13;
			Assert.Equal(1, port.OpenPort());
			using (TcpClient peer = listener.AcceptTcpClient())
			{
				NetworkStream stream = peer.GetStream();
				// The peer reads exactly "PING\r", the bytes up to and including the terminator.
				Assert.Equal(1, port.Send(Bytes("PING\rREST"), 0));
				Assert.Equal("PING\r", ReadFrom(stream, 5));

				// Both replies come in one write, but each Receive returns one of them. The third
				// Receive finds nothing within 200 ms, which sets the timeout error.
				stream.Write(Bytes("ONE\rTWO\r"), 0, 8);
				Assert.Equal("ONE\r", Receive(port));
				Assert.Equal("TWO\r", Receive(port));
				Assert.Null(Receive(port));
				Assert.Equal(WxError.WXERR_NETWORKPORT_TIMEOUT, port.LastError);
				// A reply that is the terminator alone ends at once.
				stream.Write(Bytes("\r"), 0, 1);
				Assert.Equal("\r", Receive(port));
			}
			// After closing, the port reports the closed error, FlushRxBuffer returns 0 and Send
			// fails. Once the listener stops, a new open finds nothing to accept it.
			Assert.Equal(1, port.ClosePort());
			Assert.False(port.IsOpen);
			Assert.Equal(WxError.WXERR_NETWORKPORT_CLOSED, port.LastError);
			Assert.Equal(0u, port.FlushRxBuffer());
			Assert.Equal(0, port.Send(Bytes("X\r"), 0));
			listener.Stop();
			Assert.Equal(0, port.OpenPort());
		}

		[Fact]
		public void NetworkPortReconnectsInTheBackgroundAndConnectsAgainAfterClosing()
		{
			int tcp = Env.FreeTcpPort();
			// Nothing listens yet, so the first connect fails and the next opens are left to the
			// reconnect thread.
			NetworkPort port = new NetworkPort(Protocol.tcp, new WxCommunication.NetworkComm.IPAddress("127.000.000.010"),
				new PortNumber(tcp.ToString()), 64, 64, 200, 0, 0, 13, 0, 13);
			Assert.False(port.IsOpen);
			TcpListener listener = new TcpListener(System.Net.IPAddress.Parse("127.0.0.10"), tcp);
			listener.Start();
			// The thread connects to the address as OpenPort normalised it: 127.0.0.10, not 127.0.0.8.
			Assert.True(Ui.PumpUntil(port.OpenPort, 3000));
			Assert.Equal(1, port.Send(Bytes("A\r"), 0));
			using (TcpClient first = listener.AcceptTcpClient())
				Assert.Equal("A\r", ReadFrom(first.GetStream(), 2));
			// NetworkPort's ClosePort and OpenPort return bool, where WxCommPort's return 1 or 0.
			// The listener is still running, so the second open connects at once on a new
			// connection.
			Assert.True(port.ClosePort());

			Assert.True(port.OpenPort());
			Assert.Equal(1, port.Send(Bytes("B\r"), 0));
			using (TcpClient second = listener.AcceptTcpClient())
				Assert.Equal("B\r", ReadFrom(second.GetStream(), 2));
			port.ClosePort();
			listener.Stop();
		}

		[Fact]
		public void SerialPortSendsAndReceivesThroughAPseudoTerminal()
		{
			using (Pty line = new Pty("COM4"))
			{
				WxCommPort port = new WxCommPort();
				port.PortName = "COM4";
				port.PortBaud = Baud.bps9600;
				port.PortParity = Parity.even;
				port.RxTimeout = 200;
				port.TxTerminator = 13;
				port.RxTerminator = 13;
				Assert.Equal(1, port.OpenPort());
				Assert.True(port.IsOpen);

				Assert.Equal(1, port.Send(Bytes("HELLO\rIGNORED"), 0));
				Assert.Equal("HELLO\r", line.Read(200));
				line.Write("A1\rB2\r");
				Assert.Equal("A1\r", Receive(port));
				Assert.Equal("B2\r", Receive(port));
				Assert.Null(Receive(port));
				Assert.Equal(WxError.WXERR_SERIALPORT_TIMEOUT, port.LastError);
				line.Write("\r");
				Assert.Equal("\r", Receive(port));
				// A new buffer size drops what was buffered, E5 here, and takes new data whole.
				line.Write("D4\rE5\r");
				Assert.Equal("D4\r", Receive(port));
				port.RxBufSize = 16;
				line.Write("F6\r");
				Assert.Equal("F6\r", Receive(port));

				// An open port takes a new rate and parity at once.
				port.PortBaud = Baud.bps19200;
				port.PortParity = Parity.none;
				// The getters return the new values while the port is still open.
				Assert.Equal(Baud.bps19200, port.PortBaud);
				Assert.Equal(Parity.none, port.PortParity);
				Assert.Equal(1, port.ClosePort());
				Assert.False(port.IsOpen);
			}
		}

		[Fact]
		public void SerialPortsAreTheOnesThatExist()
		{
			using (new Pty("COM4"))
			using (new Pty("COM9"))
			{
				WxCommPort port = new WxCommPort();
				// Only the two lines created above are listed, by number. COM7 has no line, so
				// opening it fails.
				Assert.Equal(new int[] { 4, 9 }, port.AvailableSerialPorts);

				port.PortName = "COM7";
				Assert.Equal(0, port.OpenPort());
				Assert.False(port.IsOpen);

				// A port another handle holds is unavailable.
				WxCommPort first = new WxCommPort();
				first.PortName = "COM9";
				Assert.Equal(1, first.OpenPort());
				port.PortName = "COM9";
				Assert.Equal(0, port.OpenPort());
				Assert.Equal(WxError.WXERR_SERIALPORT_UNAVAILABLE, port.LastError);
				first.ClosePort();
			}
		}

		/// <summary>
		/// Answers AT commands on a line as a modem does; dial commands get the next of the replies.
		/// </summary>
		class Modem : IDisposable
		{
			/// <summary>
			/// The answer thread adds to this list while the test reads it, so both sides lock it.
			/// </summary>
			public List<string> Commands = new List<string>();
			private Pty _line;
			private Queue<string> _dialReplies;
			private Thread _thread;
			private volatile bool _stop;

			public Modem(Pty line, params string[] dialReplies)
			{
				_line = line;
				_dialReplies = new Queue<string>(dialReplies);
				_thread = new Thread(Answer);
				_thread.Start();
			}

			private void Answer()
			{
				// Commands can arrive over several reads, so text is kept until a carriage return
				// ends it.
				string pending = "";
				while (!_stop)
				{
					pending += _line.Read(50);
					// "+++" is answered at once, with no carriage return, and is removed so it
					// never joins a command.
					if (pending.Contains("+++"))
					{
						pending = pending.Replace("+++", "");
						_line.Write("\r\nOK\r\n");
					}
					int end;
					while ((end = pending.IndexOf('\r')) >= 0)
					{
						string command = pending.Substring(0, end).Trim();
						pending = pending.Substring(end + 1);
						if (command == "")
							continue;
						lock (Commands)
							Commands.Add(command);
						// Each dial command takes the next queued reply in order. Here the first
						// dial gets BUSY and the second gets CONNECT 9600.
						if (command.StartsWith("ATD") || command.StartsWith("ATX3D"))
							_line.Write("\r\n" + _dialReplies.Dequeue() + "\r\n");
						else if (command.StartsWith("AT"))
							_line.Write("\r\nOK\r\n");
					}
				}
			}

			public void Dispose()
			{
				_stop = true;
				// Waiting for the loop to end means the line is no longer written to before its
				// own Dispose, which the using order runs after this one.
				_thread.Join();
			}
		}

		[Fact]
		public void ModemPortDialsAndReportsConnectAndBusy()
		{
			using (Pty line = new Pty("COM5"))
			using (Modem modem = new Modem(line, "BUSY", "CONNECT 9600"))
			{
				WxCommPort port = new WxCommPort();
				port.PortType = CommType.modem;
				port.PortName = "COM5";
				port.PhoneNum = new PhoneNumber("5551234");
				Assert.Equal(1, port.OpenPort());

				// The first dial sends the number with ATDT, and its BUSY reply makes the
				// connection fail with the busy error.
				Assert.True(port.ConnectModem());
				Assert.False(port.ModemConnectionComplete());
				Assert.Equal(WxError.WXERR_MODEMPORT_BUSY, port.LastError);

				// Manual dialling sends the dial command without the number.
				Assert.Equal(1, port.ClosePort());
				port.DialMethod = Dial.manual;
				Assert.Equal(1, port.OpenPort());
				Assert.True(port.ConnectModem());
				Assert.True(port.ModemConnectionComplete());
				Assert.Equal(WxError.WXERR_SUCCESS, port.LastError);
				Assert.Equal(1, port.ClosePort());

				lock (modem.Commands)
				{
					Assert.Contains("ATDT 5551234", modem.Commands);
					Assert.Contains("ATX3DT", modem.Commands);
					Assert.Contains("ATH0", modem.Commands);
				}
			}
		}

		[Fact]
		public void ModemPortIsNotOpenWhereNoModemAnswers()
		{
			using (Pty line = new Pty("COM5"))
			{
				WxCommPort port = new WxCommPort();
				port.PortType = CommType.modem;
				port.PortName = "COM5";
				// The closed error is already set before any open, and Send on the unopened port
				// returns 0. With no modem answering on the line, OpenPort fails.
				Assert.Equal(WxError.WXERR_MODEMPORT_CLOSED, port.LastError);
				Assert.Equal(0, port.Send(Bytes("AT\r"), 0));
				Assert.Equal(0, port.OpenPort());
				Assert.False(port.IsOpen);
			}
		}
	}
}
