/*
 * Hosts the home screen for the desktop and Windows CE: it shows a splash, then on the first timer
 * tick builds the shared Driver and a ConnectionJob and lays out nine job rows, of which only the
 * first two draw text and icons. A left press and release on the same 31-pixel row runs that row's
 * job. Row 1 starts the connection and a one-second polling timer that refreshes the row text. Row
 * 2 opens driver configuration once connected. Main first copies serial or IP settings from the
 * command line into the registry and sets CommandLine, which makes the form run the connection job
 * without a click.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using WxConnectionJob;
using ClickDriver;

namespace GarnoLia
{
	/// <summary>
	/// Slots are numbered 1 to 9 in _selection, LoadTheJob and ExecuteTheJob but indexed 0 to 8 in
	/// the arrays, so slot n lives at index n-1.
	/// </summary>
	public class HomeForm : Form
	{
		/// <summary>
		/// Label shown after the window title and in the context menu captions.
		/// </summary>
		private string                  _date = "1/14/10";
		/// <summary>
		/// Passed by ref to ConnectionJob and polled by the homepage timer; it stays null until the
		/// first startup tick, so anything reached earlier must check it.
		/// </summary>
		public Driver                   _mainDriver;
		/// <summary>
		/// One-shot startup timer; TimerTick disables it before doing any work.
		/// </summary>
		private Timer                   _timer;
		private bool                    _jobsInitialized;
		/// <summary>
		/// Whether each slot is filled; GetJobSelected, DisplayJobs and the homepage timer skip
		/// slots left false.
		/// </summary>
		private bool[]                  _activeJobsArr;
		/// <summary>
		/// Text as currently drawn; the mouse handlers redraw from this array.
		/// </summary>
		private string[]                _jobStringsArr;
		/// <summary>
		/// Pending text set by LoadTheJob and the homepage timer, then copied into the drawn array
		/// by DisplayJobs.
		/// </summary>
		private string[]                _newJobStringsArr;
		/// <summary>
		/// 1-based slot under the last press, 0 when none; every mouse release resets it.
		/// </summary>
		public int                      _selection;
		/// <summary>
		/// Form surface kept for drawing outside Paint; anything drawn on it is lost at the next
		/// Paint, which redraws from the arrays.
		/// </summary>
		private Graphics                _g;
		/// <summary>
		/// Passed by ref to each job's HomepageMaintenance and written back afterwards, so a job
		/// can set or clear it; ExecuteTheJob clears it.
		/// </summary>
		private bool                    _suspendPing = false;
		public bool                     FullFramework
		{
			// False only on Windows CE; it picks the timer interval, window layout, install path
			// and whether the position is saved.
			get
			{
				if ( Environment.OSVersion.Platform == PlatformID.WinCE )
					return false;
				return true;
			}
		}

		public bool SuspendPing
		{
			get { return _suspendPing; }
			set { _suspendPing = value; }
		}

		private	WxConnectionJob.ConnectionJob   _connectJob;
		private System.Drawing.Icon[]             _jobImages;
		private System.Windows.Forms.Timer        _homepageTimer;
		private System.Windows.Forms.ContextMenu  _contextMenu;
		private System.Windows.Forms.MenuItem     _cmenuItem1;
		private System.Windows.Forms.MenuItem     _cmenuItem2;
		private System.Windows.Forms.MenuItem     _cmenuItem3;
		private System.Windows.Forms.PictureBox   _splashPic;
		private System.Windows.Forms.PictureBox   _disclaimerPic;
		private System.Windows.Forms.PictureBox   _homepagePic;
		private System.Windows.Forms.Button       _okBtn;
		private string                            _versionText;
		/// <summary>
		/// Set after the connection job runs and cleared by the next homepage tick.
		/// </summary>
		private bool                              endCursor = false;
		private WxConnectionJob.WxRegistry        _registry = new WxConnectionJob.WxRegistry();
		/// <summary>
		/// Folder with a trailing backslash, handed to Driver.
		/// </summary>
		public string                             _exePath;
		// 0 - no command line, 1 - serial, 2 - ip
		public static int																 CommandLine = 0;

		/// <summary>
		/// Only builds the form and arms the startup timer; the driver and jobs come later in
		/// TimerTick, so their fields stay null until it fires.
		/// </summary>
		public HomeForm( JobType one, 
			JobType two, 
			JobType three, 
			JobType four,
			JobType five,
			JobType six,
			JobType seven,
			JobType eight,
			JobType nine )
		{
			_selection = 0;
			_g = this.CreateGraphics();
	
			_jobsInitialized = false;

			InitializeComponent();
	
			InitForm();

			_activeJobsArr    = new bool[9];
			_jobStringsArr    = new string[9]{"", "", "", "", "", "", "", "", ""};
			_newJobStringsArr = new string[9]{"", "", "", "", "", "", "", "", ""};

			_timer = new Timer();
			_timer.Tick += new EventHandler(TimerTick);
			// Ticks need the message loop, so the driver is built only after Application.Run shows
			// the splash: after 2500 ms on the desktop or 50 ms on Windows CE.
			if ( FullFramework )
				_timer.Interval = 2500;
			else 
				_timer.Interval = 50;
			// A command-line start skips the wait with a 1 ms interval.
			if ( CommandLine != 0 )
				_timer.Interval = 1;
			_timer.Enabled = true;
		}

		/// <summary>
		/// Stops the connection job before teardown; the null check and reset mean a repeat call
		/// leaves the job alone.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( _connectJob != null )
			{
				_connectJob.KillTheJob();
				_connectJob = null;
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Every control value comes from the embedded resources, keyed by control name; the
		/// homepage timer is wired here but stays off until the connection job runs.
		/// </summary>
		private void InitializeComponent() 
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HomeForm));
			this._homepageTimer = new System.Windows.Forms.Timer();
			this._splashPic = new System.Windows.Forms.PictureBox();
			this._disclaimerPic = new System.Windows.Forms.PictureBox();
			this._contextMenu = new System.Windows.Forms.ContextMenu();
			this._okBtn = new System.Windows.Forms.Button();
			this._homepagePic = new System.Windows.Forms.PictureBox();
			// 
			// homepageTimer
			// 
			this._homepageTimer.Interval = 1000;
			this._homepageTimer.Tick += new System.EventHandler(this.HomepageTimerTick);
			// 
			// splashPic
			// 
			this._splashPic.Image = ((System.Drawing.Image)(resources.GetObject("_splashPic.Image")));
			this._splashPic.Location = ((System.Drawing.Point)(resources.GetObject("_splashPic.Location")));
			this._splashPic.Size = ((System.Drawing.Size)(resources.GetObject("_splashPic.Size")));
			this._splashPic.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("_splashPic.SizeMode")));
			this._splashPic.Text = resources.GetString("_splashPic.Text");
			this._splashPic.Visible = ((bool)(resources.GetObject("_splashPic.Visible")));
			// 
			// disclaimerPic
			// 
			this._disclaimerPic.Image = ((System.Drawing.Image)(resources.GetObject("_disclaimerPic.Image")));
			this._disclaimerPic.Location = ((System.Drawing.Point)(resources.GetObject("_disclaimerPic.Location")));
			this._disclaimerPic.Size = ((System.Drawing.Size)(resources.GetObject("_disclaimerPic.Size")));
			this._disclaimerPic.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("_disclaimerPic.SizeMode")));
			this._disclaimerPic.Text = resources.GetString("_disclaimerPic.Text");
			this._disclaimerPic.Visible = ((bool)(resources.GetObject("_disclaimerPic.Visible")));
			// 
			// contextMenu
			// 
			this._contextMenu.Popup += new System.EventHandler(this.ContextMenuPopup);
			// 
			// okBtn
			// 
			this._okBtn.Enabled = ((bool)(resources.GetObject("_okBtn.Enabled")));
			this._okBtn.Font = ((System.Drawing.Font)(resources.GetObject("_okBtn.Font")));
			this._okBtn.Location = ((System.Drawing.Point)(resources.GetObject("_okBtn.Location")));
			this._okBtn.Size = ((System.Drawing.Size)(resources.GetObject("_okBtn.Size")));
			this._okBtn.Text = resources.GetString("_okBtn.Text");
			this._okBtn.Visible = ((bool)(resources.GetObject("_okBtn.Visible")));
			this._okBtn.Click += new System.EventHandler(this.OKBtnClick);
			// 
			// homepagePic
			// 
			this._homepagePic.Image = ((System.Drawing.Image)(resources.GetObject("_homepagePic.Image")));
			this._homepagePic.Location = ((System.Drawing.Point)(resources.GetObject("_homepagePic.Location")));
			this._homepagePic.Size = ((System.Drawing.Size)(resources.GetObject("_homepagePic.Size")));
			this._homepagePic.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("_homepagePic.SizeMode")));
			this._homepagePic.Text = resources.GetString("_homepagePic.Text");
			this._homepagePic.Visible = ((bool)(resources.GetObject("_homepagePic.Visible")));
			// 
			// HomeForm
			// 
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this._homepagePic);
			this.Controls.Add(this._splashPic);
			this.Controls.Add(this._disclaimerPic);
			this.Controls.Add(this._okBtn);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = resources.GetString("$this.Text");
			this.Visible = ((bool)(resources.GetObject("$this.Visible")));
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.JobMouseDown);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.HomeForm_Closing);
			this.Load += new System.EventHandler(this.HomeForm_Load);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.JobMouseUp);
			this.Closed += new System.EventHandler(this.KillHomeForm);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.HomeFormPaint);
		}

		/// <summary>
		/// Runs after InitializeComponent and overrides some resource values. It sets the colour
		/// and title, and on the desktop a borderless 240 by 320 window placed from the registry.
		/// </summary>
		private void InitForm()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HomeForm));
			this.BackColor = Color.FromArgb( 42, 104, 37 );
			this.Text = resources.GetString("$this.Text");
			endCursor = false;

			if ( FullFramework )
			{
				// The current directory is overwritten at once by the assembly's CodeBase folder,
				// whose file: prefix is then stripped.
				_exePath = System.IO.Directory.GetCurrentDirectory();
				_exePath = System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().GetName().
					CodeBase );
				_exePath = _exePath.Replace( "file:\\", "" );
				_exePath += "\\";
				// Any of these three substrings swaps the computed path for the fixed install
				// folder under Program Files.
				if ( _exePath.ToLower().IndexOf( "debug" ) != -1 )
					_exePath = "\\Program Files\\Obdelin\\ClickHome\\";
				else if ( _exePath.ToLower().IndexOf( "release" ) != -1 )
					_exePath = "\\Program Files\\Obdelin\\ClickHome\\";
				else if ( _exePath.ToLower().IndexOf( "menu" ) != -1 )
					_exePath = "\\Program Files\\Obdelin\\ClickHome\\";
				this._splashPic.Location = new Point(0, 0);			
				// A value of -1 is treated as missing. The saved X sets Top and Y sets Left, which
				// is also how HomeForm_Closing stores them.
				int x = _registry.GetInt(WxRegistry.HKEY_CURRENT_USER, @"Software\OBDELIN\Click\", "X");
				int y = _registry.GetInt(WxRegistry.HKEY_CURRENT_USER, @"Software\OBDELIN\Click\", "Y");
				Rectangle rect = Screen.PrimaryScreen.Bounds;
				// With a 1024 by 768 screen and no saved values, Top = 384 - 160 = 224 and Left =
				// 512 - 120 = 392.
				if ( x == -1 )
					this.Top = ( rect.Height / 2 ) - 160;
				else 
					this.Top = x;
				if ( y == -1 )
					this.Left = ( rect.Width / 2 ) - 120;
				else
					this.Left = y;
				this.FormBorderStyle = FormBorderStyle.None;
				this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
				this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
				this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
				this.MaximizeBox = false;
				this.MinimizeBox = false;
				this.ClientSize = new Size( 240, 320 );
			}
			else
				_exePath = "\\Program Files\\Obdelin\\ClickHome\\";

		}	

		/// <summary>
		/// This runs once, because the timer disables itself first. It creates the driver, fills
		/// the job slots, swaps the splash for the home page, and auto-runs the connect job when
		/// started from the command line. Any exception is shown, and the form stays on the
		/// splash.
		/// </summary>
		private void TimerTick( object sender, EventArgs e )
		{
			try
			{
				// Disabled first so the tick cannot repeat, even when the code below throws.
				_timer.Enabled = false;

				this._mainDriver = new Driver( FullFramework, _exePath );

				// Must exist before LoadTheJob, which stores icons in it.
				this._jobImages = new System.Drawing.Icon[9];
				
				// Slot 1 builds the ConnectionJob; slot 2 reads its icon and text from the driver
				// created above.
				LoadTheJob( 1, JobType.connect );
				LoadTheJob( 2, JobType.setup );
				LoadTheJob( 3, JobType.empty );
				LoadTheJob( 4, JobType.empty );
				LoadTheJob( 5, JobType.empty );
				LoadTheJob( 6, JobType.empty );
				LoadTheJob( 7, JobType.empty );
				LoadTheJob( 8, JobType.empty );
				LoadTheJob( 9, JobType.empty );

				// Paint draws the background and rows only from here on; until then the splash
				// picture shows.
				this._jobsInitialized = true;

				this._splashPic.Visible = false;
				this.ContextMenu = _contextMenu;

				this.ClientSize = new Size( 234, 295 );

				if ( FullFramework )
					this.FormBorderStyle = FormBorderStyle.FixedDialog;
				this.Text = "Supervisor";
				_versionText = _date;
				this.Text = this.Text + " - " + _versionText;
				this.Invalidate();

				if ( HomeForm.CommandLine != 0 )
				{
					// Selecting slot 1 runs the connection job as if it had been clicked.
					this._selection = 1;
					this.ExecuteTheJob();
				}
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error" );
			}
		}

		/// <summary>
		/// A left press draws the row's text underlined in a light colour at y = 9 + 31 per row,
		/// then blocks 300 ms so the highlight is seen. A press outside any active row leaves
		/// _selection at 0 and draws nothing.
		/// </summary>
		private void JobMouseDown( object sender, MouseEventArgs e )
		{
			this._selection = GetJobSelected( e.Y );
			if ( e.Button == MouseButtons.Left )
			{
				SolidBrush brush = new SolidBrush( Color.SpringGreen );
				Font font = new Font( "Arial", 9.25f, FontStyle.Bold | FontStyle.Underline );
				switch ( this._selection )
				{
					case 1:
						this._g.DrawString( _jobStringsArr[0], font, brush, 44, 9f );
						break;
					case 2:
						this._g.DrawString( _jobStringsArr[1], font, brush, 44, 40f );
						break;
					case 3:
						this._g.DrawString( _jobStringsArr[2], font, brush, 44, 71f );
						break;
					case 4:
						this._g.DrawString( _jobStringsArr[3], font, brush, 44, 102f );
						break;
					case 5:
						this._g.DrawString( _jobStringsArr[4], font, brush, 44, 133f );
						break;
					case 6:
						this._g.DrawString( _jobStringsArr[5], font, brush, 44, 164f );
						break;
					case 7:
						this._g.DrawString( _jobStringsArr[6], font, brush, 44, 195f );
						break;
					case 8:
						this._g.DrawString( _jobStringsArr[7], font, brush, 44, 226f );
						break;
					case 9:
						this._g.DrawString( _jobStringsArr[8], font, brush, 44, 257f );
						break;
					default:
						break;
				}
				brush.Dispose();
				font.Dispose();
				System.Threading.Thread.Sleep( 300 );
			}
		}

		/// <summary>
		/// Erases the highlight by redrawing the same text in the background colour and underlined
		/// font, then draws it plain white. The job runs only when the release row equals the press
		/// row. For example, press at y 45 and release at y 50 both give 2, so slot 2 runs; release
		/// at y 70 does not.
		/// </summary>
		private void JobMouseUp( object sender, MouseEventArgs e )
		{
			SolidBrush greenBrush = new SolidBrush( Color.FromArgb( 42, 104, 37 ) );
			Font greenFont = new Font( "Arial", 9.25f, FontStyle.Bold | FontStyle.Underline );
			SolidBrush whiteBrush = new SolidBrush( Color.White );
			Font whiteFont = new Font( "Arial", 9.25f, FontStyle.Bold);

			if ( e.Button == MouseButtons.Left )
			{
				bool executeJob = false;
				int select = GetJobSelected( e.Y );
				if ( select == this._selection )
					executeJob = true;
				switch ( this._selection )
				{
					case 1:
						this._g.DrawString( _jobStringsArr[0], greenFont, greenBrush, 44, 9f );
						this._g.DrawString( _jobStringsArr[0], whiteFont, whiteBrush, 44, 9f	);
						break;
					case 2:
						this._g.DrawString( _jobStringsArr[1], greenFont, greenBrush, 44, 40f );
						this._g.DrawString( _jobStringsArr[1], whiteFont, whiteBrush, 44, 40f );
						break;
					case 3:
						this._g.DrawString( _jobStringsArr[2], greenFont, greenBrush, 44, 71f );
						this._g.DrawString( _jobStringsArr[2], whiteFont, whiteBrush, 44, 71f );
						break;
					case 4:
						this._g.DrawString( _jobStringsArr[3], greenFont, greenBrush, 44, 102f );
						this._g.DrawString( _jobStringsArr[3], whiteFont, whiteBrush, 44, 102f );
						break;
					case 5:
						this._g.DrawString( _jobStringsArr[4], greenFont, greenBrush, 44, 133f );
						this._g.DrawString( _jobStringsArr[4], whiteFont, whiteBrush, 44, 133f );
						break;
					case 6:
						this._g.DrawString( _jobStringsArr[5], greenFont, greenBrush, 44, 164f );
						this._g.DrawString( _jobStringsArr[5], whiteFont, whiteBrush, 44, 164f );
						break;
					case 7:
						this._g.DrawString( _jobStringsArr[6], greenFont, greenBrush, 44, 195f );
						this._g.DrawString( _jobStringsArr[6], whiteFont, whiteBrush, 44, 195f );
						break;
					case 8:
						this._g.DrawString( _jobStringsArr[7], greenFont, greenBrush, 44, 226f );
						this._g.DrawString( _jobStringsArr[7], whiteFont, whiteBrush, 44, 226f );
						break;
					case 9:
						this._g.DrawString( _jobStringsArr[8], greenFont, greenBrush, 44, 257f );
						this._g.DrawString( _jobStringsArr[8], whiteFont, whiteBrush, 44, 257f );
						break;
					default:
						break;
				}
				if ( executeJob )
					this.ExecuteTheJob();
			}
			// Reset for every button, so a right press never leaves a selection behind.
			this._selection = 0;
			greenBrush.Dispose();
			greenFont.Dispose();
			whiteBrush.Dispose();
			whiteFont.Dispose();
		}

		/// <summary>
		/// Called from Paint and from the homepage timer, with the stored form Graphics. Rows 1 and
		/// 2 get a cleared strip, icon and text; other active rows get only their separator line.
		/// It also promotes pending text to drawn text, so the mouse handlers then redraw the same
		/// string.
		/// </summary>
		private void DisplayJobs( Graphics g )
		{
			Pen greyPen = new Pen( Color.Gray );
			SolidBrush whiteBrush = new SolidBrush( Color.White );
			SolidBrush greenBrush = new SolidBrush( Color.FromArgb( 42, 104, 37 ) );
			Font whiteFont = new Font( "Arial", 9.25f, FontStyle.Bold );
			if ( this._activeJobsArr[0] )
			{
				// Clears the old text with the background colour before the new string is drawn
				// over it.
				g.FillRectangle( greenBrush, new Rectangle( 44, 9, 200, 15 ));
				if ( _newJobStringsArr[0] != _jobStringsArr[0] )
					_jobStringsArr[0] = _newJobStringsArr[0];

				g.DrawLine( greyPen, 0, 0, 240, 0 );
				g.DrawIcon( this._jobImages[0], 4, 3 );
				g.DrawString( _jobStringsArr[0], whiteFont, whiteBrush, 44, 9f );
			}
			if ( this._activeJobsArr[1] )
			{
				g.FillRectangle( greenBrush, new Rectangle( 44, 40, 200, 15 ));

				if ( _newJobStringsArr[1] != _jobStringsArr[1] )
					_jobStringsArr[1] = _newJobStringsArr[1];

				g.DrawIcon( this._jobImages[1], 4, 34 );
				g.DrawString( _jobStringsArr[1], whiteFont, whiteBrush, 44, 40f);
				g.DrawLine( greyPen, 0, 32, 240, 32 );
			}
			if ( this._activeJobsArr[2] )
				g.DrawLine( greyPen, 0, 63, 240, 63 );
			if ( this._activeJobsArr[3] )
				g.DrawLine( greyPen, 0, 92, 240, 92 );
			if ( this._activeJobsArr[4] )
				g.DrawLine( greyPen, 0, 123, 240, 123 );
			if ( this._activeJobsArr[5] )
				g.DrawLine( greyPen, 0, 154, 240, 154 );
			if ( this._activeJobsArr[6] )
				g.DrawLine( greyPen, 0, 185, 240, 185 );
			if ( this._activeJobsArr[7] )
				g.DrawLine( greyPen, 0, 216, 240, 216 );
			if ( this._activeJobsArr[8] )
				g.DrawLine( greyPen, 0, 247, 240, 247 );
			greyPen.Dispose();
			whiteBrush.Dispose();
			greenBrush.Dispose();
			whiteFont.Dispose();
		}

		/// <summary>
		/// Any type other than empty marks the slot active, and only slots 1 and 2 create content.
		/// Slot 1 expects _jobImages to exist; slot 2 expects _mainDriver.
		/// </summary>
		private void LoadTheJob( int num, JobType type )
		{
			switch( num )
			{
				case 1:
					if ( type != JobType.empty )
					{
						this._activeJobsArr[ 0 ] = true;
						// The driver goes in by ref, together with the form position and the
						// CommandLine mode.
						this._connectJob = new ConnectionJob( this.Location.X, this.Location.Y, ref this._mainDriver, CommandLine );
						this._newJobStringsArr[0] = this._connectJob.HomepageString;
						this._jobImages[0] = this._connectJob.HomepageIcon;
					}
					break;
				case 2:
					if ( type != JobType.empty )
					{
						this._activeJobsArr[ 1 ] = true;
						this._jobImages[1] = this._mainDriver.HomepageIcon;
						this._newJobStringsArr[1] = this._mainDriver.HomepageString;
					}
					break;
				case 3:
					if ( type != JobType.empty )
						this._activeJobsArr[ 2 ] = true;
					break;
				case 4:
					if ( type != JobType.empty )
						this._activeJobsArr[ 3 ] = true;
					break;
				case 5:
					if ( type != JobType.empty )
						this._activeJobsArr[ 4 ] = true;
					break;
				case 6:
					if ( type != JobType.empty )
						this._activeJobsArr[ 5 ] = true;
					break;
				case 7:
					if ( type != JobType.empty )
						this._activeJobsArr[ 6 ] = true;
					break;
				case 8:
					if ( type != JobType.empty )
						this._activeJobsArr[ 7 ] = true;
					break;
				case 9:
					if ( type != JobType.empty )
						this._activeJobsArr[ 8 ] = true;
					break;
			}
		}

		/// <summary>
		/// Acts on _selection; slots 3 to 9 do nothing.
		/// </summary>
		private void ExecuteTheJob()
		{
			SuspendPing = false;
			switch ( this._selection )
			{
				case 1:
					if ( this._connectJob != null )
					{
						// Starts the one-second polling that keeps the connection row text
						// current.
						this._homepageTimer.Enabled = true;
						Cursor.Current = Cursors.WaitCursor;
						// 14 lacks the 0x01 bit, and SuspendJobs acts on no other bit, so this
						// call leaves the connection job running.
						SuspendJobs( 14 );
						// Copies the form position into the driver's position fields before the
						// job runs.
						this._mainDriver._formX = this.Left;
						this._mainDriver._formY = this.Top;
						this._mainDriver._progressBarLeft = this.Left;
						this._mainDriver._progressBarTop = this.Top;
						this._connectJob.ExecuteTheJob( this.Location.X, this.Location.Y );
						endCursor = true;
					}
					break;
				case 2:
					if ( this._mainDriver != null )
					{
						SuspendJobs( 12 );
						// An open driver form ends the call here, before the connection check.
						if ( this._mainDriver.IsFormOpen() )
							return;
						// Without a connection the user is told to connect first, and nothing is
						// configured.
						if ( !this._mainDriver._connected )
						{
							MessageBox.Show("Please select 'COMMUNICATION' and connect to a device.", "No Connection...");
							break;
						}
						// Configuration runs only if SelectDriver returns true.
						if (this._mainDriver.SelectDriver())
						{
							Cursor.Current = Cursors.WaitCursor;
							this._mainDriver.ConfigureDriver();
							Cursor.Current = Cursors.Default;
						}
					}
					break;
				case 3:
					break;
				case 4:
					break;
				case 5:
					break;
				case 6:
					break;
				case 7:
					break;
				case 8:
					break;
				case 9:
					break;
			}
		}

		/// <summary>
		/// Uses the same bits as SuspendJobs: 0x01 for slot 1, 0x02 for slot 2 and 0x04 for slot 3.
		/// Suspending first stops the connection job before its reference is dropped. Cleared slots
		/// stop responding to clicks and polling.
		/// </summary>
		private void KillTheJobs( int jobs )
		{
			this.SuspendJobs( jobs );

			if ( ( jobs & 0x01 ) > 0 )
			{
				this._activeJobsArr[ 0 ] = false;
				this._connectJob = null;
			}
			if ( ( jobs & 0x02 ) > 0 )
				this._activeJobsArr[ 1 ] = false;
			if ( ( jobs & 0x04 ) > 0 ) 
				this._activeJobsArr[ 2 ] = false;
		}

		/// <summary>
		/// Only bit 0x01 has an action, killing the connection job if one exists; other bits are
		/// accepted and do nothing.
		/// </summary>
		private void SuspendJobs( int jobs )
		{
			if ( ( jobs & 0x01 ) > 0 )
			{
				if ( this._connectJob != null )
					this._connectJob.KillTheJob();
			}
			if ( ( jobs & 0x02 ) > 0 )
			{
			}
			if ( ( jobs & 0x04 ) > 0 )
			{
			}
		}

		private void HandleMessage()
		{}

		/// <summary>
		/// Runs on Closed and disposes the form, which also stops the connection job.
		/// </summary>
		private void KillHomeForm( object sender, EventArgs e )
		{
			this.Dispose( true );
		}

		/// <summary>
		/// Before startup finishes, only the controls show. Afterwards each paint loads the
		/// homepage image from resources, stretches it to 240 by 300 and draws the rows over it.
		/// </summary>
		private void HomeFormPaint( object sender, PaintEventArgs e )
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HomeForm));
			if ( this._jobsInitialized )
			{
				Bitmap img = (Bitmap)((Image)(resources.GetObject("_homepagePic.Image")));
				Rectangle dest = new Rectangle( 0, 0, 240, 300 );
				Rectangle src = new Rectangle( 0, 0, img.Width, img.Height );
				e.Graphics.DrawImage( img, dest, src, GraphicsUnit.Pixel );

				DisplayJobs( e.Graphics );
			}
		}

		/// <summary>
		/// Polls active slots from index 8 down to 0, though only indexes 1 and 0 have work. The
		/// suspend flag goes in by ref and the job's value is kept, so a change the driver makes
		/// reaches the connection job in the same tick. A new connection string only updates the
		/// pending text and triggers a direct redraw.
		/// </summary>
		private void HomepageTimerTick( object sender, EventArgs e )
		{
			bool updateScreen = false;

			for( int i=8; i >= 0; i-- )
			{
				if ( this._activeJobsArr[ i ] )
				{
					bool suspend = this._suspendPing;
					switch ( i )
					{
						case 0:
							this._connectJob.HomepageMaintenance(ref suspend);
							if ( _newJobStringsArr[i] != _connectJob.HomepageString )
							{
								_newJobStringsArr[ i ] = _connectJob.HomepageString;
								updateScreen = true;
							}
							break;
						case 1:
							this._mainDriver.HomepageMaintenance( ref suspend );
							break;
					}
					this._suspendPing = suspend;
				}
			}
			if ( updateScreen )
				DisplayJobs( _g );
			if ( endCursor )
				endCursor = false;
		}

		/// <summary>
		/// Rebuilds all three items on each popup, so handlers go on fresh items and are never
		/// doubled.
		/// </summary>
		private void ContextMenuPopup( object sender, EventArgs e )
		{
			this._contextMenu.MenuItems.Clear();

			this._cmenuItem1 = new MenuItem();
			this._cmenuItem1.Text = "&About Click! Supervisor - " + this._date;
			this._cmenuItem1.Enabled = true;
			this._cmenuItem1.Click += new EventHandler( this.ContextMenuItem1Click );
			this._contextMenu.MenuItems.Add( this._cmenuItem1 );

			this._cmenuItem2 = new MenuItem();
			this._cmenuItem2.Text = "&Click! Supervisor - " + this._date + " Version";
			this._cmenuItem2.Enabled = true;
			this._cmenuItem2.Click += new EventHandler( this.ContextMenuItem2Click );
			this._contextMenu.MenuItems.Add( this._cmenuItem2 );

			this._cmenuItem3 = new MenuItem();
			this._cmenuItem3.Text = "&Component Versions";
			this._cmenuItem3.Enabled = true;
			this._cmenuItem3.Click += new EventHandler( this.ContextMenuItem3Click );
			this._contextMenu.MenuItems.Add( this._cmenuItem3 );
		}

		/// <summary>
		/// Loads the named assembly, finds the Version= token in its full name and joins four parts
		/// with colons. The third and fourth parts are converted below, and missing parts stay ?.
		/// Assembly.Load throws if no assembly of that name is found.
		/// </summary>
		private string GetJobVersion( string job )
		{
			Assembly a = Assembly.Load( job );
			string version = "none";
			string p1 = "?", p2 = "?", p3 = "?", p4 = "?";
			string asmString = a.FullName;
			string[] tokens = asmString.Split(',');
			int i;
			for(i=0; i < tokens.Length; i++)
			{
				if(tokens[i].LastIndexOf("Version=") >= 0)
				{
					version = tokens[i];
					// Removes nine characters: the space left after the comma, plus Version=.
					version = version.Remove(0, 9);
					break;
				}
			}
			// With no Version= token, version stays none and becomes the only part, giving
			// none:?:?:?.
			if(version.Length > 0)
				tokens = version.Split('.');
			i = tokens.Length;
			if(i > 0)
				p1 = tokens[0];
			if(i > 1)
				p2 = tokens[1];
			int t, hours, days, secs, mins;
			if(i > 2)
			{
				p3 = tokens[2];
				if(p3.Length > 0)
				{
					// For a third part of 3000: t = 2995, days = 8 and t = 83; subtracting 8 / 4 =
					// 2 gives 81, which falls in the 60 to 90 band, so month 3 and t = 22, giving
					// 3:22:8.
					t = Convert.ToInt32(p3, 10);
					t -= 5;
					days = t / 364;
					t = t % 364;
					int month = 0;
					t -= days / 4;
					if(t <= 31)
						month = 1; // JAN
					else if(t <= 59)
					{
						month = 2; // FEB
						t -= 31;
					}
					else if(t <= 90)
					{
						month = 3; // MAR
						t -= 59;
					}
					else if(t <= 120)
					{
						month = 4; // APR
						t -= 90;
					}
					else if(t <= 151)
					{
						month = 5; // MAY
						t -= 120;
					}
					else if(t <= 181)
					{
						month = 6; // JUN
						t -= 151;
					}
					else if(t <= 212)
					{
						month = 7; // JUL
						t -= 181;
					}
					else if(t <= 242)
					{
						month = 8; // AUG
						t -= 212;
					}
					else if(t <= 272)
					{
						month = 9; // SEP
						t -= 242;
					}
					else if(t <= 303)
					{
						month = 10; // OCT
						t -= 272;
					}
					else if(t <= 333)
					{
						month = 11; // NOV
						t -= 303;
					}
					else if(t <= 364)
					{
						month = 12; // DEC
						t -= 333;
					}
					p3 = month.ToString() + ":" + t.ToString() + ":" + days.ToString();
				}
			}
			if(i > 3)
			{
				p4 = tokens[3];
				if(p4.Length > 0)
				{
					// For a fourth part of 20000: t = 40000, hours = 11, and the remaining 400
					// gives 6 mins and 40 secs, so 11:6:40.
					t = Convert.ToInt32(p4, 10);
					t = t * 2;
					hours = t / 3600;
					secs = t - (hours * 3600);
					mins = secs / 60;
					secs = secs - (mins * 60);
					p4 = hours.ToString() + ":" + mins.ToString() + ":" + secs.ToString();
				}
			}
			version = p1 + ":" + p2 + ":" + p3 + ":" + p4;
			return version;
		}

		/// <summary>
		/// Rows are 31 pixels apart starting from y 0, and the bounds are exclusive. A y on a
		/// boundary (30, 61, 92 and so on) or in an inactive row returns 0; y 45 returns 2 when
		/// slot 2 is active.
		/// </summary>
		private int GetJobSelected( int y )
		{
			if ( ( y > 0 )   && ( y < 30 )  && this._activeJobsArr[ 0 ] )
				return 1;
			if ( ( y > 30 )  && ( y < 61 )  && this._activeJobsArr[ 1 ] )
				return 2;
			if ( ( y > 61 )  && ( y < 92 )  && this._activeJobsArr[ 2 ] )
				return 3;
			if ( ( y > 92 )  && ( y < 123 ) && this._activeJobsArr[ 3 ] )
				return 4;
			if ( ( y > 123 ) && ( y < 154 ) && this._activeJobsArr[ 4 ] )
				return 5;
			if ( ( y > 154 ) && ( y < 185 ) && this._activeJobsArr[ 5 ] )
				return 6;
			if ( ( y > 185 ) && ( y < 216 ) && this._activeJobsArr[ 6 ] )
				return 7;
			if ( ( y > 216 ) && ( y < 247 ) && this._activeJobsArr[ 7 ] )
				return 8;
			if ( ( y > 247 ) && ( y < 278 ) && this._activeJobsArr[ 8 ] )
				return 9;
			return 0;
		}

		/// <summary>
		/// Turns the home page into an about screen: the splash and disclaimer cover it, OK becomes
		/// Close, and the context menu is removed until OKBtnClick restores it.
		/// </summary>
		private void ContextMenuItem1Click( object sender, EventArgs e )
		{
			this.Text = "About Click! Supervisor - " + this._date;
			this._okBtn.BackColor = Color.LightGray;
			this._okBtn.Text = "Close";
			this._okBtn.Location = new Point(this._okBtn.Location.X, this._okBtn.Location.Y);
			this._splashPic.Visible = true;
			this._splashPic.Location = new Point(0, 0);
			this._disclaimerPic.Visible = true;
			this._disclaimerPic.BringToFront();
			this._okBtn.Visible = true;
			this._okBtn.BringToFront();
			this.ContextMenu = null;
		}

		/// <summary>
		/// Shows this program's own assembly version through GetJobVersion.
		/// </summary>
		private void ContextMenuItem2Click( object sender, EventArgs e )
		{
			if ( FullFramework )
				MessageBox.Show( "   " + this.GetJobVersion( "Click! Supervisor" ), "Click! Supervisor - " + this._date + " Build Version:     ", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1 );
			else
				MessageBox.Show( "   " + this.GetJobVersion( "Click! Supervisor" ), "Click! Supervisor - " + this._date + " Build Version:     ", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1 );
		}

		/// <summary>
		/// Lists the versions of three component assemblies; a missing one makes Assembly.Load
		/// throw before the box appears.
		/// </summary>
		private void ContextMenuItem3Click( object sender, EventArgs e )
		{
			string driver = "ClickConnectionJob:\n   ";
			driver += this.GetJobVersion( "WxConnectionJob" );
			driver += "\nClickDriver:\n   ";
			driver += this.GetJobVersion( "ClickDriver" );
			driver += "\nWxCommunication:\n   ";
			driver += this.GetJobVersion( "WxCommunication" );
			MessageBox.Show( driver, "Component Build Versions:     ", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1 );
		}

		/// <summary>
		/// Hides the about screen and restores the context menu; Invalidate repaints the rows the
		/// pictures covered.
		/// </summary>
		private void OKBtnClick( object sender, EventArgs e )
		{
			this.Text = "Click! Supervisor Home";
			this._okBtn.Visible = false;
			this._disclaimerPic.Visible = false;
			this._splashPic.Visible = false;
			this.ContextMenu = _contextMenu;
			this.Invalidate();
		}

		/// <summary>
		/// Writes positional command-line settings to the registry before the form starts. args[0]
		/// picks Serial or IP and sets CommandLine to 1 or 2, and later positions map to value
		/// names. For example, Serial COM1 9600 None One 500 stores Port COM1, Baud 9600 bps,
		/// Parity None, StopBits One and Timeout 500 as a number.
		/// </summary>
		private static void Main(string[] args) 
		{
			CommandLine = 0;
			if (args != null)
			{
				bool fullFramework = true;
				if (Environment.OSVersion.Platform == PlatformID.WinCE)
				{
					fullFramework = false;
				}

				BaseRegistry BaseReg = new BaseRegistry(fullFramework);
				string val = "";
				string pre = "";
				for(int i=0; i < args.Length; i++)
				{
					// A position past the known settings names no value.
					val = "";
					// A literal null skips its position and leaves that stored value as it was.
					if(args[i] != "null")
					{
						// Re-evaluated for each non-null position; an unknown mode leaves
						// CommandLine at 0 and writes nothing.
						if(args[0] == "Serial")
							CommandLine = 1;
						else if(args[0] == "IP")
							CommandLine = 2;
		
						if(args[0] == "Serial" && i >= 1)
						{
							pre = @"Software\OBDELIN\Click\Serial";
							switch(i)
							{
							case 1:
								val = "Port";
								break;
							case 2:
								val = "Baud";
								// Adds the unit unless it is already there; 0 is kept bare.
								if(!args[i].EndsWith("bps") && args[i] != "0")
									args[i] = args[i] + " bps";
								break;
							case 3:
								val = "Parity";
								break;
							case 4:
								val = "StopBits";
								break;
							case 5:
								val = "Timeout";
								break;
							}
						}
						else if(args[0] == "IP" && i >= 1)
						{
							pre = @"Software\OBDELIN\Click\IP";
							switch(i)
							{
							case 1:
								val = "Address";
								break;
							case 2:
								val = "Port";
								break;
							case 3:
								val = "Timeout";
								break;
							}
						}
						// The timeout is stored as a number, as the serial settings dialog stores
						// and reads it.
						if(val == "Timeout")
							BaseReg.SetInt(BaseRegistry.HKEY_CURRENT_USER, pre, val, Convert.ToInt32(args[i]));
						else if(val != "" && pre != "")
							BaseReg.SetString(BaseRegistry.HKEY_CURRENT_USER, pre, val, args[i]);
					}
				}

			}

			// Slots 1 and 2 are connect and setup; the rest stay empty.
			Application.Run(new HomeForm( JobType.connect, JobType.setup, JobType.empty, JobType.empty, JobType.empty, JobType.empty, JobType.empty, JobType.empty, JobType.empty ));
		}

		/// <summary>
		/// Signals the driver's thread through _killThread, then calls CloseProgram. On the desktop
		/// it saves Top under X and Left under Y, which InitForm reads back the same way.
		/// </summary>
		private void HomeForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			if ( _mainDriver != null )
			{
				_mainDriver._killThread = true;
				_mainDriver.CloseProgram();
			}
			if ( this.FullFramework )
			{
				_registry.SetInt( WxRegistry.HKEY_CURRENT_USER, @"Software\OBDELIN\Click\", "X", this.Top );
				_registry.SetInt( WxRegistry.HKEY_CURRENT_USER, @"Software\OBDELIN\Click\", "Y", this.Left );
			}
			Cursor.Current = Cursors.Default;
		}

		private void HomeForm_Load(object sender, System.EventArgs e)
		{

		}



    }

}
