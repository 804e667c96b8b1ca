/*
 * Reads, writes and deletes registry values and keys through direct Win32 registry calls. Each
 * call goes to coredll.dll on Windows CE or to Advapi32.dll on the desktop, chosen by the flag
 * passed to the constructor. The value methods open or create their key themselves, act on it and
 * close the handle in a finally block, so callers pass only a root constant and a key path.
 * OpenKey, the two enumeration methods and CloseKey work instead on a handle the caller holds:
 * open with OpenKey, pass the handle to GetSubKeyNames or GetSubKeyValueNames, then release it
 * with CloseKey. Strings are stored as ASCII on the desktop and as UTF-16 on CE, and GetString
 * decodes them to match.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace WxConnectionJob
{
	/// <summary>
	/// Summary description for BaseRegistry.
	/// </summary>
	public class BaseRegistry
	{
		/// <summary>
		/// Fixed at construction. Every public method tests it to pick the CE or the desktop entry
		/// point, so one instance never mixes the two API sets.
		/// </summary>
		private bool _fullFramework;

		#region [.Registry DLL Import.]

		#region [.RegistryApi.]

		//Registry returned keys.
		public const uint HKEY_CLASSES_ROOT				= 0x80000000;
		public const uint HKEY_CURRENT_CONFIG			= 0x80000005;
		public const uint HKEY_CURRENT_USER				= 0x80000001;
		public const uint HKEY_DYN_DATA					= 0x80000006;
		public const uint HKEY_LOCAL_MACHINE			= 0x80000002;
		public const uint HKEY_PERFORMANCE_DATA			= 0x80000004;
		public const uint HKEY_USERS					= 0x80000003;

		//Registry open-key flags.
		public const uint KEY_ALL_ACCESS				= 0x000F003F;
		public const uint KEY_CREATE_LINK				= 0x00000020;
		public const uint KEY_CREATE_SUB_KEY			= 0x00000004;
		public const uint KEY_ENUMERATE_SUB_KEYS		= 0x00000008;
		public const uint KEY_EXECUTE					= 0x00020019;
		public const uint KEY_NOTIFY					= 0x00000010;
		public const uint KEY_QUERY_VALUE				= 0x00000001;
		public const uint KEY_READ						= 0x00020019;
		public const uint KEY_SET_VALUE					= 0x00000002;
		public const uint KEY_WRITE						= 0x00020006;

		//Registry types.
		public const uint REG_BINARY					= 3;
		public const uint REG_DWORD						= 4;
		public const uint REG_SZ						= 1;

		//Special keys			
		public const uint REG_CREATED_NEW_KEY			= 1;
		public const uint REG_OPENED_EXISTING_KEY		= 2;

		//Special flags.
		public const uint ERROR_SUCCESS					= 0x0;

		#endregion

		#region [.CE API.]

		[DllImport("coredll.dll", EntryPoint = "RegCreateKeyEx", SetLastError = true)]
		public static extern int RegCreateKeyEx(IntPtr hKey, 
			string lpSubKey,int reserved, StringBuilder keyClass, int ulOptions, 
			int samDesired, IntPtr securityAttributes, ref IntPtr phkResult, 
			ref uint disposition);

		[DllImport("coredll.dll", EntryPoint = "RegDeleteKey", SetLastError = true)]
		public static extern int RegDeleteKey(IntPtr hKey, string subKeyName);

		[DllImport("coredll.dll", EntryPoint = "RegOpenKeyEx", SetLastError = true)]
		public static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey,
			int ulOptions, int samDesired, ref IntPtr phkResult);
			
		[DllImport("coredll.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
		public static extern int RegCloseKey(IntPtr hKey);

		[DllImport("coredll.dll", EntryPoint = "RegQueryValueEx", SetLastError = true)]
		public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName,
			int lpReserved, out int lpType, byte[] lpData, ref int lpcbData);

		[DllImport("coredll.dll", EntryPoint = "RegSetValueEx", SetLastError = true)]
		public static extern int RegSetValueEx(IntPtr hKey, string lpValueName,
			uint Reserved, uint dwType, byte[] lpData, uint cbData);

		[DllImport("coredll.dll", EntryPoint = "RegDeleteValue", SetLastError = true)]
		public static extern int RegDeleteValue(IntPtr hKey, string valueName);
		
		#endregion

		#region [.Advapi32 API.]

		[DllImport("Advapi32.dll", EntryPoint = "RegCreateKeyEx", SetLastError = true)]
		public static extern int FullRegCreateKeyEx(IntPtr hKey, 
			string lpSubKey,int reserved, StringBuilder keyClass, int ulOptions, 
			int samDesired, IntPtr securityAttributes, ref IntPtr phkResult, 
			ref uint disposition);

		[DllImport("Advapi32.dll", EntryPoint = "RegDeleteKey", SetLastError = true)]
		public static extern int FullRegDeleteKey(IntPtr hKey, string subKeyName);

		[DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx", SetLastError = true)]
		public static extern int FullRegOpenKeyEx(IntPtr hKey, string lpSubKey,
			int ulOptions, int samDesired, ref IntPtr phkResult);
			
		[DllImport("Advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
		public static extern int FullRegCloseKey(IntPtr hKey);

		[DllImport("Advapi32.dll", EntryPoint = "RegQueryValueEx", SetLastError = true)]
		public static extern int FullRegQueryValueEx(IntPtr hKey, string lpValueName,
			int lpReserved, out int lpType, byte[] lpData, ref int lpcbData);

		[DllImport("Advapi32.dll", EntryPoint = "RegSetValueEx", SetLastError = true)]
		public static extern int FullRegSetValueEx(IntPtr hKey, string lpValueName,
			uint Reserved, uint dwType, byte[] lpData, uint cbData);

		[DllImport("Advapi32.dll", EntryPoint = "RegDeleteValue", SetLastError = true)]
		public static extern int FullRegDeleteValue(IntPtr hKey, string valueName);

		[DllImport("Advapi32.dll", EntryPoint = "RegEnumKeyEx", SetLastError = true)]
		public static extern int FullRegEnumKeyEx(IntPtr hKey, int dwIndex,
			StringBuilder lpName, ref int lpcName, int lpReserved,
			int lpClass, int lpcbClass, int lpftLastWriteTime);

		#endregion

		#region [.Enumerate API Definitions.]
		//CE Registry enumeration
		[DllImport("coredll.dll", EntryPoint = "RegEnumKeyEx")]
		public static extern int RegEnumKeyEx(IntPtr hKey, int dwIndex,
			StringBuilder lpName, ref int lpcName, int lpReserved,
			int lpClass, int lpcbClass, int lpftLastWriteTime);

		//XP Registry enumeration for values
		[DllImport("advapi32.dll", EntryPoint = "RegEnumValue")]
		public static extern int FullRegEnumValue(IntPtr hKey, int dwIndex,
			StringBuilder lpValueName, ref int lpcbValueName, int lpReserved,
			ref int lpType, byte lpData, int lpcbData);
		//CE Registry enumeration for values
		[DllImport("coredll.dll", EntryPoint = "RegEnumValue")]
		public static extern int RegEnumValue(IntPtr hKey, int dwIndex,
			StringBuilder lpValueName, ref int lpcbValueName, int lpReserved,
			ref int lpType, byte lpData, int lpcbData);
			#endregion
		#endregion

		#region [.Constructors.]

		/// <summary>
		/// Base for all registry operations.
		/// </summary>
		public BaseRegistry(bool fullFramework)
		{
			_fullFramework=fullFramework;
		}
		#endregion
		
		#region [.Public Methods.]

		/// <summary>
		/// Opens keyName under a root constant for reading and returns the handle as a uint, or 0
		/// when the open fails; a nonzero result must later go to CloseKey. Casting the root
		/// through int keeps its 32-bit pattern, e.g. HKEY_LOCAL_MACHINE 0x80000002 becomes
		/// -2147483646, which IntPtr widens with its sign, as predefined handles are defined.
		/// </summary>
		public uint OpenKey(uint rootKey, string keyName)
		{
			IntPtr keyOut=IntPtr.Zero;
			int retcode = -1;

			// Desktop opens with KEY_READ, enough to enumerate; the CE path passes 0 as the access mask.
			if(_fullFramework) retcode = FullRegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, (int)KEY_READ, ref keyOut);
			else retcode = RegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, 0, ref keyOut);
	
			// ERROR_SUCCESS is 0; any other status, such as a missing key, falls through to the 0
			// result.
			if(retcode == ERROR_SUCCESS)
				return (uint)(int)keyOut;

			return 0u;
		}

		/// <summary>
		/// Close the open registry key.
		/// </summary>
		public void CloseKey(uint hKey)
		{
			// 0 is OpenKey's failure value, so the result of a failed open can be passed here
			// without a check.
			if(hKey != 0u)
			{
				if(_fullFramework) FullRegCloseKey((IntPtr)(int)hKey);
				else RegCloseKey((IntPtr)(int)hKey);
			}
		}

		/// <summary>
		/// Delete a registry key if it's empty.
		/// </summary>
		public int DeleteKey(uint hKey, string subKeyName)
		{
			// hKey must be an open key handle or a root constant. The raw Win32 status is
			// returned, 0 on success.
			if(_fullFramework) return FullRegDeleteKey((IntPtr)(int)hKey, subKeyName);

			return RegDeleteKey((IntPtr)(int)hKey, subKeyName);
		}

		/// <summary>
		/// Get a String value from the registry.
		/// </summary>
		public string GetString(uint rootKey, string keyName, string valueName)
		{
			// Starts empty so that a missing value, an empty value or an exception swallowed below
			// all yield "" rather than null.
			string strData="";
			byte[] byteData;

			try
			{
				byteData = GetValue(rootKey, keyName, valueName);
				if( byteData != null )
					if(_fullFramework)
					{
						// The desktop path writes strings as ASCII bytes, so each byte becomes one
						// char; a terminator, if stored, is trimmed below, e.g. 5 bytes "COM1\0"
						// and 4 bytes "COM1" both give "COM1".
						for(int i=0;i<byteData.Length;i++)
							strData=strData + Convert.ToChar(byteData[i]);
					}
					else
						strData = Encoding.Unicode.GetString(byteData,0,byteData.Length);

			}catch{}

			// Trim removes '\0' from both ends, which also covers a UTF-16 terminator on CE; e.g.
			// CE bytes 43 00 4F 00 00 00 decode to "CO\0" and come back as "CO".
			return strData.Trim('\0');
		}

		/// <summary>
		/// Get an integer value from the registry.
		/// </summary>
		public int GetInt(uint rootKey, string keyName, string valueName)
		{
			// -1 is returned when the value is missing or shorter than four bytes, because ToInt32
			// then throws and the catch swallows it. A stored -1 therefore reads the same as no
			// value, and longer data uses only its first four bytes.
			int retVal= -1;

			try
			{
				byte[] byteData = GetValue(rootKey, keyName, valueName);
				if( byteData != null )
					retVal = BitConverter.ToInt32(byteData, 0);
			}catch{}

			return retVal;
		}

		/// <summary>
		/// Get a raw byte array value from the registry.
		/// </summary>
		public byte[] GetValue(uint rootKey, string keyName, string valueName)
		{
			// Stays null when the key cannot be opened or the value reports no data. The type
			// written to lType is discarded, so the caller decides how to decode the bytes.
			byte[] byteData = null;
			IntPtr hKey = IntPtr.Zero;
			int retcode = -1;

			try
			{
				if(_fullFramework) retcode = FullRegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, (int)KEY_READ, ref hKey);
				else retcode = RegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, 0, ref hKey);
	
				if (retcode == ERROR_SUCCESS)
				{
					int lType; 
					int cbData = 0;

					// A null buffer makes this call only report the value's size in bytes into
					// cbData. Its status is not checked, so what follows rests on cbData alone,
					// which starts at 0.
					if(_fullFramework) FullRegQueryValueEx(hKey, valueName, 0, out lType,null, ref cbData);
					else RegQueryValueEx(hKey, valueName, 0, out lType,null, ref cbData);
	
					// Returning here still runs the finally block, so the opened key is closed.
					if(cbData==0)
						return null;

					// The buffer is sized exactly from the first query; e.g. a REG_DWORD reports 4
					// and gets a 4-byte array.
					byteData = new byte[cbData];

					if(_fullFramework) FullRegQueryValueEx(hKey, valueName, 0, out lType, byteData, ref cbData);
					else RegQueryValueEx(hKey, valueName, 0, out lType, byteData, ref cbData);
				}
			}
			finally
			{
				// hKey stays IntPtr.Zero when the open fails, so only a handle that was actually
				// opened is closed.
				if(hKey != IntPtr.Zero)
					if(_fullFramework) FullRegCloseKey(hKey);
					else RegCloseKey(hKey);
			}

			return byteData;
		}


		/// <summary>
		/// Delete a value in the registry.
		/// </summary>
		public int DeleteValue(uint rootKey, string keyName, string valueName)
		{
			IntPtr hKey=IntPtr.Zero;
			int retcode= -1;

			try
			{
				// The desktop opens with KEY_ALL_ACCESS because deleting a value needs write
				// rights that KEY_READ lacks.
				if(_fullFramework) retcode = FullRegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, (int)KEY_ALL_ACCESS, ref hKey);
				else retcode = RegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, 0, ref hKey);
	
				// Returns the delete call's status after a successful open, otherwise the open's
				// failure code; both are raw Win32 codes where 0 means success. The finally block
				// runs on either return.
				if( retcode == ERROR_SUCCESS )
				{
					if(_fullFramework) return FullRegDeleteValue(hKey, valueName);
					return RegDeleteValue(hKey, valueName);
				}
				else
					return retcode;
			}
			finally
			{
				if( hKey != IntPtr.Zero )
					if(_fullFramework) FullRegCloseKey(hKey);
					else RegCloseKey(hKey);
			}
		}

		/// <summary>
		/// Set a string value in the registry.
		/// </summary>
		public void SetString(uint rootKey, string keyName, string valueName, string val)
		{
			IntPtr hKey=IntPtr.Zero;
			int retcode = -1;
			uint hResult = 0;

			try
			{
				// RegCreateKeyEx opens the key, or creates it with any missing parents, and
				// reports which of the two it did in hResult.
				if(_fullFramework) retcode = FullRegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, (int)KEY_ALL_ACCESS, IntPtr.Zero, ref hKey, ref hResult);
				else retcode = RegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, 0, IntPtr.Zero, ref hKey, ref hResult);
	
				// Writes only when the disposition is one of the two known values. The write's
				// status goes into retcode but is not returned, so the caller cannot see a failed
				// write.
				if(retcode == ERROR_SUCCESS)
					if(hResult == REG_CREATED_NEW_KEY || hResult == REG_OPENED_EXISTING_KEY)
					{
						byte[] byteData;
						// No terminator is added: "COM1" becomes 4 ASCII bytes on the desktop and
						// 8 UTF-16 bytes on CE, and GetString reads both back as "COM1". ASCII
						// encoding turns any non-ASCII character into '?'.
						if(_fullFramework)
							byteData = System.Text.Encoding.ASCII.GetBytes(val);
						else
							byteData = System.Text.Encoding.Unicode.GetBytes(val);

						if(_fullFramework) retcode = FullRegSetValueEx(hKey, valueName, 0, REG_SZ, byteData, (uint)byteData.Length);
						else retcode = RegSetValueEx(hKey, valueName, 0, REG_SZ, byteData, (uint)byteData.Length);
					}
			}
			finally
			{
				if(hKey != IntPtr.Zero)
					if(_fullFramework) FullRegCloseKey(hKey);
					else RegCloseKey(hKey);
			}
		}

		/// <summary>
		/// Set a integer value in the registry.
		/// </summary>
		public void SetInt(uint rootKey, string keyName, string valueName, int val)
		{
			IntPtr hKey=IntPtr.Zero;
			int retcode = -1;
			uint hResult = 0;

			try
			{
				if(_fullFramework) retcode = FullRegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, (int)KEY_ALL_ACCESS, IntPtr.Zero, ref hKey, ref hResult);
				else retcode = RegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, 0, IntPtr.Zero, ref hKey, ref hResult);
	
				if(retcode == ERROR_SUCCESS)
					if(hResult == REG_CREATED_NEW_KEY || hResult == REG_OPENED_EXISTING_KEY)
					{
						// GetBytes always yields four bytes in machine byte order, the size
						// REG_DWORD expects and GetInt reads back.
						byte[] byteData = BitConverter.GetBytes(val);
						if(_fullFramework) retcode = FullRegSetValueEx(hKey, valueName, 0, REG_DWORD, byteData, (uint)byteData.Length);
						else retcode = RegSetValueEx(hKey, valueName, 0, REG_DWORD, byteData, (uint)byteData.Length);
					}
			}
			finally
			{
				if(hKey != IntPtr.Zero)
					if(_fullFramework) FullRegCloseKey(hKey);
					else RegCloseKey(hKey);
			}
		}

		/// <summary>
		/// Obtains the subkey value names of th given key as an ArrayList.
		/// </summary>
		public ArrayList GetSubKeyValueNames(int key)
		{
			// key is a handle from OpenKey cast to int. Index i counts up from 0, and the loop
			// ends at the first call that does not return success, such as when no values are
			// left. Only the value names are collected.
			int i = 0;
			StringBuilder name = new StringBuilder(256);
			int size =256;
			int retValue = 0;
			int type=0;
			ArrayList myKeyList = new ArrayList();

			do
			{
				if(_fullFramework) retValue=FullRegEnumValue((IntPtr)key,i,name,ref size,0,ref type,0,0);
				else retValue=RegEnumValue((IntPtr)key,i,name,ref size,0,ref type,0,0);

				if(retValue==ERROR_SUCCESS)
				{
					i++;
					myKeyList.Add(name.ToString());
					// The call overwrites size with the returned name's length, so size is reset
					// to the buffer's 256-character capacity before the next index.
					size=256;
				}

			}while (retValue==ERROR_SUCCESS) ;

			return myKeyList;
		}

		/// <summary>
		/// Obtains the subkeys of the given key as an ArrayList.
		/// </summary>
		public ArrayList GetSubKeyNames(int key)
		{
			// Walks subkey names the same way GetSubKeyValueNames walks value names, resetting
			// size after each hit. The list comes back empty when the key has no subkeys or the
			// handle is not valid, since the first call then fails.
			int i = 0;
			int size = 256;
			StringBuilder name = new StringBuilder(256);
			int retValue = 0;
			ArrayList myKeyList = new ArrayList();
	  
			do
			{
				if(_fullFramework) retValue=FullRegEnumKeyEx((IntPtr)key,i,name,ref size,0,0,0,0);
				else retValue=RegEnumKeyEx((IntPtr)key,i,name,ref size,0,0,0,0);

				if(retValue==ERROR_SUCCESS)
				{
					i++;
					size=256;
					myKeyList.Add(name.ToString());
				}

			}while (retValue==ERROR_SUCCESS) ;

			return myKeyList;
		}

		#endregion
	}
}
