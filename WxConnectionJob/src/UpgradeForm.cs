/*
 * Compares the embedded-software version a connected sensor reports with the version encoded in
 * the name of a firmware resource embedded in this assembly, and offers to install that firmware
 * when they differ. After construction InitForm must run: it clears the grid, fills the shipped
 * column from manifest resource names, fills the sensor column from the translator's "Firmware"
 * reply, then colours differing pairs and picks the image, message and buttons. The label texts
 * carry the values between these steps, since the comparison reads them directly. Recheck repeats
 * the same sequence, and Install opens UploadForm and then rechecks.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Threading;
using System.Reflection;
using System;
using ClickDriver;
 
namespace WxConnectionJob
{
	public class UpgradeForm : System.Windows.Forms.Form
	{
		private System.Drawing.Graphics _g;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Button _installBtn;
		private System.Windows.Forms.Button _recheckBtn;
		private System.Windows.Forms.PictureBox _sensorHandheldPic;
		private System.Windows.Forms.Label _messageLbl;
		private System.Windows.Forms.Button _detailsBtn;
		private System.Windows.Forms.Label _columnsLbl;
		private System.Windows.Forms.Label _infrastructureLbl;
		private System.Windows.Forms.Label _versionLbl;
		private System.Windows.Forms.Label _fpgaLbl;
		private System.Windows.Forms.Label _algorithmsLbl;
		private System.Windows.Forms.Label _hardwareLbl;
		private System.Windows.Forms.ImageList _compatibleImages;
		/// <summary>
		/// Controls ending in 1 hold what the sensor reported and those ending in 2 hold what the
		/// embedded resource name gives. Each label sits in a panel of the same prefix, and that
		/// panel's back colour marks a mismatch.
		/// </summary>
		private System.Windows.Forms.Panel _version1Pnl;
		private System.Windows.Forms.Label _version1Lbl;
		private System.Windows.Forms.Panel _infrastructure1Pnl;
		private System.Windows.Forms.Panel _hardware2Pnl;
		private System.Windows.Forms.Panel _algorithms2Pnl;
		private System.Windows.Forms.Panel _infrastructure2Pnl;
		private System.Windows.Forms.Panel _version2Pnl;
		private System.Windows.Forms.Panel _fpga1Pnl;
		private System.Windows.Forms.Label _fpga1Lbl;
		private System.Windows.Forms.Panel _algorithms1Pnl;
		private System.Windows.Forms.Label _algorithms1Lbl;
		private System.Windows.Forms.Label _infrastructure1Lbl;
		private System.Windows.Forms.Panel _hardware1Pnl;
		private System.Windows.Forms.Label _hardware1Lbl;
		private System.Windows.Forms.Label _hardware2Lbl;
		private System.Windows.Forms.Label _algorithms2Lbl;
		private System.Windows.Forms.Label _infrastructure2Lbl;
		private System.Windows.Forms.Panel _fpga2Pnl;
		private System.Windows.Forms.Label _fpga2Lbl;
		private System.Windows.Forms.Label _version2Lbl;
		/// <summary>
		/// Source of the "Firmware" reply that RetrieveFirmwareVersion parses into the sensor
		/// column.
		/// </summary>
		private ClickDriver.Translator _translator;
		/// <summary>
		/// Passed by reference to UploadForm when the user installs.
		/// </summary>
		private ClickDriver.Driver _driver;
		/// <summary>
		/// True after a comparison whose FPGA columns differed, and it decides whether
		/// InstallBtnClick hands the FPGA resource name to UploadForm.
		/// </summary>
		private bool _uploadFPGA;
		
		/// <summary>
		/// Set false here, then only read and written through SuspendPing.
		/// </summary>
		private bool _suspendPing;
		/// <summary>
		/// Chosen by the caller. In InitForm it decides between loading size, icon and border from
		/// resources and only moving the column header.
		/// </summary>
		private bool _fullFramework;
		/// <summary>
		/// Result of the last DrawComparison, false until InitForm has run.
		/// </summary>
		private bool _compatible = false;
		/// <summary>
		/// Full manifest resource names as found by PopulateFields. They stay empty when no
		/// matching resource exists.
		/// </summary>
		private string _fpgaFilename = "";
		private string _dspFilename = "";
		
		/// <summary>
		/// Only stores the references and builds the controls. No device query happens until
		/// InitForm is called.
		/// </summary>
		public UpgradeForm(ref Translator translator, bool fullFramework, ref Driver driver)
		{
			_fullFramework = fullFramework;
			_translator = translator;
			_driver = driver;
			_suspendPing = false;
			_compatible = false;
			
			InitializeComponent();
		}
		
		/// <summary>
		/// _g is null if InitForm was never called.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (_g != null)
				_g.Dispose();
			base.Dispose(disposing);
		}
		
		public bool SuspendPing
		{
			get {return _suspendPing;}
			set {_suspendPing = value;}
		}
		
		/// <summary>
		/// Reflects the most recent comparison, so each recheck can change it.
		/// </summary>
		public bool Compatible
		{
			get {return _compatible;}
		}
		
		/// <summary>
		/// Builds the control tree: panel1 holds panel2, which holds panel3 with the install and
		/// recheck buttons, the picture and the message. The grid panels and header labels go
		/// directly on the form. Nearly every property is read from the form's resources by a
		/// "control.Property" key. The two images are added in order, and that order fixes indices
		/// 0 and 1.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WxConnectionJob.UpgradeForm));
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.panel3 = new System.Windows.Forms.Panel();
			this._installBtn = new System.Windows.Forms.Button();
			this._recheckBtn = new System.Windows.Forms.Button();
			this._sensorHandheldPic = new System.Windows.Forms.PictureBox();
			this._messageLbl = new System.Windows.Forms.Label();
			this._detailsBtn = new System.Windows.Forms.Button();
			this._columnsLbl = new System.Windows.Forms.Label();
			this._infrastructureLbl = new System.Windows.Forms.Label();
			this._versionLbl = new System.Windows.Forms.Label();
			this._fpgaLbl = new System.Windows.Forms.Label();
			this._algorithmsLbl = new System.Windows.Forms.Label();
			this._hardwareLbl = new System.Windows.Forms.Label();
			this._compatibleImages = new System.Windows.Forms.ImageList();
			this._version1Pnl = new System.Windows.Forms.Panel();
			this._version1Lbl = new System.Windows.Forms.Label();
			this._fpga1Pnl = new System.Windows.Forms.Panel();
			this._fpga1Lbl = new System.Windows.Forms.Label();
			this._algorithms1Pnl = new System.Windows.Forms.Panel();
			this._algorithms1Lbl = new System.Windows.Forms.Label();
			this._infrastructure1Pnl = new System.Windows.Forms.Panel();
			this._infrastructure1Lbl = new System.Windows.Forms.Label();
			this._hardware1Pnl = new System.Windows.Forms.Panel();
			this._hardware1Lbl = new System.Windows.Forms.Label();
			this._hardware2Pnl = new System.Windows.Forms.Panel();
			this._hardware2Lbl = new System.Windows.Forms.Label();
			this._algorithms2Pnl = new System.Windows.Forms.Panel();
			this._algorithms2Lbl = new System.Windows.Forms.Label();
			this._infrastructure2Pnl = new System.Windows.Forms.Panel();
			this._infrastructure2Lbl = new System.Windows.Forms.Label();
			this._fpga2Pnl = new System.Windows.Forms.Panel();
			this._fpga2Lbl = new System.Windows.Forms.Label();
			this._version2Pnl = new System.Windows.Forms.Panel();
			this._version2Lbl = new System.Windows.Forms.Label();
			
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.Controls.Add(this.panel2);
			this.panel1.Enabled = ((bool)(resources.GetObject("panel1.Enabled")));
			this.panel1.Location = ((System.Drawing.Point)(resources.GetObject("panel1.Location")));
			this.panel1.Size = ((System.Drawing.Size)(resources.GetObject("panel1.Size")));
			this.panel1.Text = resources.GetString("panel1.Text");
			this.panel1.Visible = ((bool)(resources.GetObject("panel1.Visible")));
			
			this.panel2.BackColor = System.Drawing.Color.FromArgb(42, 104, 37);
			this.panel2.Controls.Add(this.panel3);
			this.panel2.Enabled = ((bool)(resources.GetObject("panel2.Enabled")));
			this.panel2.Location = ((System.Drawing.Point)(resources.GetObject("panel2.Location")));
			this.panel2.Size = ((System.Drawing.Size)(resources.GetObject("panel2.Size")));
			this.panel2.Text = resources.GetString("panel2.Text");
			this.panel2.Visible = ((bool)(resources.GetObject("panel2.Visible")));
			
			this.panel3.BackColor = System.Drawing.Color.White;
			this.panel3.Controls.Add(this._installBtn);
			this.panel3.Controls.Add(this._recheckBtn);
			this.panel3.Controls.Add(this._sensorHandheldPic);
			this.panel3.Controls.Add(this._messageLbl);
			this.panel3.Enabled = ((bool)(resources.GetObject("panel3.Enabled")));
			this.panel3.Location = ((System.Drawing.Point)(resources.GetObject("panel3.Location")));
			this.panel3.Size = ((System.Drawing.Size)(resources.GetObject("panel3.Size")));
			this.panel3.Text = resources.GetString("panel3.Text");
			this.panel3.Visible = ((bool)(resources.GetObject("panel3.Visible")));
			
			this._installBtn.Enabled = ((bool)(resources.GetObject("_installBtn.Enabled")));
			this._installBtn.Font = ((System.Drawing.Font)(resources.GetObject("_installBtn.Font")));
			this._installBtn.Location = ((System.Drawing.Point)(resources.GetObject("_installBtn.Location")));
			this._installBtn.Size = ((System.Drawing.Size)(resources.GetObject("_installBtn.Size")));
			this._installBtn.Text = resources.GetString("_installBtn.Text");
			this._installBtn.Visible = ((bool)(resources.GetObject("_installBtn.Visible")));
			this._installBtn.Click += new System.EventHandler(this.InstallBtnClick);
			
			this._recheckBtn.Enabled = ((bool)(resources.GetObject("_recheckBtn.Enabled")));
			this._recheckBtn.Font = ((System.Drawing.Font)(resources.GetObject("_recheckBtn.Font")));
			this._recheckBtn.Location = ((System.Drawing.Point)(resources.GetObject("_recheckBtn.Location")));
			this._recheckBtn.Size = ((System.Drawing.Size)(resources.GetObject("_recheckBtn.Size")));
			this._recheckBtn.Text = resources.GetString("_recheckBtn.Text");
			this._recheckBtn.Visible = ((bool)(resources.GetObject("_recheckBtn.Visible")));
			this._recheckBtn.Click += new System.EventHandler(this.RecheckBtnClick);
			
			this._sensorHandheldPic.Image = ((System.Drawing.Image)(resources.GetObject("_sensorHandheldPic.Image")));
			this._sensorHandheldPic.Location = ((System.Drawing.Point)(resources.GetObject("_sensorHandheldPic.Location")));
			this._sensorHandheldPic.Size = ((System.Drawing.Size)(resources.GetObject("_sensorHandheldPic.Size")));
			this._sensorHandheldPic.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("_sensorHandheldPic.SizeMode")));
			this._sensorHandheldPic.Text = resources.GetString("_sensorHandheldPic.Text");
			this._sensorHandheldPic.Visible = ((bool)(resources.GetObject("_sensorHandheldPic.Visible")));
			
			this._messageLbl.Enabled = ((bool)(resources.GetObject("_messageLbl.Enabled")));
			this._messageLbl.Font = ((System.Drawing.Font)(resources.GetObject("_messageLbl.Font")));
			this._messageLbl.Location = ((System.Drawing.Point)(resources.GetObject("_messageLbl.Location")));
			this._messageLbl.Size = ((System.Drawing.Size)(resources.GetObject("_messageLbl.Size")));
			this._messageLbl.Text = resources.GetString("_messageLbl.Text");
			this._messageLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_messageLbl.TextAlign")));
			this._messageLbl.Visible = ((bool)(resources.GetObject("_messageLbl.Visible")));
			
			this._detailsBtn.Enabled = ((bool)(resources.GetObject("_detailsBtn.Enabled")));
			this._detailsBtn.Font = ((System.Drawing.Font)(resources.GetObject("_detailsBtn.Font")));
			this._detailsBtn.Location = ((System.Drawing.Point)(resources.GetObject("_detailsBtn.Location")));
			this._detailsBtn.Size = ((System.Drawing.Size)(resources.GetObject("_detailsBtn.Size")));
			this._detailsBtn.Text = resources.GetString("_detailsBtn.Text");
			this._detailsBtn.Visible = ((bool)(resources.GetObject("_detailsBtn.Visible")));
			this._detailsBtn.Click += new System.EventHandler(this.DetailsBtnClick);
			
			this._columnsLbl.Enabled = ((bool)(resources.GetObject("_columnsLbl.Enabled")));
			this._columnsLbl.Font = ((System.Drawing.Font)(resources.GetObject("_columnsLbl.Font")));
			this._columnsLbl.ForeColor = System.Drawing.Color.White;
			this._columnsLbl.Location = ((System.Drawing.Point)(resources.GetObject("_columnsLbl.Location")));
			this._columnsLbl.Size = ((System.Drawing.Size)(resources.GetObject("_columnsLbl.Size")));
			this._columnsLbl.Text = resources.GetString("_columnsLbl.Text");
			this._columnsLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_columnsLbl.TextAlign")));
			this._columnsLbl.Visible = ((bool)(resources.GetObject("_columnsLbl.Visible")));
			
			this._infrastructureLbl.Enabled = ((bool)(resources.GetObject("_infrastructureLbl.Enabled")));
			this._infrastructureLbl.Font = ((System.Drawing.Font)(resources.GetObject("_infrastructureLbl.Font")));
			this._infrastructureLbl.ForeColor = System.Drawing.Color.White;
			this._infrastructureLbl.Location = ((System.Drawing.Point)(resources.GetObject("_infrastructureLbl.Location")));
			this._infrastructureLbl.Size = ((System.Drawing.Size)(resources.GetObject("_infrastructureLbl.Size")));
			this._infrastructureLbl.Text = resources.GetString("_infrastructureLbl.Text");
			this._infrastructureLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_infrastructureLbl.TextAlign")));
			this._infrastructureLbl.Visible = ((bool)(resources.GetObject("_infrastructureLbl.Visible")));
			
			this._versionLbl.Enabled = ((bool)(resources.GetObject("_versionLbl.Enabled")));
			this._versionLbl.Font = ((System.Drawing.Font)(resources.GetObject("_versionLbl.Font")));
			this._versionLbl.ForeColor = System.Drawing.Color.White;
			this._versionLbl.Location = ((System.Drawing.Point)(resources.GetObject("_versionLbl.Location")));
			this._versionLbl.Size = ((System.Drawing.Size)(resources.GetObject("_versionLbl.Size")));
			this._versionLbl.Text = resources.GetString("_versionLbl.Text");
			this._versionLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_versionLbl.TextAlign")));
			this._versionLbl.Visible = ((bool)(resources.GetObject("_versionLbl.Visible")));
			
			this._fpgaLbl.Enabled = ((bool)(resources.GetObject("_fpgaLbl.Enabled")));
			this._fpgaLbl.Font = ((System.Drawing.Font)(resources.GetObject("_fpgaLbl.Font")));
			this._fpgaLbl.ForeColor = System.Drawing.Color.White;
			this._fpgaLbl.Location = ((System.Drawing.Point)(resources.GetObject("_fpgaLbl.Location")));
			this._fpgaLbl.Size = ((System.Drawing.Size)(resources.GetObject("_fpgaLbl.Size")));
			this._fpgaLbl.Text = resources.GetString("_fpgaLbl.Text");
			this._fpgaLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_fpgaLbl.TextAlign")));
			this._fpgaLbl.Visible = ((bool)(resources.GetObject("_fpgaLbl.Visible")));
			
			this._algorithmsLbl.Enabled = ((bool)(resources.GetObject("_algorithmsLbl.Enabled")));
			this._algorithmsLbl.Font = ((System.Drawing.Font)(resources.GetObject("_algorithmsLbl.Font")));
			this._algorithmsLbl.ForeColor = System.Drawing.Color.White;
			this._algorithmsLbl.Location = ((System.Drawing.Point)(resources.GetObject("_algorithmsLbl.Location")));
			this._algorithmsLbl.Size = ((System.Drawing.Size)(resources.GetObject("_algorithmsLbl.Size")));
			this._algorithmsLbl.Text = resources.GetString("_algorithmsLbl.Text");
			this._algorithmsLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_algorithmsLbl.TextAlign")));
			this._algorithmsLbl.Visible = ((bool)(resources.GetObject("_algorithmsLbl.Visible")));
			
			this._hardwareLbl.Enabled = ((bool)(resources.GetObject("_hardwareLbl.Enabled")));
			this._hardwareLbl.Font = ((System.Drawing.Font)(resources.GetObject("_hardwareLbl.Font")));
			this._hardwareLbl.ForeColor = System.Drawing.Color.White;
			this._hardwareLbl.Location = ((System.Drawing.Point)(resources.GetObject("_hardwareLbl.Location")));
			this._hardwareLbl.Size = ((System.Drawing.Size)(resources.GetObject("_hardwareLbl.Size")));
			this._hardwareLbl.Text = resources.GetString("_hardwareLbl.Text");
			this._hardwareLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_hardwareLbl.TextAlign")));
			this._hardwareLbl.Visible = ((bool)(resources.GetObject("_hardwareLbl.Visible")));
			
			this._compatibleImages.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this._compatibleImages.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this._compatibleImages.ImageSize = ((System.Drawing.Size)(resources.GetObject("_compatibleImages.ImageSize")));
			
			this._version1Pnl.BackColor = System.Drawing.Color.White;
			this._version1Pnl.Controls.Add(this._version1Lbl);
			this._version1Pnl.Enabled = ((bool)(resources.GetObject("_version1Pnl.Enabled")));
			this._version1Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_version1Pnl.Location")));
			this._version1Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_version1Pnl.Size")));
			this._version1Pnl.Text = resources.GetString("_version1Pnl.Text");
			this._version1Pnl.Visible = ((bool)(resources.GetObject("_version1Pnl.Visible")));
			
			this._version1Lbl.Enabled = ((bool)(resources.GetObject("_version1Lbl.Enabled")));
			this._version1Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_version1Lbl.Font")));
			this._version1Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_version1Lbl.Location")));
			this._version1Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_version1Lbl.Size")));
			this._version1Lbl.Text = resources.GetString("_version1Lbl.Text");
			this._version1Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_version1Lbl.TextAlign")));
			this._version1Lbl.Visible = ((bool)(resources.GetObject("_version1Lbl.Visible")));
			
			this._fpga1Pnl.BackColor = System.Drawing.Color.White;
			this._fpga1Pnl.Controls.Add(this._fpga1Lbl);
			this._fpga1Pnl.Enabled = ((bool)(resources.GetObject("_fpga1Pnl.Enabled")));
			this._fpga1Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_fpga1Pnl.Location")));
			this._fpga1Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_fpga1Pnl.Size")));
			this._fpga1Pnl.Text = resources.GetString("_fpga1Pnl.Text");
			this._fpga1Pnl.Visible = ((bool)(resources.GetObject("_fpga1Pnl.Visible")));
			
			this._fpga1Lbl.Enabled = ((bool)(resources.GetObject("_fpga1Lbl.Enabled")));
			this._fpga1Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_fpga1Lbl.Font")));
			this._fpga1Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_fpga1Lbl.Location")));
			this._fpga1Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_fpga1Lbl.Size")));
			this._fpga1Lbl.Text = resources.GetString("_fpga1Lbl.Text");
			this._fpga1Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_fpga1Lbl.TextAlign")));
			this._fpga1Lbl.Visible = ((bool)(resources.GetObject("_fpga1Lbl.Visible")));
			
			this._algorithms1Pnl.BackColor = System.Drawing.Color.White;
			this._algorithms1Pnl.Controls.Add(this._algorithms1Lbl);
			this._algorithms1Pnl.Enabled = ((bool)(resources.GetObject("_algorithms1Pnl.Enabled")));
			this._algorithms1Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_algorithms1Pnl.Location")));
			this._algorithms1Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_algorithms1Pnl.Size")));
			this._algorithms1Pnl.Text = resources.GetString("_algorithms1Pnl.Text");
			this._algorithms1Pnl.Visible = ((bool)(resources.GetObject("_algorithms1Pnl.Visible")));
			
			this._algorithms1Lbl.Enabled = ((bool)(resources.GetObject("_algorithms1Lbl.Enabled")));
			this._algorithms1Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_algorithms1Lbl.Font")));
			this._algorithms1Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_algorithms1Lbl.Location")));
			this._algorithms1Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_algorithms1Lbl.Size")));
			this._algorithms1Lbl.Text = resources.GetString("_algorithms1Lbl.Text");
			this._algorithms1Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_algorithms1Lbl.TextAlign")));
			this._algorithms1Lbl.Visible = ((bool)(resources.GetObject("_algorithms1Lbl.Visible")));
			
			this._infrastructure1Pnl.BackColor = System.Drawing.Color.White;
			this._infrastructure1Pnl.Controls.Add(this._infrastructure1Lbl);
			this._infrastructure1Pnl.Enabled = ((bool)(resources.GetObject("_infrastructure1Pnl.Enabled")));
			this._infrastructure1Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_infrastructure1Pnl.Location")));
			this._infrastructure1Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_infrastructure1Pnl.Size")));
			this._infrastructure1Pnl.Text = resources.GetString("_infrastructure1Pnl.Text");
			this._infrastructure1Pnl.Visible = ((bool)(resources.GetObject("_infrastructure1Pnl.Visible")));
			
			this._infrastructure1Lbl.Enabled = ((bool)(resources.GetObject("_infrastructure1Lbl.Enabled")));
			this._infrastructure1Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_infrastructure1Lbl.Font")));
			this._infrastructure1Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_infrastructure1Lbl.Location")));
			this._infrastructure1Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_infrastructure1Lbl.Size")));
			this._infrastructure1Lbl.Text = resources.GetString("_infrastructure1Lbl.Text");
			this._infrastructure1Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_infrastructure1Lbl.TextAlign")));
			this._infrastructure1Lbl.Visible = ((bool)(resources.GetObject("_infrastructure1Lbl.Visible")));
			
			this._hardware1Pnl.BackColor = System.Drawing.Color.White;
			this._hardware1Pnl.Controls.Add(this._hardware1Lbl);
			this._hardware1Pnl.Enabled = ((bool)(resources.GetObject("_hardware1Pnl.Enabled")));
			this._hardware1Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_hardware1Pnl.Location")));
			this._hardware1Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_hardware1Pnl.Size")));
			this._hardware1Pnl.Text = resources.GetString("_hardware1Pnl.Text");
			this._hardware1Pnl.Visible = ((bool)(resources.GetObject("_hardware1Pnl.Visible")));
			
			this._hardware1Lbl.Enabled = ((bool)(resources.GetObject("_hardware1Lbl.Enabled")));
			this._hardware1Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_hardware1Lbl.Font")));
			this._hardware1Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_hardware1Lbl.Location")));
			this._hardware1Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_hardware1Lbl.Size")));
			this._hardware1Lbl.Text = resources.GetString("_hardware1Lbl.Text");
			this._hardware1Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_hardware1Lbl.TextAlign")));
			this._hardware1Lbl.Visible = ((bool)(resources.GetObject("_hardware1Lbl.Visible")));
			
			this._hardware2Pnl.BackColor = System.Drawing.Color.White;
			this._hardware2Pnl.Controls.Add(this._hardware2Lbl);
			this._hardware2Pnl.Enabled = ((bool)(resources.GetObject("_hardware2Pnl.Enabled")));
			this._hardware2Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_hardware2Pnl.Location")));
			this._hardware2Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_hardware2Pnl.Size")));
			this._hardware2Pnl.Text = resources.GetString("_hardware2Pnl.Text");
			this._hardware2Pnl.Visible = ((bool)(resources.GetObject("_hardware2Pnl.Visible")));
			
			this._hardware2Lbl.Enabled = ((bool)(resources.GetObject("_hardware2Lbl.Enabled")));
			this._hardware2Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_hardware2Lbl.Font")));
			this._hardware2Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_hardware2Lbl.Location")));
			this._hardware2Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_hardware2Lbl.Size")));
			this._hardware2Lbl.Text = resources.GetString("_hardware2Lbl.Text");
			this._hardware2Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_hardware2Lbl.TextAlign")));
			this._hardware2Lbl.Visible = ((bool)(resources.GetObject("_hardware2Lbl.Visible")));
			this._algorithms2Pnl.BackColor = System.Drawing.Color.White;
			this._algorithms2Pnl.Controls.Add(this._algorithms2Lbl);
			this._algorithms2Pnl.Enabled = ((bool)(resources.GetObject("_algorithms2Pnl.Enabled")));
			this._algorithms2Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_algorithms2Pnl.Location")));
			this._algorithms2Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_algorithms2Pnl.Size")));
			this._algorithms2Pnl.Text = resources.GetString("_algorithms2Pnl.Text");
			this._algorithms2Pnl.Visible = ((bool)(resources.GetObject("_algorithms2Pnl.Visible")));
			this._algorithms2Lbl.Enabled = ((bool)(resources.GetObject("_algorithms2Lbl.Enabled")));
			this._algorithms2Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_algorithms2Lbl.Font")));
			this._algorithms2Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_algorithms2Lbl.Location")));
			this._algorithms2Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_algorithms2Lbl.Size")));
			this._algorithms2Lbl.Text = resources.GetString("_algorithms2Lbl.Text");
			this._algorithms2Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_algorithms2Lbl.TextAlign")));
			this._algorithms2Lbl.Visible = ((bool)(resources.GetObject("_algorithms2Lbl.Visible")));
			this._infrastructure2Pnl.BackColor = System.Drawing.Color.White;
			this._infrastructure2Pnl.Controls.Add(this._infrastructure2Lbl);
			this._infrastructure2Pnl.Enabled = ((bool)(resources.GetObject("_infrastructure2Pnl.Enabled")));
			this._infrastructure2Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_infrastructure2Pnl.Location")));
			this._infrastructure2Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_infrastructure2Pnl.Size")));
			this._infrastructure2Pnl.Text = resources.GetString("_infrastructure2Pnl.Text");
			this._infrastructure2Pnl.Visible = ((bool)(resources.GetObject("_infrastructure2Pnl.Visible")));
			this._infrastructure2Lbl.Enabled = ((bool)(resources.GetObject("_infrastructure2Lbl.Enabled")));
			this._infrastructure2Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_infrastructure2Lbl.Font")));
			this._infrastructure2Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_infrastructure2Lbl.Location")));
			this._infrastructure2Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_infrastructure2Lbl.Size")));
			this._infrastructure2Lbl.Text = resources.GetString("_infrastructure2Lbl.Text");
			this._infrastructure2Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_infrastructure2Lbl.TextAlign")));
			this._infrastructure2Lbl.Visible = ((bool)(resources.GetObject("_infrastructure2Lbl.Visible")));
			this._fpga2Pnl.BackColor = System.Drawing.Color.White;
			
			this._fpga2Pnl.Controls.Add(this._fpga2Lbl);
			this._fpga2Pnl.Enabled = ((bool)(resources.GetObject("_fpga2Pnl.Enabled")));
			this._fpga2Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_fpga2Pnl.Location")));
			this._fpga2Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_fpga2Pnl.Size")));
			this._fpga2Pnl.Text = resources.GetString("_fpga2Pnl.Text");
			this._fpga2Pnl.Visible = ((bool)(resources.GetObject("_fpga2Pnl.Visible")));
			
			this._fpga2Lbl.Enabled = ((bool)(resources.GetObject("_fpga2Lbl.Enabled")));
			this._fpga2Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_fpga2Lbl.Font")));
			this._fpga2Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_fpga2Lbl.Location")));
			this._fpga2Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_fpga2Lbl.Size")));
			this._fpga2Lbl.Text = resources.GetString("_fpga2Lbl.Text");
			this._fpga2Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_fpga2Lbl.TextAlign")));
			this._fpga2Lbl.Visible = ((bool)(resources.GetObject("_fpga2Lbl.Visible")));
			
			this._version2Pnl.BackColor = System.Drawing.Color.White;
			this._version2Pnl.Controls.Add(this._version2Lbl);
			this._version2Pnl.Enabled = ((bool)(resources.GetObject("_version2Pnl.Enabled")));
			this._version2Pnl.Location = ((System.Drawing.Point)(resources.GetObject("_version2Pnl.Location")));
			this._version2Pnl.Size = ((System.Drawing.Size)(resources.GetObject("_version2Pnl.Size")));
			this._version2Pnl.Text = resources.GetString("_version2Pnl.Text");
			this._version2Pnl.Visible = ((bool)(resources.GetObject("_version2Pnl.Visible")));
			
			this._version2Lbl.Enabled = ((bool)(resources.GetObject("_version2Lbl.Enabled")));
			this._version2Lbl.Font = ((System.Drawing.Font)(resources.GetObject("_version2Lbl.Font")));
			this._version2Lbl.Location = ((System.Drawing.Point)(resources.GetObject("_version2Lbl.Location")));
			this._version2Lbl.Size = ((System.Drawing.Size)(resources.GetObject("_version2Lbl.Size")));
			this._version2Lbl.Text = resources.GetString("_version2Lbl.Text");
			this._version2Lbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_version2Lbl.TextAlign")));
			this._version2Lbl.Visible = ((bool)(resources.GetObject("_version2Lbl.Visible")));
			
			this.Controls.Add(this._hardware2Pnl);
			this.Controls.Add(this._algorithms2Pnl);
			this.Controls.Add(this._infrastructure2Pnl);
			this.Controls.Add(this._fpga2Pnl);
			this.Controls.Add(this._version2Pnl);
			this.Controls.Add(this._hardware1Pnl);
			this.Controls.Add(this._algorithms1Pnl);
			this.Controls.Add(this._infrastructure1Pnl);
			this.Controls.Add(this._fpga1Pnl);
			this.Controls.Add(this._version1Pnl);
			this.Controls.Add(this._hardwareLbl);
			this.Controls.Add(this._algorithmsLbl);
			this.Controls.Add(this._fpgaLbl);
			this.Controls.Add(this._versionLbl);
			this.Controls.Add(this._infrastructureLbl);
			this.Controls.Add(this._columnsLbl);
			this.Controls.Add(this._detailsBtn);
			this.Controls.Add(this.panel1);
		}
		
		/// <summary>
		/// _g, which Dispose releases, is only created here. The steps below must stay in order:
		/// clear, then read the embedded versions, then read the sensor, then compare.
		/// </summary>
		public void InitForm(int x, int y)
		{
			_g = this.CreateGraphics();
			
			ResourceManager resources = new System.Resources.ResourceManager(typeof(WxConnectionJob.UpgradeForm));
			// Same green as panel2, so the form background and the inner frame match.
			this.BackColor = System.Drawing.Color.FromArgb(42, 104, 37);
			this.Text = resources.GetString("$this.Text");
			
			// On the full framework the window gets its size, font, icon and a fixed,
			// non-resizable border from resources. Otherwise only the column header is moved to a
			// fixed point.
			if (_fullFramework)
			{
				_detailsBtn.ForeColor = Color.Black;
				_detailsBtn.BackColor = Color.White;

				this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
				this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
				this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
				this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
				this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
				this.MaximizeBox = false;
				this.MinimizeBox = false;
				this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			}
			else
				_columnsLbl.Location = new Point(132, 152);
			
			_uploadFPGA = false;
			
			// The caption must start as "Details >>" so the first click on Details shows the grid.
			_detailsBtn.Text = "Details >>";
			_columnsLbl.Visible = false;
			_versionLbl.Visible = false;
			_fpgaLbl.Visible = false;
			_infrastructureLbl.Visible = false;
			_algorithmsLbl.Visible = false;
			_hardwareLbl.Visible = false;
			_version1Pnl.Visible = false;
			_fpga1Pnl.Visible = false;
			_infrastructure1Pnl.Visible = false;
			_algorithms1Pnl.Visible = false;
			_hardware1Pnl.Visible = false;
			_version2Pnl.Visible = false;
			_fpga2Pnl.Visible = false;
			_infrastructure2Pnl.Visible = false;
			_algorithms2Pnl.Visible = false;
			_hardware2Pnl.Visible = false;
			
			ClearAllFields();
			PopulateFields();
			RetrieveFirmwareVersion();
			DisplayCompatibility(DrawComparison());
			
			// The requested position is applied only after the sensor has been queried and the
			// result drawn.
			this.Location = new System.Drawing.Point(x, y);
			Cursor.Current = Cursors.Default;
			panel1.Visible = true;
		}
		
		/// <summary>
		/// The wait message and the neutral image are shown before the query so the user sees the
		/// recheck start. The fields are cleared first so that stale sensor values cannot be
		/// compared again if the sensor no longer answers.
		/// </summary>
		private void RecheckBtnClick(object sender, System.EventArgs e)
		{
			// The cursor returns to default before the query runs, so the query itself runs with
			// the normal cursor.
			Cursor.Current = Cursors.WaitCursor;
			
			_sensorHandheldPic.Image = _compatibleImages.Images[0];
			_messageLbl.Text = "Querying sensor's version of embedded software...";
			_installBtn.Visible = false;

			ClearAllFields();
			// ClearAllFields has already called Refresh, so the wait message and empty grid are
			// painted. The half-second sleep blocks the UI thread and keeps them on screen before
			// the new values arrive.
			System.Threading.Thread.Sleep(500);
			
			Cursor.Current = Cursors.Default;
			
			PopulateFields();
			RetrieveFirmwareVersion();
			DisplayCompatibility(DrawComparison());
		}
		
		/// <summary>
		/// Shows or hides the same sixteen controls, six header labels and ten value panels. This
		/// list, the other branch and the list in InitForm must name the same controls.
		/// </summary>
		private void DetailsBtnClick(object sender, System.EventArgs e)
		{
			// The button caption doubles as the toggle state, so the two caption strings here must
			// match the ones set in InitForm and in each branch below.
			if (_detailsBtn.Text == "Details >>")
			{
				_detailsBtn.Text = "<< Hide";
				_columnsLbl.Visible = true;
				_versionLbl.Visible = true;
				_fpgaLbl.Visible = true;
				_infrastructureLbl.Visible = true;
				_algorithmsLbl.Visible = true;
				_hardwareLbl.Visible = true;
				_version1Pnl.Visible = true;
				_fpga1Pnl.Visible = true;
				_infrastructure1Pnl.Visible = true;
				_algorithms1Pnl.Visible = true;
				_hardware1Pnl.Visible = true;
				_version2Pnl.Visible = true;
				_fpga2Pnl.Visible = true;
				_infrastructure2Pnl.Visible = true;
				_algorithms2Pnl.Visible = true;
				_hardware2Pnl.Visible = true;
			}
			else
			{
				_detailsBtn.Text = "Details >>";
				_columnsLbl.Visible = false;
				_versionLbl.Visible = false;
				_fpgaLbl.Visible = false;
				_infrastructureLbl.Visible = false;
				_algorithmsLbl.Visible = false;
				_hardwareLbl.Visible = false;
				_version1Pnl.Visible = false;
				_fpga1Pnl.Visible = false;
				_infrastructure1Pnl.Visible = false;
				_algorithms1Pnl.Visible = false;
				_hardware1Pnl.Visible = false;
				_version2Pnl.Visible = false;
				_fpga2Pnl.Visible = false;
				_infrastructure2Pnl.Visible = false;
				_algorithms2Pnl.Visible = false;
				_hardware2Pnl.Visible = false;
			}
		}
		
		/// <summary>
		/// The image index is 0 for a match and 1 for a mismatch, in the order the images were
		/// added to _compatibleImages. With Install hidden, the Recheck button moves to the centre.
		/// </summary>
		private void DisplayCompatibility(bool compatible)
		{
			if (compatible == true)
			{
				_sensorHandheldPic.Image = _compatibleImages.Images[0];
				_messageLbl.Text = "The sensor's version of embedded software is the same as this version of SmartSensor Manager.";
				_installBtn.Visible = false;
				// With Install hidden the recheck button sits at x 78 instead of 6, beside the
				// slot Install would take.
				_recheckBtn.Location = new Point(78, 100);
			}
			else
			{
				_sensorHandheldPic.Image = _compatibleImages.Images[1];
				_messageLbl.Text = "The sensor's version of embedded software may NOT be compatible with this version of SmartSensor Manager.";
				_installBtn.Visible = true;
				_recheckBtn.Location = new Point(6, 100);
			}
		}
		
		/// <summary>
		/// Fills only the sensor column. Token 1 of the split reply is skipped, because the FPGA
		/// value is taken from the FPGA tag instead. Tokens past index 5 are ignored. A reply with
		/// fewer tokens leaves the later labels empty.
		/// </summary>
		private void RetrieveFirmwareVersion()
		{
			string versionInfo;
			string[] tokens;
			int index;
			string version;
			int intVersion;
			
			// The reply is expected as "Firmware=DSP: fw_<ver> FPGA: <4 digits> ..." followed by
			// the dot-separated fields. An early return leaves the sensor column empty.
			versionInfo = _translator.Get("Firmware");
			
			// Be sure connected...
			if (versionInfo == "Not Connected!" || versionInfo == "")
				return;
			
			// Error replies contain "WXERR_" and leave the sensor column empty.
			if (versionInfo.IndexOf("WXERR_") >= 0)
				return;

			// The DSP prefix "Firmware=DSP: fw_" is 17 characters long, so Remove(index, 17)
			// strips exactly that prefix. The dotted version string that follows is what gets
			// split into fields below.
			if ((index = versionInfo.IndexOf("Firmware=DSP: fw_")) >= 0)
			{
				// The prefix is searched anywhere in the reply. When it is absent the whole reply
				// is split unchanged, and the FPGA label stays empty.
				versionInfo = versionInfo.Remove(index, 17);
				
				// " FPGA: " is 7 characters, and the FPGA number is the next 4 characters.
				// Remove(index, 11) drops both, so the FPGA part does not end up in the dot-split
				// tokens. If the FPGA field is not exactly four digits, the split goes wrong, and
				// Convert.ToInt32 throws on non-digits.
				if ((index = versionInfo.IndexOf(" FPGA: ")) >= 0)
				{
					version = versionInfo.Substring(index + 7, 4);
					// The int round-trip drops leading zeros, so "0042" shows as "42". The
					// embedded-resource FPGA token is compared as raw text, so it must carry no
					// leading zeros either, or it will never match.
					intVersion = Convert.ToInt32(version);
					_fpga1Lbl.Text = intVersion.ToString();
					
					versionInfo = versionInfo.Remove(index, 11);
				}
			}
			
			// Example: "Firmware=DSP: fw_5 FPGA: 0042.0.7.3.2.1" becomes "5 FPGA: 0042.0.7.3.2.1".
			// FPGA is read as 42, and removing " FPGA: 0042" leaves "5.0.7.3.2.1". That gives
			// version 5, infrastructure 7, algorithms 3 and hardware "2.1".
			tokens = versionInfo.Split(new char[] {'.'});
			
			for (int i = 0; i < tokens.Length; i++)
			{
				switch (i)
				{
					case 0:
						_version1Lbl.Text = tokens[0];
						break;
						
					case 1:
						break;
					
					case 2:
						_infrastructure1Lbl.Text = tokens[2];
						break;
					
					case 3:
						_algorithms1Lbl.Text = tokens[3];
						break;
					
					case 4:
						_hardware1Lbl.Text = tokens[4];
						break;
						
					// The hardware value spans two dot-separated tokens, as in "3.1", so token 5
					// is appended to token 4 with the dot put back. PopulateFields builds the
					// resource side the same way.
					case 5:
						_hardware1Lbl.Text += ".";
						_hardware1Lbl.Text += tokens[5];
						break;
				}
			}
			
			// The handler runs on the UI thread without returning to the message loop, so Refresh
			// is what makes the new values appear at once.
			Refresh();
		}
		
		private bool DrawComparison()
		{
			// The result starts as true and any differing column clears it. Empty labels compare
			// equal, so when the sensor did not answer and the resource was missing, the dialog
			// reports the two as compatible.
			_compatible = true;
			_uploadFPGA = false;

			// Values are compared as exact strings, so case, spaces and leading zeros all count as
			// differences. Both panels of a differing pair turn red with white text together.
			if (_version1Lbl.Text != _version2Lbl.Text)
			{
				_version1Pnl.BackColor = Color.Red;
				_version1Lbl.ForeColor = Color.White;
				_version2Pnl.BackColor = Color.Red;
				_version2Lbl.ForeColor = Color.White;
				_compatible = false;
			}
			
			if (_fpga1Lbl.Text != _fpga2Lbl.Text)
			{
				_fpga1Pnl.BackColor = Color.Red;
				_fpga1Lbl.ForeColor = Color.White;
				_fpga2Pnl.BackColor = Color.Red;
				_fpga2Lbl.ForeColor = Color.White;
				// _uploadFPGA is set only here and cleared above, so each recheck decides it anew.
				_uploadFPGA = true;
				_compatible = false;
			}
			
			if (_infrastructure1Lbl.Text != _infrastructure2Lbl.Text)
			{
				_infrastructure1Pnl.BackColor = Color.Red;
				_infrastructure1Lbl.ForeColor = Color.White;
				_infrastructure2Pnl.BackColor = Color.Red;
				_infrastructure2Lbl.ForeColor = Color.White;
				_compatible = false;
			}
			
			if (_algorithms1Lbl.Text != _algorithms2Lbl.Text)
			{
				_algorithms1Pnl.BackColor = Color.Red;
				_algorithms1Lbl.ForeColor = Color.White;
				_algorithms2Pnl.BackColor = Color.Red;
				_algorithms2Lbl.ForeColor = Color.White;
				_compatible = false;
			}
			
			if (_hardware1Lbl.Text != _hardware2Lbl.Text)
			{
				_hardware1Pnl.BackColor = Color.Red;
				_hardware1Lbl.ForeColor = Color.White;
				_hardware2Pnl.BackColor = Color.Red;
				_hardware2Lbl.ForeColor = Color.White;
				_compatible = false;
			}
			
			return _compatible;
		}
		
		private void PopulateFields()
		{
			string[] tokens;
			
			// Access the embedded resources.
			Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

			// Names are scanned in the order the assembly lists them.
			string[] resources = assembly.GetManifestResourceNames();
			
			// Iterate through the resources...
			for (int i = 0; i < resources.Length; i++)
			{
				// When several resources match either prefix, the last one in manifest order wins,
				// both for the filenames and for the displayed fields.
				if (resources[i].StartsWith("WxConnectionJob.fp_"))
					_fpgaFilename = resources[i];
				
				if (resources[i].StartsWith("WxConnectionJob.fw_"))
				{
					// "WxConnectionJob.fw_" is 19 characters, and the last 4 characters are taken
					// as the file extension. For example, "WxConnectionJob.fw_5.42.3.7.2.1.bin"
					// leaves "5.42.3.7.2.1". Names with fewer than six dot-separated parts throw
					// IndexOutOfRangeException on tokens[5].
					string name = resources[i].Remove(0, 19);
					// The last four characters are removed whatever they are, so the extension
					// must be exactly three letters plus the dot.
					name = name.Remove(name.Length - 4, 4);
					tokens = name.Split(new char[] {'.'});
					
					_version2Lbl.Text = tokens[0];
					_fpga2Lbl.Text = tokens[1];
					_infrastructure2Lbl.Text = tokens[2];
					_algorithms2Lbl.Text = tokens[3];
					_hardware2Lbl.Text = tokens[4];
					_hardware2Lbl.Text += ".";
					_hardware2Lbl.Text += tokens[5];
					
					// The full resource name, not the trimmed version text, is what UploadForm
					// later receives.
					_dspFilename = resources[i];
				}
			}
		}
		
		/// <summary>
		/// Both text and colours are reset. DrawComparison only paints mismatches red and never
		/// paints matches back to white, so stale red from an earlier check would otherwise remain.
		/// </summary>
		private void ClearAllFields()
		{
			// Empty text is the "no value" marker that DrawComparison then compares. Both columns
			// are cleared, so PopulateFields must run again after every clear.
			_version1Lbl.Text = "";
			_fpga1Lbl.Text = "";
			_infrastructure1Lbl.Text = "";
			_algorithms1Lbl.Text = "";
			_hardware1Lbl.Text = "";
			_version2Lbl.Text = "";
			_fpga2Lbl.Text = "";
			_infrastructure2Lbl.Text = "";
			_algorithms2Lbl.Text = "";
			_hardware2Lbl.Text = "";
			
			_version1Pnl.BackColor = Color.White;
			_version1Lbl.ForeColor = Color.Black;
			_version2Pnl.BackColor = Color.White;
			_version2Lbl.ForeColor = Color.Black;
			_fpga1Pnl.BackColor = Color.White;
			_fpga1Lbl.ForeColor = Color.Black;
			_fpga2Pnl.BackColor = Color.White;
			_fpga2Lbl.ForeColor = Color.Black;
			_infrastructure1Pnl.BackColor = Color.White;
			_infrastructure1Lbl.ForeColor = Color.Black;
			_infrastructure2Pnl.BackColor = Color.White;
			_infrastructure2Lbl.ForeColor = Color.Black;
			_algorithms1Pnl.BackColor = Color.White;
			_algorithms1Lbl.ForeColor = Color.Black;
			_algorithms2Pnl.BackColor = Color.White;
			_algorithms2Lbl.ForeColor = Color.Black;
			_hardware1Pnl.BackColor = Color.White;
			_hardware1Lbl.ForeColor = Color.Black;
			_hardware2Pnl.BackColor = Color.White;
			_hardware2Lbl.ForeColor = Color.Black;
			Refresh();
		}
		
		/// <summary>
		/// Uploads the shipped images to the connected device, then checks it again.
		/// </summary>
		private void InstallBtnClick(object sender, System.EventArgs e)
		{
			// The FPGA resource name is passed only when the last comparison found the FPGA
			// columns different. Otherwise an empty string is passed. The DSP resource name is
			// always passed.
			UploadForm uploadForm = new UploadForm(ref _driver, _dspFilename, _uploadFPGA ? _fpgaFilename : "");
			uploadForm.StartPosition = FormStartPosition.Manual;
			// The upload dialog opens exactly over this one.
			uploadForm.Location = Location;
			uploadForm.ShowDialog(this);
			// A form shown with ShowDialog is hidden, not disposed, when it closes, so it is
			// disposed here.
			uploadForm.Dispose();

			// The sensor is queried again so the grid and Compatible show the state after the
			// upload.
			RecheckBtnClick(sender, e);
		}
	}
}
