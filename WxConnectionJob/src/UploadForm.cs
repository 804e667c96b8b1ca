/*
 * A small dialog drives a two-phase firmware upgrade through a shared Driver. Start loads the FPGA
 * image from an embedded resource, or the DSP image if no FPGA name was given, and passes it to
 * the driver with the progress bar. The driver's events then update the label. When the FPGA phase
 * finishes, the DSP upload is started from the same handler. Once the upgrade ends, the Start
 * button becomes OK or Quit and closes the dialog. SettingsStruct groups connection settings as
 * strings.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ClickDriver;
using System.IO;

namespace WxConnectionJob
{
	public class UploadForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Public so the caller can tell after the dialog closes whether the upgrade was canceled;
		/// only UploadCanceled sets it true.
		/// </summary>
		public bool _canceled;

		#region GUI Related Variables
		System.Windows.Forms.ProgressBar _progressBar;
		System.Windows.Forms.Button      _cancelBtn;
		System.Windows.Forms.Label       _label;
		System.Windows.Forms.Button      _startBtn;
		#endregion

		#region Variables
		string	_fpgaFileName;
		string	_dspFileName;
		
		Driver	_driver;

		/// <summary>
		/// Phase flag: false while the FPGA image is uploading, true during the DSP image.
		/// </summary>
		bool	_dspUpload;
		#endregion

		public UploadForm( ref Driver driver, string dspFileName, string fpgaFileName )
		{
			InitializeComponent();
			
			_canceled = false;
			_dspUpload = false;
			
			_dspFileName = dspFileName;
			_fpgaFileName = fpgaFileName;
			
			_driver = driver;
			// Dispose removes these handlers again; passing new delegates works because delegates
			// compare equal by target and method. Without removal, the driver would keep calling
			// into a disposed form.
			_driver.UploadReady += new EventHandler(UploadReady);
			_driver.UploadPacketsFinished += new EventHandler(UploadPacketsFinished);
			_driver.UploadSensorReset += new EventHandler(UploadSensorReset);
			_driver.UploadFinished += new EventHandler(UploadFinished);
			_driver.UploadCanceled += new EventHandler(UploadCanceled);

			_progressBar.Maximum = 100;
			_progressBar.Minimum = 0;
			_progressBar.Value = 0;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			_driver.UploadReady -= new EventHandler(UploadReady);
			_driver.UploadPacketsFinished -= new EventHandler(UploadPacketsFinished);
			_driver.UploadSensorReset -= new EventHandler(UploadSensorReset);
			_driver.UploadFinished -= new EventHandler(UploadFinished);
			_driver.UploadCanceled -= new EventHandler(UploadCanceled);
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			 _progressBar = new System.Windows.Forms.ProgressBar();
			 _cancelBtn = new System.Windows.Forms.Button();
			 _label = new System.Windows.Forms.Label();
			 _startBtn = new System.Windows.Forms.Button();
			 // 
			 // progressBar
			 // 
			 _progressBar.Location = new System.Drawing.Point( 8, 48 );
			 _progressBar.Size = new System.Drawing.Size( 208, 20 );
			 // 
			 // cancelBtn
			 // 
			 _cancelBtn.Enabled = false;
			 _cancelBtn.Location = new System.Drawing.Point( 152, 80 );
			 _cancelBtn.Size = new System.Drawing.Size( 64, 24 );
			 _cancelBtn.Text = "Cancel";
			 _cancelBtn.Click += new System.EventHandler(this.CancelBtnClick);
			 // 
			 // label
			 // 
			 _label.ForeColor = System.Drawing.Color.White;
			 _label.Location = new System.Drawing.Point( 8, 8 );
			 _label.Size = new System.Drawing.Size( 208, 32 );
			 _label.Text = "Press the start button to start the upgrade.";
			 // 
			 // startBtn
			 // 
			 _startBtn.Location = new System.Drawing.Point( 80, 80 );
			 _startBtn.Size = new System.Drawing.Size( 64, 24 );
			 _startBtn.Text = "Start";
			 _startBtn.Click += new System.EventHandler(this.StartBtnClick);
			 // 
			 // UploadForm
			 // 
			 this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			 this.BackColor = System.Drawing.Color.FromArgb(42, 104, 37);
			 this.ClientSize = new System.Drawing.Size( 224, 112 );
			 this.Controls.Add( _startBtn );
			 this.Controls.Add( _label );
			 this.Controls.Add( _cancelBtn );
			 this.Controls.Add( _progressBar );
			 this.Text = "UploadForm";

		}

		/// <summary>
		/// Which image the status names depends only on _dspUpload, which starts false and is set
		/// true once the FPGA phase finishes, or at Start when there is no FPGA image.
		/// </summary>
		private void UploadReady( object sender, EventArgs e)
		{
			if( _dspUpload )
				_label.Text = "Sensor ready for DSP upload";
			else
				_label.Text = "Sensor ready for FPGA upload";
		}

		private void UploadCanceled( object sender, EventArgs e)
		{
			_label.Text = "Upgrade canceled.  Press Quit to exit.";
			_startBtn.Text = "Quit";
			_startBtn.Enabled = true;
			_cancelBtn.Enabled = false;

			_canceled = true;
		}

		private void UploadFinished( object sender, EventArgs e)
		{
			// Example: with an FPGA name, the first finish sees _dspUpload false, sets it and
			// starts the DSP upload; the second finish shows success. With an empty FPGA name,
			// Start already set _dspUpload true, so the first finish ends the upgrade.
			if( _fpgaFileName != "" && !_dspUpload )
			{
				_dspUpload = true;

				System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
				// _dspFileName must match an embedded resource name of this assembly.
				Stream dspStream = assembly.GetManifestResourceStream(_dspFileName);
				_driver.UploadFirmware(dspStream, _dspFileName, _progressBar);
			}
			else
			{
				_label.Text = "Upgrade Successful!  Press OK to end.";
				_startBtn.Text = "OK";
				_startBtn.Enabled = true;
				_cancelBtn.Enabled = false;
			}
		}

		private void UploadSensorReset( object sender, EventArgs e)
		{
			_label.Text = "Sensor is restarting.  Please wait.";
		}

		private void UploadPacketsFinished( object sender, EventArgs e)
		{
			if( _dspUpload )
				_label.Text = "Finished uploading DSP file.";
			else
				_label.Text = "Finished uploading FPGA file.";

		}
		#endregion

		/// <summary>
		/// Starts the upload, the FPGA image first when there is one; once the upgrade has ended
		/// the button reads OK or Quit and closes the dialog.
		/// </summary>
		private void StartBtnClick( object sender, EventArgs e)
		{
			// The button text doubles as state: once it reads OK or Quit, a click only closes the
			// dialog.
			if( _startBtn.Text != "Start" )
			{
				Close();
				return;
			}
			_startBtn.Enabled = false;
			_cancelBtn.Enabled = true;
			// An empty FPGA name skips the FPGA phase entirely.
			_dspUpload = _fpgaFileName == "";

			string fileName = _dspUpload ? _dspFileName : _fpgaFileName;
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			_driver.UploadFirmware(assembly.GetManifestResourceStream(fileName), fileName, _progressBar);
		}

		private void CancelBtnClick( object sender, EventArgs e)
		{
			// Only raises the driver's flag; the buttons and label change later in UploadCanceled,
			// not here.
			_driver._cancelUpload = true;
		}
	}

	/// <summary>
	/// Each of its nine settings is held as a string rather than a typed value.
	/// </summary>
	public struct SettingsStruct
	{
		public string portNum;
		public string baudrate;
		public string targetNet;
		public string flowCtrl;
		public string bufferSz;
		public string timeout;
		public string dataBits;
		public string stopBits;
		public string parity;
	}
}
