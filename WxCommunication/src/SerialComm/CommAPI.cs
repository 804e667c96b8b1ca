/*
 * Wraps the Win32 serial-port and event functions in static methods that choose between the
 * kernel32.dll and coredll.dll imports on each call by checking the running platform. DCB and
 * CommTimeouts are sequential-layout classes passed by reference to the native state and timeout
 * calls, so their field order is the native layout. DCB packs its flag bits into one uint reached
 * through shift-and-mask properties. A handle from CreateFile is what every other port call takes,
 * and CloseHandle releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace WxCommunication.SerialComm
{
	/// <summary>
	/// The Win32 serial calls SerialPort makes. Each call picks kernel32.dll on the full framework
	/// and coredll.dll on Windows CE, as BaseRegistry does for the registry.
	/// </summary>
	public class CommAPI
	{
		/// <summary>
		/// GENERIC_READ | GENERIC_WRITE gives 0xC0000000, asking for a handle that can both read
		/// and write.
		/// </summary>
		private const uint GENERIC_READ		= 0x80000000;
		private const uint GENERIC_WRITE	= 0x40000000;
		/// <summary>
		/// Opens only a device that already exists, so CreateFile fails rather than creating
		/// anything when the port name is wrong.
		/// </summary>
		private const uint OPEN_EXISTING	= 3;

		/// <summary>
		/// Evaluated on every call rather than cached; any platform other than WinCE counts as the
		/// full framework.
		/// </summary>
		private static bool FullFramework
		{
			get { return Environment.OSVersion.Platform != PlatformID.WinCE; }
		}

		#region [.kernel32 API.]

		[DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
		private static extern IntPtr FullCreateFile(string fileName, uint desiredAccess, uint shareMode,
			IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool FullCloseHandle(IntPtr handle);

		/// <summary>
		/// [Out] marshals the buffer back so the bytes the driver filled reach the caller's array;
		/// the wrappers always pass IntPtr.Zero for overlapped, so each call completes before
		/// returning.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern bool FullReadFile(IntPtr hFile, [Out] byte[] buffer, int numberOfBytesToRead,
			ref int numberOfBytesRead, IntPtr overlapped);

		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		private static extern bool FullWriteFile(IntPtr hFile, byte[] buffer, uint numberOfBytesToWrite,
			ref int numberOfBytesWritten, IntPtr overlapped);

		[DllImport("kernel32.dll", EntryPoint = "SetupComm", SetLastError = true)]
		private static extern bool FullSetupComm(IntPtr hFile, uint inQueue, uint outQueue);

		/// <summary>
		/// [In, Out] lets GetCommState fill the caller's DCB instance in place; because DCB is a
		/// class, its reference is marshaled as a pointer to its fields.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetCommState", SetLastError = true)]
		private static extern bool FullGetCommState(IntPtr hFile, [In, Out] DCB dcb);

		/// <summary>
		/// Only [In]: SetCommState reads the block and nothing is copied back.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "SetCommState", SetLastError = true)]
		private static extern bool FullSetCommState(IntPtr hFile, [In] DCB dcb);

		[DllImport("kernel32.dll", EntryPoint = "SetCommTimeouts", SetLastError = true)]
		private static extern bool FullSetCommTimeouts(IntPtr hFile, [In] CommTimeouts timeouts);

		[DllImport("kernel32.dll", EntryPoint = "EscapeCommFunction", SetLastError = true)]
		private static extern bool FullEscapeCommFunction(IntPtr hFile, uint func);

		[DllImport("kernel32.dll", EntryPoint = "CreateEvent", SetLastError = true)]
		private static extern IntPtr FullCreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

		[DllImport("kernel32.dll", EntryPoint = "SetEvent", SetLastError = true)]
		private static extern bool FullSetEvent(IntPtr hEvent);

		#endregion

		#region [.CE API.]

		/// <summary>
		/// The CE imports mirror the kernel32 ones with identical signatures, so each wrapper
		/// passes the same arguments on either platform.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "CreateFile", SetLastError = true)]
		private static extern IntPtr CECreateFile(string fileName, uint desiredAccess, uint shareMode,
			IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CECloseHandle(IntPtr handle);

		[DllImport("coredll.dll", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern bool CEReadFile(IntPtr hFile, [Out] byte[] buffer, int numberOfBytesToRead,
			ref int numberOfBytesRead, IntPtr overlapped);

		[DllImport("coredll.dll", EntryPoint = "WriteFile", SetLastError = true)]
		private static extern bool CEWriteFile(IntPtr hFile, byte[] buffer, uint numberOfBytesToWrite,
			ref int numberOfBytesWritten, IntPtr overlapped);

		[DllImport("coredll.dll", EntryPoint = "SetupComm", SetLastError = true)]
		private static extern bool CESetupComm(IntPtr hFile, uint inQueue, uint outQueue);

		[DllImport("coredll.dll", EntryPoint = "GetCommState", SetLastError = true)]
		private static extern bool CEGetCommState(IntPtr hFile, [In, Out] DCB dcb);

		[DllImport("coredll.dll", EntryPoint = "SetCommState", SetLastError = true)]
		private static extern bool CESetCommState(IntPtr hFile, [In] DCB dcb);

		[DllImport("coredll.dll", EntryPoint = "SetCommTimeouts", SetLastError = true)]
		private static extern bool CESetCommTimeouts(IntPtr hFile, [In] CommTimeouts timeouts);

		[DllImport("coredll.dll", EntryPoint = "EscapeCommFunction", SetLastError = true)]
		private static extern bool CEEscapeCommFunction(IntPtr hFile, uint func);

		[DllImport("coredll.dll", EntryPoint = "CreateEvent", SetLastError = true)]
		private static extern IntPtr CECreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

		/// <summary>
		/// EventModify takes the action as a code, where kernel32 has a separate function per
		/// action.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "EventModify", SetLastError = true)]
		private static extern bool CEEventModify(IntPtr hEvent, uint func);

		#endregion

		/// <summary>
		/// Opens a port such as "COM3:" for reading and writing; -1 when it fails, with the Win32
		/// error left for Marshal.GetLastWin32Error.
		/// </summary>
		public static IntPtr CreateFile(string portName)
		{
			// Share mode 0 asks for exclusive access, so opening the same port a second time fails
			// while this handle is held; flags 0 request no overlapped I/O, which matches the read
			// and write wrappers passing no OVERLAPPED.
			if(FullFramework)
				return FullCreateFile(portName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
			return CECreateFile(portName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
		}

		public static bool CloseHandle(IntPtr handle)
		{
			if(FullFramework) return FullCloseHandle(handle);
			return CECloseHandle(handle);
		}

		/// <summary>
		/// Returns false on failure; on success bytesRead holds how many bytes arrived, which can
		/// be fewer than count, even 0, once the timeouts set through SetCommTimeouts run out.
		/// </summary>
		public static bool ReadFile(IntPtr hFile, byte[] buffer, int count, ref int bytesRead)
		{
			if(FullFramework) return FullReadFile(hFile, buffer, count, ref bytesRead, IntPtr.Zero);
			return CEReadFile(hFile, buffer, count, ref bytesRead, IntPtr.Zero);
		}

		/// <summary>
		/// count is unsigned here, unlike ReadFile; bytesWritten reports how many bytes the driver
		/// accepted.
		/// </summary>
		public static bool WriteFile(IntPtr hFile, byte[] buffer, uint count, ref int bytesWritten)
		{
			if(FullFramework) return FullWriteFile(hFile, buffer, count, ref bytesWritten, IntPtr.Zero);
			return CEWriteFile(hFile, buffer, count, ref bytesWritten, IntPtr.Zero);
		}

		/// <summary>
		/// Sizes the driver's receive and transmit queues in bytes.
		/// </summary>
		public static bool SetupComm(IntPtr hFile, uint inQueue, uint outQueue)
		{
			if(FullFramework) return FullSetupComm(hFile, inQueue, outQueue);
			return CESetupComm(hFile, inQueue, outQueue);
		}

		/// <summary>
		/// The caller's dcb is overwritten with the port's current state, so reading first keeps
		/// every field the caller leaves alone at the driver's value when the same object goes to
		/// SetCommState.
		/// </summary>
		public static bool GetCommState(IntPtr hFile, DCB dcb)
		{
			if(FullFramework) return FullGetCommState(hFile, dcb);
			return CEGetCommState(hFile, dcb);
		}

		public static bool SetCommState(IntPtr hFile, DCB dcb)
		{
			if(FullFramework) return FullSetCommState(hFile, dcb);
			return CESetCommState(hFile, dcb);
		}

		public static bool SetCommTimeouts(IntPtr hFile, CommTimeouts timeouts)
		{
			if(FullFramework) return FullSetCommTimeouts(hFile, timeouts);
			return CESetCommTimeouts(hFile, timeouts);
		}

		/// <summary>
		/// The enum is cast to its number unchanged, so its members have to carry the Win32 escape
		/// codes.
		/// </summary>
		public static bool EscapeCommFunction(IntPtr hFile, CommEscapes func)
		{
			if(FullFramework) return FullEscapeCommFunction(hFile, (uint)func);
			return CEEscapeCommFunction(hFile, (uint)func);
		}

		/// <summary>
		/// No security attributes are passed; a null name creates an unnamed event, and manualReset
		/// true keeps it signaled until it is reset.
		/// </summary>
		public static IntPtr CreateEvent(bool manualReset, bool initialState, string name)
		{
			if(FullFramework) return FullCreateEvent(IntPtr.Zero, manualReset, initialState, name);
			return CECreateEvent(IntPtr.Zero, manualReset, initialState, name);
		}

		/// <summary>
		/// Windows CE has no SetEvent export; there it is EventModify with EVENT_SET.
		/// </summary>
		public static bool SetEvent(IntPtr hEvent)
		{
			if(FullFramework) return FullSetEvent(hEvent);
			return CEEventModify(hEvent, (uint)EventFlags.EVENT_SET);
		}
	}

	/// <summary>
	/// The Win32 device control block, laid out as the native DCB (28 bytes). The one-bit and
	/// two-bit flags share a single DWORD and are reached through the properties.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class DCB
	{
		public enum DtrControlFlags
		{
			Disable		= 0x00,
			Enable		= 0x01,
			Handshake	= 0x02
		}

		public enum RtsControlFlags
		{
			Disable		= 0x00,
			Enable		= 0x01,
			Handshake	= 0x02,
			Toggle		= 0x03
		}

		/// <summary>
		/// DCBlength carries the structure size, 28 bytes: three uints (12), three ushorts (6),
		/// eight single bytes (8) and the trailing ushort (2).
		/// </summary>
		private uint	_dcbLength = 28;
		public uint		_baudRate;
		/// <summary>
		/// All the one- and two-bit flags live in this word; because fields are laid out in
		/// declaration order, inserting or reordering any field shifts every field after it.
		/// </summary>
		private uint	_flags;
		private ushort	_reserved;
		public ushort	_xonLim;
		public ushort	_xoffLim;
		public byte		_byteSize;
		public byte		_parity;
		public byte		_stopBits;
		/// <summary>
		/// Signed bytes match the native single-byte char fields.
		/// </summary>
		public sbyte	_xonChar;
		public sbyte	_xoffChar;
		public sbyte	_errorChar;
		public sbyte	_eofChar;
		public sbyte	_evtChar;
		private ushort	_reserved1;

		/// <summary>
		/// Example: with _flags = 0x3010, GetBits(12, 3) gives (0x3010 &gt;&gt; 12) &amp; 3 = 3,
		/// and GetBits(4, 3) gives 1.
		/// </summary>
		private uint GetBits(int shift, uint mask)
		{
			return (_flags >> shift) & mask;
		}

		private void SetBits(int shift, uint mask, uint value)
		{
			// Clears the field's bits first, then ORs in the value masked to the field width so it
			// cannot spill into neighbouring flags. Example: _flags = 0x0001, SetBits(12, 3, 2):
			// mask << 12 is 0x3000, clearing leaves 0x0001, then 2 << 12 = 0x2000 gives 0x2001.
			_flags = (_flags & ~(mask << shift)) | ((value & mask) << shift);
		}

		public bool fBinary				{ get { return GetBits(0, 1) != 0; }	set { SetBits(0, 1, value ? 1u : 0u); } }
		public bool fParity				{ get { return GetBits(1, 1) != 0; }	set { SetBits(1, 1, value ? 1u : 0u); } }
		public bool fOutxCtsFlow		{ get { return GetBits(2, 1) != 0; }	set { SetBits(2, 1, value ? 1u : 0u); } }
		public bool fOutxDsrFlow		{ get { return GetBits(3, 1) != 0; }	set { SetBits(3, 1, value ? 1u : 0u); } }
		/// <summary>
		/// Two-bit field at bits 4–5; the mask 3 drops any higher bits of the value.
		/// </summary>
		public DtrControlFlags fDtrControl	{ get { return (DtrControlFlags)GetBits(4, 3); }	set { SetBits(4, 3, (uint)value); } }
		public bool fDsrSensitivity		{ get { return GetBits(6, 1) != 0; }	set { SetBits(6, 1, value ? 1u : 0u); } }
		public bool fTXContinueOnXoff	{ get { return GetBits(7, 1) != 0; }	set { SetBits(7, 1, value ? 1u : 0u); } }
		public bool fOutX				{ get { return GetBits(8, 1) != 0; }	set { SetBits(8, 1, value ? 1u : 0u); } }
		public bool fInX				{ get { return GetBits(9, 1) != 0; }	set { SetBits(9, 1, value ? 1u : 0u); } }
		public bool fErrorChar			{ get { return GetBits(10, 1) != 0; }	set { SetBits(10, 1, value ? 1u : 0u); } }
		public bool fNull				{ get { return GetBits(11, 1) != 0; }	set { SetBits(11, 1, value ? 1u : 0u); } }
		/// <summary>
		/// Bits 12–13, where Toggle (3) sets both; bits 15 and up are touched by no property and
		/// keep whatever GetCommState returned.
		/// </summary>
		public RtsControlFlags fRtsControl	{ get { return (RtsControlFlags)GetBits(12, 3); }	set { SetBits(12, 3, (uint)value); } }
		public bool fAbortOnError		{ get { return GetBits(14, 1) != 0; }	set { SetBits(14, 1, value ? 1u : 0u); } }
	}

	/// <summary>
	/// The Win32 COMMTIMEOUTS block, in milliseconds.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class CommTimeouts
	{
		/// <summary>
		/// Five uints in native order, 20 bytes; the read timeouts decide when ReadFile returns
		/// with fewer bytes than asked.
		/// </summary>
		public uint _readIntervalTimeout;
		public uint _readTotalTimeoutMultiplier;
		public uint _readTotalTimeoutConstant;
		public uint _writeTotalTimeoutMultiplier;
		public uint _writeTotalTimeoutConstant;
	}

	/// <summary>
	/// Thrown when the driver refuses a DTR or RTS change.
	/// </summary>
	public class CommPortException : ApplicationException
	{
		public CommPortException(string message) : base(message)
		{
		}
	}
}
