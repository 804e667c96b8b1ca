/*
 * Reads, writes and deletes single registry values, routing each Win32 call to coredll.dll on
 * Windows CE or to Advapi32.dll on the desktop. Unlike BaseRegistry it holds no flag:
 * FullFramework() is asked again at every branch, so an instance needs no setup. Each method opens
 * or creates its key, acts on it and closes the handle in a finally block. Nothing here hands out
 * handles or enumerates keys. Strings are stored as ASCII on the desktop and as UTF-16 on CE, and
 * GetString decodes them to match.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace WxConnectionJob
{
	/// <summary>
	/// Summary description for WxRegistry.
	/// </summary>
	public class WxRegistry
	{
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
		#endregion

		#endregion

		#region [.Constructors.]
		public WxRegistry()
		{

		}
		#endregion
		
		#region [.Public Methods.]

		/// <summary>
		/// Check what system we are running on.
		/// </summary>
		public bool FullFramework()
		{
			// Only the WinCE platform ID gives false; every other platform counts as the full
			// framework.
			if(System.Environment.OSVersion.Platform == System.PlatformID.WinCE ) return false;

			return true;
		}
		/// <summary>
		/// Delete a registry key if it's empty.
		/// </summary>
		public int DeleteKey(uint hKey, string subKeyName)
		{
			// hKey is an open handle or a root constant. Returns the raw Win32 status, 0 on
			// success.
			if(FullFramework()) return FullRegDeleteKey((IntPtr)(int)hKey, subKeyName);

			return RegDeleteKey((IntPtr)(int)hKey, subKeyName);
		}

		/// <summary>
		/// Get a String value from the registry.
		/// </summary>
		public string GetString(uint rootKey, string keyName, string valueName)
		{
			// "" is returned when the value is missing, empty or the read throws.
			string strData="";

			try
			{
				byte[] byteData = GetValue(rootKey, keyName, valueName);
				if( byteData != null )
					if(FullFramework())
					{
						// Reading stops at a terminator, so ASCII data read back is the same
						// whether it was written with one or without.
						for(int i=0;i<byteData.Length && byteData[i]!=0;i++)
							strData=strData + Convert.ToChar(byteData[i]);
					}
					else
						strData = Encoding.Unicode.GetString(byteData,0,byteData.Length);

			}catch{}

			// The CE result is not trimmed, so UTF-16 data stored with a terminator keeps a
			// trailing '\0'. For example, 10 bytes for "COM1" plus a terminator give five
			// characters. SetString here writes no terminator, so its own strings read back
			// unchanged.
			return strData;
		}

		/// <summary>
		/// Get an integer value from the registry.
		/// </summary>
		public int GetInt(uint rootKey, string keyName, string valueName)
		{
			// -1 comes back for a missing value or for fewer than four bytes, where the exception
			// is swallowed, so a stored -1 cannot be told from no value. Only the first four bytes
			// are used.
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
			// Stays null if the key cannot be opened or the value reports no data.
			byte[] byteData = null;
			IntPtr hKey = IntPtr.Zero;
			int retcode = -1;

			try
			{
				if(FullFramework()) retcode = FullRegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, (int)KEY_READ, ref hKey);
				else retcode = RegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, 0, ref hKey);
	
				if (retcode == ERROR_SUCCESS)
				{
					int lType; 
					int cbData = 0;

					// Size-only query with a null buffer. Its status is unchecked, so the result
					// rests on cbData, which starts at 0.
					if(FullFramework()) FullRegQueryValueEx(hKey, valueName, 0, out lType,null, ref cbData);
					else RegQueryValueEx(hKey, valueName, 0, out lType,null, ref cbData);
	
					// Returning here still runs the finally block, which closes the opened key.
					if(cbData==0)
						return null;

					// Sized exactly from the first query; e.g. 4 bytes for a REG_DWORD.
					byteData = new byte[cbData];

					if(FullFramework()) FullRegQueryValueEx(hKey, valueName, 0, out lType, byteData, ref cbData);
					else RegQueryValueEx(hKey, valueName, 0, out lType, byteData, ref cbData);
				}
			}
			finally
			{
				// Zero means the open failed and there is nothing to close.
				if(hKey != IntPtr.Zero)
					if(FullFramework()) FullRegCloseKey(hKey);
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
				// KEY_ALL_ACCESS gives the desktop open the write rights that deleting a value
				// needs.
				if(FullFramework()) retcode = FullRegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, (int)KEY_ALL_ACCESS, ref hKey);
				else retcode = RegOpenKeyEx((IntPtr)(int)rootKey, keyName, 0, 0, ref hKey);
	
				// Returns the delete status after a successful open, or the open's failure code; 0
				// means success in both.
				if( retcode == ERROR_SUCCESS )
				{
					if(FullFramework()) return FullRegDeleteValue(hKey, valueName);
					return RegDeleteValue(hKey, valueName);
				}
				else
					return retcode;
			}
			finally
			{
				if( hKey != IntPtr.Zero )
					if(FullFramework()) FullRegCloseKey(hKey);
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
				// Opens the key, or creates it with any missing parents, and reports in hResult
				// whether it was created or already existed.
				if(FullFramework()) retcode = FullRegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, (int)KEY_ALL_ACCESS, IntPtr.Zero, ref hKey, ref hResult);
				else retcode = RegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, 0, IntPtr.Zero, ref hKey, ref hResult);
	
				// Writes only for the two known dispositions. The write's status is kept in
				// retcode but not returned to the caller.
				if(retcode == ERROR_SUCCESS)
					if(hResult == REG_CREATED_NEW_KEY || hResult == REG_OPENED_EXISTING_KEY)
					{
						byte[] byteData;
						// No terminator is added: "COM1" becomes 4 ASCII bytes on the desktop or 8
						// UTF-16 bytes on CE. Non-ASCII characters become '?' in the ASCII form.
						if(FullFramework())
							byteData = System.Text.Encoding.ASCII.GetBytes(val);
						else
							byteData = System.Text.Encoding.Unicode.GetBytes(val);

						if(FullFramework()) retcode = FullRegSetValueEx(hKey, valueName, 0, REG_SZ, byteData, (uint)byteData.Length);
						else retcode = RegSetValueEx(hKey, valueName, 0, REG_SZ, byteData, (uint)byteData.Length);
					}
			}
			finally
			{
				if(hKey != IntPtr.Zero)
					if(FullFramework()) FullRegCloseKey(hKey);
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
				if(FullFramework()) retcode = FullRegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, (int)KEY_ALL_ACCESS, IntPtr.Zero, ref hKey, ref hResult);
				else retcode = RegCreateKeyEx((IntPtr)(int)rootKey, keyName, 0, null, 0, 0, IntPtr.Zero, ref hKey, ref hResult);
	
				if(retcode == ERROR_SUCCESS)
					if(hResult == REG_CREATED_NEW_KEY || hResult == REG_OPENED_EXISTING_KEY)
					{
						// Always four bytes in machine byte order, matching REG_DWORD and what
						// GetInt reads back.
						byte[] byteData = BitConverter.GetBytes(val);
						if(FullFramework()) retcode = FullRegSetValueEx(hKey, valueName, 0, REG_DWORD, byteData, (uint)byteData.Length);
						else retcode = RegSetValueEx(hKey, valueName, 0, REG_DWORD, byteData, (uint)byteData.Length);
					}
			}
			finally
			{
				if(hKey != IntPtr.Zero)
					if(FullFramework()) FullRegCloseKey(hKey);
					else RegCloseKey(hKey);
			}
		}
		#endregion
	}
}
