/*
 * Drives the connection dialogs for a host that shows this job as a homepage entry with text and
 * an icon. ExecuteTheJob stores the dialog position and sends DoSerial through HandleMessage,
 * which shows the serial form modally. Once that form closes, a connected driver triggers the
 * upgrade form's compatibility check, and the upgrade form is shown only when the check finds the
 * setup incompatible. Both forms are created on first use and kept, sharing one Translator built
 * over the caller's Driver, and each dialog opens where the previous one was left.
 * HomepageMaintenance rebuilds the entry text and passes ping suspension on to the serial form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.Diagnostics;
using ClickDriver;

namespace WxConnectionJob
{
	/// <summary>
	/// This is the general overview header for the dll
	/// </summary>
	public class ConnectionJob
	{
		private int _formX;
		private int _formY;

		#region [.Job Homepage Entries.]
		private string				_homepageString;
		private Icon				_homepageIcon;		
		#endregion

		#region [.Translator and Driver.]
		private Translator			_translator;
		private Driver				_mainDriver;
		#endregion

		#region [.Local forms.]
		private SerialForm			_serialForm;
		private UpgradeForm			_upgradeForm;
		private int					_commandLine;

		#endregion

		#region [.Constructors and Finalizers.]

		/// <summary>
		/// The icon is read from the resources embedded for this type under "homepageIcon". The
		/// Translator gets the same Driver reference that the forms receive later.
		/// </summary>
		public ConnectionJob(int x, int y, ref Driver driver, int CommandLine)
		{
			_formX=x;
			_formY=y;
			_homepageString="Communication";

			ResourceManager rsx = new ResourceManager(typeof(ConnectionJob)); 
			_homepageIcon = (Icon)rsx.GetObject("homepageIcon"); 
		
			_mainDriver = driver;
			_translator = new Translator(ref _mainDriver);
			_commandLine = CommandLine;
		}

		public void KillTheJob()
		{
			if(_serialForm != null)
				_serialForm.Dispose();
		}

		#endregion

		#region [.Public properties.]
		public bool FullFramework
		{
			get 
			{
				// Only the WinCE platform ID counts as not the full framework; every other
				// platform returns true.
				if(System.Environment.OSVersion.Platform == System.PlatformID.WinCE ) return false;

				return true;
			}
		}

		public string HomepageString
		{
			get {return _homepageString;}
		}

		public Icon HomepageIcon
		{
			get {return _homepageIcon;}
		}
		#endregion

		public void ExecuteTheJob(int x, int y)
		{
			_formX=x;
			_formY=y;
			HandleMessage(null,(int)ConnectionJobMsgs.DoSerial);
		}

		/// <summary>
		/// suspend is both input and output: when the upgrade form exists, its SuspendPing replaces
		/// the caller's value. For example, a status label of "Ready" with no suspension gives
		/// "Communication (Ready)".
		/// </summary>
		public void HomepageMaintenance(ref bool suspend)
		{
			_homepageString = "Communication";

			//If the UpgradeForm is showing then stop
			//the ping if requested
			if(_upgradeForm != null)
			{
				suspend=false;
				if(_upgradeForm.SuspendPing)
					suspend=true;
			}

			if(_serialForm!=null)
			{
				// Already suspended and asked to stay suspended: keep the plain text set above and
				// change nothing.
				if(suspend == true && _serialForm.DoPing == false) 
					return;

				//Process request to suspend monitoring
				if(suspend == true)
				{
					_serialForm.DoPing=false;

					_homepageString += " (monitor suspended)";
				}
				else
				{
					_serialForm.DoPing=true;
					_homepageString=_homepageString + " (" + _serialForm._statusLbl.Text + ")";
				}
			}
			else
				_homepageString = "Communication";
		}

		//----------------------------------------------------------
		// Message handler.
		//----------------------------------------------------------
		private void HandleMessage(object sender, int msg)
		{
			switch (msg)
			{
				case (int)ConnectionJobMsgs.NoAction:
					break;

				case (int)ConnectionJobMsgs.DoSerial:
					// A DoSerial sent by the serial form itself is ignored, so the form cannot
					// reopen itself. A null sender, as from ExecuteTheJob, always proceeds.
					if(sender != _serialForm || sender == null)
						DoSerialConnection();
					break;

				case (int)ConnectionJobMsgs.DoModem:
					break;

				case (int)ConnectionJobMsgs.DoNetwork:
					break;

				case (int)ConnectionJobMsgs.DeleteForm:
					if(sender == _serialForm)
					{
						switch (msg)
						{
							case (int)ConnectionJobMsgs.DeleteForm:
								_serialForm.Dispose();
								break;

							default:
								break;
						}
					}
					break;
			}
		}


		//----------------------------------------------------------
		// Start the connection.
		//----------------------------------------------------------
		private void DoSerialConnection()
		{

			if(_serialForm == null)
				_serialForm = new SerialForm(ref _translator, FullFramework, ref _mainDriver, _commandLine);

			_serialForm.InitForm(_formX, _formY);
			// ShowDialog blocks until the form closes, so the position and connection state read
			// next reflect where the user left it.
			_serialForm.ShowDialog();

			//Save the last form position.
			_formX=_serialForm.Location.X;
			_formY=_serialForm.Location.Y;

			if(_mainDriver._connected)
				DoCompatibilityCheck();

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

		private void DoModemSettings()
		{
			
		}

		private void DoNetworkSettings()
		{

		}

		private void DoCompatibilityCheck()
		{
			if(_upgradeForm == null)
				_upgradeForm = new UpgradeForm(ref _translator, FullFramework, ref _mainDriver);

			_upgradeForm.InitForm(_formX, _formY);
			if(_upgradeForm.Compatible == false)
			{
				_upgradeForm.ShowDialog();

				//Save the last form position.
				_formX=_upgradeForm.Location.X;
				_formY=_upgradeForm.Location.Y;
			}
		}
	}
}
