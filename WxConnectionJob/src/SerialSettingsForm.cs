/*
 * Serial port settings dialog that runs on both the full and the compact framework. The
 * constructor reads the Bluetooth port number on the compact framework and builds the controls
 * from resources. InitFields then sets the layout, fills the port list from a registry scan,
 * selects defaults, and lets PopulateFields overlay values saved under the current user's Serial
 * key. On OK, SaveCurrentSettings maps the displayed text to stored forms and either keeps them in
 * _dynamicSettings or writes them to the same key, where the next PopulateFields reads them back.
 * Changes to baud, flow, parity, stop bits or data bits raise BaudRateChangedEvent, and the Load
 * handler reapplies the requested position.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Resources;

namespace WxConnectionJob
{
	/// <summary>
	/// Serial settings dialog. It lists COM ports found in the registry and pre-selects values
	/// saved under the current user's key. On OK it either hands the choices back through
	/// _dynamicSettings or writes them to the registry as defaults.
	/// </summary>
	public class SerialSettingsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds the session-only settings. Every field is an empty string unless OK was pressed
		/// with the defaults box unchecked.
		/// </summary>
		public SettingsStruct _dynamicSettings;
        /// <summary>
        /// Drawing surface created in the constructor and held until Dispose releases it.
        /// </summary>
        Graphics _g;
        /// <summary>
        /// Picks one of two paths in InitFields and RetrieveCOMPortsFromRegistry, and decides
        /// whether the constructor reads the Bluetooth port value.
        /// </summary>
        bool _fullFramework;
        /// <summary>
        /// Stays -1 on the full framework, where the Bluetooth value is never read.
        /// </summary>
        int _blueToothPort;
        /// <summary>
        /// Reads the Bluetooth value and the saved settings, and writes defaults in
        /// SaveCurrentSettings. The port scan uses its own BaseRegistry instead.
        /// </summary>
        WxRegistry _registry;
        private System.Windows.Forms.Label _targetLbl;
        private System.Windows.Forms.ComboBox _targetCBox;
        private System.Windows.Forms.Label _flowLbl;
        private System.Windows.Forms.ComboBox _flowCBox;
        private System.Windows.Forms.TextBox _bufferSzTxt;
        private System.Windows.Forms.TextBox _timeoutTxt;
        private System.Windows.Forms.Label _bufferSzLbl;
        private System.Windows.Forms.Label _timeoutLbl;
        private System.Windows.Forms.Label _dataBitsLbl;
        private System.Windows.Forms.Label _stopBitsLbl;
        private System.Windows.Forms.Label _parityLbl;
        private System.Windows.Forms.Label _baudLbl;
        private System.Windows.Forms.Label _comPortLbl;
        private System.Windows.Forms.ComboBox _dataBitsCBox;
        private System.Windows.Forms.ComboBox _stopBitsCBox;
        private System.Windows.Forms.ComboBox _parityCBox;
        private System.Windows.Forms.ComboBox _comPortCBox;
        private System.Windows.Forms.ComboBox _baudCBox;
        private System.Windows.Forms.Button _cancelBtn;
        /// <summary>
        /// Created and added only on the compact framework, so it stays null on the full one.
        /// </summary>
        private System.Windows.Forms.ToolBar _toolBar;
        /// <summary>
        /// Its state when OK is pressed decides whether the choices go into _dynamicSettings or
        /// into the registry.
        /// </summary>
        private System.Windows.Forms.CheckBox _defaultCheck;
        private System.Windows.Forms.Label _defaultCheckLbl;
        private System.Windows.Forms.Button _okBtn;
        /// <summary>
        /// Lowest-numbered port found by the registry scan, as "COMn". It is empty on the full
        /// framework when no port was found.
        /// </summary>
        public string _firstPort;
        /// <summary>
        /// -1 marks "not yet set". The constructor overwrites it and the Load handler reapplies it.
        /// </summary>
        int _x = -1;
        /// <summary>
        /// Read only by the Load handler, so it decides where the form appears once it is shown.
        /// </summary>
        int _y = -1;

        /// <summary>
        /// _fullFramework and _registry are set before InitializeComponent because InitFields,
        /// which runs right after it, reads both of them.
        /// </summary>
        public SerialSettingsForm(int x, int y, bool fullFramework)
        {
            // _x and _y still hold their -1 initializers at this point, so these two tests always
            // pass in the constructor.
            if(_x == -1) _x = x;
            if(_y == -1) _y = y;

            _blueToothPort = -1;
            _fullFramework = fullFramework;
            // The Graphics object belongs to this form, and Dispose releases it before the base
            // class disposes the controls.
            _g = this.CreateGraphics();
            _registry = new WxRegistry();
            if (!_fullFramework)
            {
                byte[] comPortNumber = new byte[4];
                // Only the first byte of the stored value is used as the port number, so ports
                // above 255 cannot be represented. A missing value falls back to port 9.
                comPortNumber = _registry.GetValue(WxRegistry.HKEY_LOCAL_MACHINE, "Software\\WIDCOMM\\BtConfig\\Applications\\0001", "ComPortNumber");
                if (comPortNumber == null)
                    _blueToothPort = 9;
                else
                    _blueToothPort = comPortNumber[0];
            }
            // InitializeComponent and InitFields both assign Location from resources, so the
            // caller's position is set again after them.
            InitializeComponent();
            InitFields();
            this.Location = new Point(x, y);
        }

        /// <summary>
        /// Moves the dialog and stores the position so that the Load handler applies it again when
        /// the form is shown.
        /// </summary>
        public void InitForm(int x, int y)
        {
            // After the constructor _x and _y are no longer -1, so only this method changes the
            // position the Load handler applies.
            _x = x;
            _y = y;
            this.Location = new Point(x, y);
        }

		/// <summary>
		/// _g came from CreateGraphics in the constructor. It is released here first, and then the
		/// base class disposes the form and its controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			_g.Dispose();
			base.Dispose(disposing);
		}

        /// <summary>
        /// Every layout, font, visibility and list value comes from the form's resources. Handlers
        /// are attached to five combo boxes, both text boxes, both buttons, the default label and
        /// Load. Because of that, any SelectedIndex set after this call runs the event chain.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SerialSettingsForm));
            this._targetLbl = new System.Windows.Forms.Label();
            this._targetCBox = new System.Windows.Forms.ComboBox();
            this._flowLbl = new System.Windows.Forms.Label();
            this._flowCBox = new System.Windows.Forms.ComboBox();
            this._bufferSzTxt = new System.Windows.Forms.TextBox();
            this._timeoutTxt = new System.Windows.Forms.TextBox();
            this._bufferSzLbl = new System.Windows.Forms.Label();
            this._timeoutLbl = new System.Windows.Forms.Label();
            this._dataBitsLbl = new System.Windows.Forms.Label();
            this._stopBitsLbl = new System.Windows.Forms.Label();
            this._parityLbl = new System.Windows.Forms.Label();
            this._baudLbl = new System.Windows.Forms.Label();
            this._comPortLbl = new System.Windows.Forms.Label();
            this._dataBitsCBox = new System.Windows.Forms.ComboBox();
            this._stopBitsCBox = new System.Windows.Forms.ComboBox();
            this._parityCBox = new System.Windows.Forms.ComboBox();
            this._comPortCBox = new System.Windows.Forms.ComboBox();
            this._baudCBox = new System.Windows.Forms.ComboBox();
            this._cancelBtn = new System.Windows.Forms.Button();
            this._okBtn = new System.Windows.Forms.Button();
            this._defaultCheck = new System.Windows.Forms.CheckBox();
            this._defaultCheckLbl = new System.Windows.Forms.Label();
            // 
            // _targetLbl
            // 
            this._targetLbl.Enabled = ((bool)(resources.GetObject("_targetLbl.Enabled")));
            this._targetLbl.Font = ((System.Drawing.Font)(resources.GetObject("_targetLbl.Font")));
            this._targetLbl.ForeColor = System.Drawing.Color.White;
            this._targetLbl.Location = ((System.Drawing.Point)(resources.GetObject("_targetLbl.Location")));
            this._targetLbl.Size = ((System.Drawing.Size)(resources.GetObject("_targetLbl.Size")));
            this._targetLbl.Text = resources.GetString("_targetLbl.Text");
            this._targetLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_targetLbl.TextAlign")));
            this._targetLbl.Visible = ((bool)(resources.GetObject("_targetLbl.Visible")));
            // 
            // _targetCBox
            // 
            this._targetCBox.Enabled = ((bool)(resources.GetObject("_targetCBox.Enabled")));
            this._targetCBox.Font = ((System.Drawing.Font)(resources.GetObject("_targetCBox.Font")));
            this._targetCBox.Items.Add(resources.GetString("resource"));
            this._targetCBox.Items.Add(resources.GetString("resource1"));
            this._targetCBox.Location = ((System.Drawing.Point)(resources.GetObject("_targetCBox.Location")));
            this._targetCBox.Size = ((System.Drawing.Size)(resources.GetObject("_targetCBox.Size")));
            this._targetCBox.Text = resources.GetString("_targetCBox.Text");
            this._targetCBox.Visible = ((bool)(resources.GetObject("_targetCBox.Visible")));
            // 
            // _flowLbl
            // 
            this._flowLbl.Enabled = ((bool)(resources.GetObject("_flowLbl.Enabled")));
            this._flowLbl.Font = ((System.Drawing.Font)(resources.GetObject("_flowLbl.Font")));
            this._flowLbl.ForeColor = System.Drawing.Color.White;
            this._flowLbl.Location = ((System.Drawing.Point)(resources.GetObject("_flowLbl.Location")));
            this._flowLbl.Size = ((System.Drawing.Size)(resources.GetObject("_flowLbl.Size")));
            this._flowLbl.Text = resources.GetString("_flowLbl.Text");
            this._flowLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_flowLbl.TextAlign")));
            this._flowLbl.Visible = ((bool)(resources.GetObject("_flowLbl.Visible")));
            // 
            // _flowCBox
            // 
            this._flowCBox.Enabled = ((bool)(resources.GetObject("_flowCBox.Enabled")));
            this._flowCBox.Font = ((System.Drawing.Font)(resources.GetObject("_flowCBox.Font")));
            this._flowCBox.Items.Add(resources.GetString("resource2"));
            this._flowCBox.Location = ((System.Drawing.Point)(resources.GetObject("_flowCBox.Location")));
            this._flowCBox.Size = ((System.Drawing.Size)(resources.GetObject("_flowCBox.Size")));
            this._flowCBox.Text = resources.GetString("_flowCBox.Text");
            this._flowCBox.Visible = ((bool)(resources.GetObject("_flowCBox.Visible")));
            this._flowCBox.SelectedIndexChanged += new System.EventHandler(this._flowCBox_SelectedIndexChanged);
            // 
            // _bufferSzTxt
            // 
            this._bufferSzTxt.Enabled = ((bool)(resources.GetObject("_bufferSzTxt.Enabled")));
            this._bufferSzTxt.Font = ((System.Drawing.Font)(resources.GetObject("_bufferSzTxt.Font")));
            this._bufferSzTxt.Location = ((System.Drawing.Point)(resources.GetObject("_bufferSzTxt.Location")));
            this._bufferSzTxt.MaxLength = ((int)(resources.GetObject("_bufferSzTxt.MaxLength")));
            this._bufferSzTxt.Multiline = ((bool)(resources.GetObject("_bufferSzTxt.Multiline")));
            this._bufferSzTxt.PasswordChar = ((char)(resources.GetObject("_bufferSzTxt.PasswordChar")));
            this._bufferSzTxt.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("_bufferSzTxt.ScrollBars")));
            this._bufferSzTxt.Size = ((System.Drawing.Size)(resources.GetObject("_bufferSzTxt.Size")));
            this._bufferSzTxt.Text = resources.GetString("_bufferSzTxt.Text");
            this._bufferSzTxt.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("_bufferSzTxt.TextAlign")));
            this._bufferSzTxt.Visible = ((bool)(resources.GetObject("_bufferSzTxt.Visible")));
            this._bufferSzTxt.WordWrap = ((bool)(resources.GetObject("_bufferSzTxt.WordWrap")));
            this._bufferSzTxt.TextChanged += new System.EventHandler(this.BufferSzTextChanged);
            // 
            // _timeoutTxt
            // 
            this._timeoutTxt.Enabled = ((bool)(resources.GetObject("_timeoutTxt.Enabled")));
            this._timeoutTxt.Font = ((System.Drawing.Font)(resources.GetObject("_timeoutTxt.Font")));
            this._timeoutTxt.Location = ((System.Drawing.Point)(resources.GetObject("_timeoutTxt.Location")));
            this._timeoutTxt.MaxLength = ((int)(resources.GetObject("_timeoutTxt.MaxLength")));
            this._timeoutTxt.Multiline = ((bool)(resources.GetObject("_timeoutTxt.Multiline")));
            this._timeoutTxt.PasswordChar = ((char)(resources.GetObject("_timeoutTxt.PasswordChar")));
            this._timeoutTxt.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("_timeoutTxt.ScrollBars")));
            this._timeoutTxt.Size = ((System.Drawing.Size)(resources.GetObject("_timeoutTxt.Size")));
            this._timeoutTxt.Text = resources.GetString("_timeoutTxt.Text");
            this._timeoutTxt.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("_timeoutTxt.TextAlign")));
            this._timeoutTxt.Visible = ((bool)(resources.GetObject("_timeoutTxt.Visible")));
            this._timeoutTxt.WordWrap = ((bool)(resources.GetObject("_timeoutTxt.WordWrap")));
            this._timeoutTxt.TextChanged += new System.EventHandler(this.TimeoutTextChanged);
            // 
            // _bufferSzLbl
            // 
            this._bufferSzLbl.Enabled = ((bool)(resources.GetObject("_bufferSzLbl.Enabled")));
            this._bufferSzLbl.Font = ((System.Drawing.Font)(resources.GetObject("_bufferSzLbl.Font")));
            this._bufferSzLbl.ForeColor = System.Drawing.Color.White;
            this._bufferSzLbl.Location = ((System.Drawing.Point)(resources.GetObject("_bufferSzLbl.Location")));
            this._bufferSzLbl.Size = ((System.Drawing.Size)(resources.GetObject("_bufferSzLbl.Size")));
            this._bufferSzLbl.Text = resources.GetString("_bufferSzLbl.Text");
            this._bufferSzLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_bufferSzLbl.TextAlign")));
            this._bufferSzLbl.Visible = ((bool)(resources.GetObject("_bufferSzLbl.Visible")));
            // 
            // _timeoutLbl
            // 
            this._timeoutLbl.Enabled = ((bool)(resources.GetObject("_timeoutLbl.Enabled")));
            this._timeoutLbl.Font = ((System.Drawing.Font)(resources.GetObject("_timeoutLbl.Font")));
            this._timeoutLbl.ForeColor = System.Drawing.Color.White;
            this._timeoutLbl.Location = ((System.Drawing.Point)(resources.GetObject("_timeoutLbl.Location")));
            this._timeoutLbl.Size = ((System.Drawing.Size)(resources.GetObject("_timeoutLbl.Size")));
            this._timeoutLbl.Text = resources.GetString("_timeoutLbl.Text");
            this._timeoutLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_timeoutLbl.TextAlign")));
            this._timeoutLbl.Visible = ((bool)(resources.GetObject("_timeoutLbl.Visible")));
            // 
            // _dataBitsLbl
            // 
            this._dataBitsLbl.Enabled = ((bool)(resources.GetObject("_dataBitsLbl.Enabled")));
            this._dataBitsLbl.Font = ((System.Drawing.Font)(resources.GetObject("_dataBitsLbl.Font")));
            this._dataBitsLbl.ForeColor = System.Drawing.Color.White;
            this._dataBitsLbl.Location = ((System.Drawing.Point)(resources.GetObject("_dataBitsLbl.Location")));
            this._dataBitsLbl.Size = ((System.Drawing.Size)(resources.GetObject("_dataBitsLbl.Size")));
            this._dataBitsLbl.Text = resources.GetString("_dataBitsLbl.Text");
            this._dataBitsLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_dataBitsLbl.TextAlign")));
            this._dataBitsLbl.Visible = ((bool)(resources.GetObject("_dataBitsLbl.Visible")));
            // 
            // _stopBitsLbl
            // 
            this._stopBitsLbl.Enabled = ((bool)(resources.GetObject("_stopBitsLbl.Enabled")));
            this._stopBitsLbl.Font = ((System.Drawing.Font)(resources.GetObject("_stopBitsLbl.Font")));
            this._stopBitsLbl.ForeColor = System.Drawing.Color.White;
            this._stopBitsLbl.Location = ((System.Drawing.Point)(resources.GetObject("_stopBitsLbl.Location")));
            this._stopBitsLbl.Size = ((System.Drawing.Size)(resources.GetObject("_stopBitsLbl.Size")));
            this._stopBitsLbl.Text = resources.GetString("_stopBitsLbl.Text");
            this._stopBitsLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_stopBitsLbl.TextAlign")));
            this._stopBitsLbl.Visible = ((bool)(resources.GetObject("_stopBitsLbl.Visible")));
            // 
            // _parityLbl
            // 
            this._parityLbl.Enabled = ((bool)(resources.GetObject("_parityLbl.Enabled")));
            this._parityLbl.Font = ((System.Drawing.Font)(resources.GetObject("_parityLbl.Font")));
            this._parityLbl.ForeColor = System.Drawing.Color.White;
            this._parityLbl.Location = ((System.Drawing.Point)(resources.GetObject("_parityLbl.Location")));
            this._parityLbl.Size = ((System.Drawing.Size)(resources.GetObject("_parityLbl.Size")));
            this._parityLbl.Text = resources.GetString("_parityLbl.Text");
            this._parityLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_parityLbl.TextAlign")));
            this._parityLbl.Visible = ((bool)(resources.GetObject("_parityLbl.Visible")));
            // 
            // _baudLbl
            // 
            this._baudLbl.Enabled = ((bool)(resources.GetObject("_baudLbl.Enabled")));
            this._baudLbl.Font = ((System.Drawing.Font)(resources.GetObject("_baudLbl.Font")));
            this._baudLbl.ForeColor = System.Drawing.Color.White;
            this._baudLbl.Location = ((System.Drawing.Point)(resources.GetObject("_baudLbl.Location")));
            this._baudLbl.Size = ((System.Drawing.Size)(resources.GetObject("_baudLbl.Size")));
            this._baudLbl.Text = resources.GetString("_baudLbl.Text");
            this._baudLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_baudLbl.TextAlign")));
            this._baudLbl.Visible = ((bool)(resources.GetObject("_baudLbl.Visible")));
            // 
            // _comPortLbl
            // 
            this._comPortLbl.Enabled = ((bool)(resources.GetObject("_comPortLbl.Enabled")));
            this._comPortLbl.Font = ((System.Drawing.Font)(resources.GetObject("_comPortLbl.Font")));
            this._comPortLbl.ForeColor = System.Drawing.Color.White;
            this._comPortLbl.Location = ((System.Drawing.Point)(resources.GetObject("_comPortLbl.Location")));
            this._comPortLbl.Size = ((System.Drawing.Size)(resources.GetObject("_comPortLbl.Size")));
            this._comPortLbl.Text = resources.GetString("_comPortLbl.Text");
            this._comPortLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_comPortLbl.TextAlign")));
            this._comPortLbl.Visible = ((bool)(resources.GetObject("_comPortLbl.Visible")));
            // 
            // _dataBitsCBox
            // 
            this._dataBitsCBox.Enabled = ((bool)(resources.GetObject("_dataBitsCBox.Enabled")));
            this._dataBitsCBox.Font = ((System.Drawing.Font)(resources.GetObject("_dataBitsCBox.Font")));
            this._dataBitsCBox.Items.Add(resources.GetString("resource3"));
            this._dataBitsCBox.Location = ((System.Drawing.Point)(resources.GetObject("_dataBitsCBox.Location")));
            this._dataBitsCBox.Size = ((System.Drawing.Size)(resources.GetObject("_dataBitsCBox.Size")));
            this._dataBitsCBox.Text = resources.GetString("_dataBitsCBox.Text");
            this._dataBitsCBox.Visible = ((bool)(resources.GetObject("_dataBitsCBox.Visible")));
            this._dataBitsCBox.SelectedIndexChanged += new System.EventHandler(this._dataBitsCBox_SelectedIndexChanged);
            // 
            // _stopBitsCBox
            // 
            this._stopBitsCBox.Enabled = ((bool)(resources.GetObject("_stopBitsCBox.Enabled")));
            this._stopBitsCBox.Font = ((System.Drawing.Font)(resources.GetObject("_stopBitsCBox.Font")));
            this._stopBitsCBox.Items.Add(resources.GetString("resource4"));
            this._stopBitsCBox.Items.Add(resources.GetString("resource5"));
            this._stopBitsCBox.Location = ((System.Drawing.Point)(resources.GetObject("_stopBitsCBox.Location")));
            this._stopBitsCBox.Size = ((System.Drawing.Size)(resources.GetObject("_stopBitsCBox.Size")));
            this._stopBitsCBox.Text = resources.GetString("_stopBitsCBox.Text");
            this._stopBitsCBox.Visible = ((bool)(resources.GetObject("_stopBitsCBox.Visible")));
            this._stopBitsCBox.SelectedIndexChanged += new System.EventHandler(this._stopBitsCBox_SelectedIndexChanged);
            // 
            // _parityCBox
            // 
            this._parityCBox.Enabled = ((bool)(resources.GetObject("_parityCBox.Enabled")));
            this._parityCBox.Font = ((System.Drawing.Font)(resources.GetObject("_parityCBox.Font")));
            this._parityCBox.Items.Add(resources.GetString("resource6"));
            this._parityCBox.Items.Add(resources.GetString("resource7"));
            this._parityCBox.Items.Add(resources.GetString("resource8"));
            this._parityCBox.Location = ((System.Drawing.Point)(resources.GetObject("_parityCBox.Location")));
            this._parityCBox.Size = ((System.Drawing.Size)(resources.GetObject("_parityCBox.Size")));
            this._parityCBox.Text = resources.GetString("_parityCBox.Text");
            this._parityCBox.Visible = ((bool)(resources.GetObject("_parityCBox.Visible")));
            this._parityCBox.SelectedIndexChanged += new System.EventHandler(this._parityCBox_SelectedIndexChanged);
            // 
            // _comPortCBox
            // 
            this._comPortCBox.Enabled = ((bool)(resources.GetObject("_comPortCBox.Enabled")));
            this._comPortCBox.Font = ((System.Drawing.Font)(resources.GetObject("_comPortCBox.Font")));
            this._comPortCBox.Items.Add(resources.GetString("resource9"));
            this._comPortCBox.Items.Add(resources.GetString("resource10"));
            this._comPortCBox.Items.Add(resources.GetString("resource11"));
            this._comPortCBox.Items.Add(resources.GetString("resource12"));
            this._comPortCBox.Items.Add(resources.GetString("resource13"));
            this._comPortCBox.Items.Add(resources.GetString("resource14"));
            this._comPortCBox.Items.Add(resources.GetString("resource15"));
            this._comPortCBox.Items.Add(resources.GetString("resource16"));
            this._comPortCBox.Items.Add(resources.GetString("resource17"));
            this._comPortCBox.Items.Add(resources.GetString("resource18"));
            this._comPortCBox.Items.Add(resources.GetString("resource19"));
            this._comPortCBox.Items.Add(resources.GetString("resource20"));
            this._comPortCBox.Items.Add(resources.GetString("resource21"));
            this._comPortCBox.Items.Add(resources.GetString("resource22"));
            this._comPortCBox.Items.Add(resources.GetString("resource23"));
            this._comPortCBox.Location = ((System.Drawing.Point)(resources.GetObject("_comPortCBox.Location")));
            this._comPortCBox.Size = ((System.Drawing.Size)(resources.GetObject("_comPortCBox.Size")));
            this._comPortCBox.Text = resources.GetString("_comPortCBox.Text");
            this._comPortCBox.Visible = ((bool)(resources.GetObject("_comPortCBox.Visible")));
            // 
            // _baudCBox
            // 
            this._baudCBox.Enabled = ((bool)(resources.GetObject("_baudCBox.Enabled")));
            this._baudCBox.Font = ((System.Drawing.Font)(resources.GetObject("_baudCBox.Font")));
            this._baudCBox.Items.Add(resources.GetString("resource24"));
            this._baudCBox.Items.Add(resources.GetString("resource25"));
            this._baudCBox.Items.Add(resources.GetString("resource26"));
            this._baudCBox.Items.Add(resources.GetString("resource27"));
            this._baudCBox.Items.Add(resources.GetString("resource28"));
            this._baudCBox.Items.Add(resources.GetString("resource29"));
            this._baudCBox.Items.Add(resources.GetString("resource30"));
            this._baudCBox.Items.Add(resources.GetString("resource31"));
            this._baudCBox.Items.Add(resources.GetString("resource32"));
            this._baudCBox.Items.Add(resources.GetString("resource33"));
            this._baudCBox.Items.Add(resources.GetString("resource34"));
            this._baudCBox.Location = ((System.Drawing.Point)(resources.GetObject("_baudCBox.Location")));
            this._baudCBox.Size = ((System.Drawing.Size)(resources.GetObject("_baudCBox.Size")));
            this._baudCBox.Text = resources.GetString("_baudCBox.Text");
            this._baudCBox.Visible = ((bool)(resources.GetObject("_baudCBox.Visible")));
            this._baudCBox.SelectedIndexChanged += new System.EventHandler(this._baudCBox_SelectedIndexChanged);
            // 
            // _cancelBtn
            // 
            this._cancelBtn.Enabled = ((bool)(resources.GetObject("_cancelBtn.Enabled")));
            this._cancelBtn.Font = ((System.Drawing.Font)(resources.GetObject("_cancelBtn.Font")));
            this._cancelBtn.Location = ((System.Drawing.Point)(resources.GetObject("_cancelBtn.Location")));
            this._cancelBtn.Size = ((System.Drawing.Size)(resources.GetObject("_cancelBtn.Size")));
            this._cancelBtn.Text = resources.GetString("_cancelBtn.Text");
            this._cancelBtn.Visible = ((bool)(resources.GetObject("_cancelBtn.Visible")));
            this._cancelBtn.Click += new System.EventHandler(this.CancelBtnClick);
            // 
            // _okBtn
            // 
            this._okBtn.Enabled = ((bool)(resources.GetObject("_okBtn.Enabled")));
            this._okBtn.Font = ((System.Drawing.Font)(resources.GetObject("_okBtn.Font")));
            this._okBtn.Location = ((System.Drawing.Point)(resources.GetObject("_okBtn.Location")));
            this._okBtn.Size = ((System.Drawing.Size)(resources.GetObject("_okBtn.Size")));
            this._okBtn.Text = resources.GetString("_okBtn.Text");
            this._okBtn.Visible = ((bool)(resources.GetObject("_okBtn.Visible")));
            this._okBtn.Click += new System.EventHandler(this.OkBtnClick);
            // 
            // _defaultCheck
            // 
            this._defaultCheck.Enabled = ((bool)(resources.GetObject("_defaultCheck.Enabled")));
            this._defaultCheck.Font = ((System.Drawing.Font)(resources.GetObject("_defaultCheck.Font")));
            this._defaultCheck.Location = ((System.Drawing.Point)(resources.GetObject("_defaultCheck.Location")));
            this._defaultCheck.Size = ((System.Drawing.Size)(resources.GetObject("_defaultCheck.Size")));
            this._defaultCheck.Text = resources.GetString("_defaultCheck.Text");
            this._defaultCheck.Visible = ((bool)(resources.GetObject("_defaultCheck.Visible")));
            // 
            // _defaultCheckLbl
            // 
            this._defaultCheckLbl.Enabled = ((bool)(resources.GetObject("_defaultCheckLbl.Enabled")));
            this._defaultCheckLbl.Font = ((System.Drawing.Font)(resources.GetObject("_defaultCheckLbl.Font")));
            this._defaultCheckLbl.ForeColor = System.Drawing.Color.White;
            this._defaultCheckLbl.Location = ((System.Drawing.Point)(resources.GetObject("_defaultCheckLbl.Location")));
            this._defaultCheckLbl.Size = ((System.Drawing.Size)(resources.GetObject("_defaultCheckLbl.Size")));
            this._defaultCheckLbl.Text = resources.GetString("_defaultCheckLbl.Text");
            this._defaultCheckLbl.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("_defaultCheckLbl.TextAlign")));
            this._defaultCheckLbl.Visible = ((bool)(resources.GetObject("_defaultCheckLbl.Visible")));
            this._defaultCheckLbl.Click += new System.EventHandler(this.DefaultCheckLblClick);
            // 
            // SerialSettingsForm
            // 
            this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
            this.Controls.Add(this._defaultCheckLbl);
            this.Controls.Add(this._defaultCheck);
            this.Controls.Add(this._cancelBtn);
            this.Controls.Add(this._okBtn);
            this.Controls.Add(this._targetLbl);
            this.Controls.Add(this._targetCBox);
            this.Controls.Add(this._flowLbl);
            this.Controls.Add(this._flowCBox);
            this.Controls.Add(this._bufferSzTxt);
            this.Controls.Add(this._timeoutTxt);
            this.Controls.Add(this._bufferSzLbl);
            this.Controls.Add(this._timeoutLbl);
            this.Controls.Add(this._dataBitsLbl);
            this.Controls.Add(this._stopBitsLbl);
            this.Controls.Add(this._parityLbl);
            this.Controls.Add(this._baudLbl);
            this.Controls.Add(this._comPortLbl);
            this.Controls.Add(this._dataBitsCBox);
            this.Controls.Add(this._stopBitsCBox);
            this.Controls.Add(this._parityCBox);
            this.Controls.Add(this._comPortCBox);
            this.Controls.Add(this._baudCBox);
            this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
            this.Text = resources.GetString("$this.Text");
            this.Visible = ((bool)(resources.GetObject("$this.Visible")));
            this.Load += new System.EventHandler(this.SerialSettingsForm_Load);

        }

        /// <summary>
        /// Resets the session settings, applies the layout for the compact or full framework, and
        /// fills the port list. It then selects defaults and lets saved registry values override
        /// them.
        /// </summary>
        private void InitFields()
        {
            _dynamicSettings = new SettingsStruct();
            // Empty strings, not null, mark a setting as unset.
            _dynamicSettings.baudrate = "";
            _dynamicSettings.bufferSz = "";
            _dynamicSettings.dataBits = "";
            _dynamicSettings.flowCtrl = "";
            _dynamicSettings.parity = "";
            _dynamicSettings.portNum = "";
            _dynamicSettings.stopBits = "";
            _dynamicSettings.targetNet = "";
            _dynamicSettings.timeout = "";
            // DropDownList stops free text, so SelectedItem is always one of the listed entries
            // whenever an index is selected.
            _flowCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _baudCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _targetCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _dataBitsCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _stopBitsCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _parityCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _comPortCBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // The check box is forced visible whatever the resources say.
            _defaultCheck.Visible = true;
            // Labels were given white text in InitializeComponent, so they depend on this dark
            // background to be readable.
            this.BackColor = Color.FromArgb(42, 104, 37);

            if (!_fullFramework)
            {
                // Only this branch creates the toolbar, so code that touches _toolBar must allow
                // for null on the full framework.
                _toolBar = new ToolBar();
                this.Controls.Add(_toolBar);
                _comPortCBox.Items.Clear();
                _comPortCBox.Items.Add("Bluetooth");
                _comPortCBox.Items.Add("COM1");
                // Fixed pixel positions replace the resource layout. The boxes sit at x 96 and
                // their labels at x 4, each label two pixels below its box, with rows roughly 21
                // pixels apart.
                _comPortCBox.Location = new Point(96, 11);
                _baudCBox.Location = new Point(96, 32);
                _timeoutTxt.Location = new Point(96, 53);
                _flowCBox.Location = new Point(96, 75);
                _parityCBox.Location = new Point(96, 96);
                _stopBitsCBox.Location = new Point(96, 117);
                _dataBitsCBox.Location = new Point(96, 138);
                _targetCBox.Location = new Point(96, 162);
                _bufferSzTxt.Location = new Point(96, 183);
                _comPortLbl.Location = new Point(4, 13);
                _baudLbl.Location = new Point(4, 34);
                _timeoutLbl.Location = new Point(4, 55);
                _flowLbl.Location = new Point(4, 77);
                _parityLbl.Location = new Point(4, 98);
                _stopBitsLbl.Location = new Point(4, 119);
                _dataBitsLbl.Location = new Point(4, 140);
                _targetLbl.Location = new Point(4, 164);
                _bufferSzLbl.Location = new Point(4, 185);
                _okBtn.Location = new Point(42, 237);
                _cancelBtn.Location = new Point(120, 237);
                _defaultCheckLbl.Location = new Point(41, 212);
                _defaultCheck.Location = new Point(22, 212);
            }
            else
            {
                // Reapplies the form-level resource values, including Location. The constructor
                // sets the caller's position again afterwards.
                System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SerialSettingsForm));
                this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
                this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
                this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
                this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
                // A fixed border with no maximize or minimize box keeps the dialog at its resource
                // size.
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                // Black text on white keeps the buttons readable against the green form
                // background.
                _cancelBtn.ForeColor = Color.Black;
                _cancelBtn.BackColor = Color.White;
                _okBtn.ForeColor = Color.Black;
                _okBtn.BackColor = Color.White;
            }
            // This discards whatever either branch or the resources put in the list, so the
            // registry scan is the only source of the ports shown.
            _comPortCBox.Items.Clear();
            RetrieveCOMPortsFromRegistry();
            // These limits stop typing beyond 7 and 6 characters. The TextChanged filters then cap
            // the values themselves.
            _bufferSzTxt.MaxLength = 7;
            _timeoutTxt.MaxLength = 6;
            // Setting SelectedIndex raises SelectedIndexChanged and so BaudRateChangedEvent.
            // Nothing can have subscribed yet while the constructor runs.
            _flowCBox.SelectedIndex = 0;
            _baudCBox.SelectedIndex = 0;
            _targetCBox.SelectedIndex = 0;
            _dataBitsCBox.SelectedIndex = 0;
            _stopBitsCBox.SelectedIndex = 0;
            _parityCBox.SelectedIndex = 0;
            // Only the port list is tested because the full-framework scan can leave it empty. The
            // other lists keep their resource items.
            if (_comPortCBox.Items.Count > 0)
                _comPortCBox.SelectedIndex = 0;

            // Assigning Text runs the TextChanged filters, so these defaults go through the same
            // clamping as typed input.
            _bufferSzTxt.Text = "1024";
            _timeoutTxt.Text = "500";
            // This must follow the defaults above so that saved registry values replace them. A
            // missing value leaves the default in place.
            PopulateFields();
        }

        /// <summary>
        /// Fills the port list from the registry. The full framework reads the SerialComm device
        /// map; the compact framework walks the active drivers for built-in and PCMCIA serial
        /// drivers.
        /// </summary>
        private void RetrieveCOMPortsFromRegistry()
        {
            // The framework flag is passed so the helper can use the registry access that fits the
            // platform.
            BaseRegistry registry = new BaseRegistry(_fullFramework);
            if (_fullFramework)
            {
                // The handle is kept as an int and cast back to uint to close it. The key is
                // closed before the loop, and each string is read through a path-based call
                // instead.
                int key = (int)registry.OpenKey(WxRegistry.HKEY_LOCAL_MACHINE, "Hardware\\DeviceMap\\SerialComm");
                // Under SerialComm the port names are the data of the values, so the value names
                // are collected and each value's string is read below.
                ArrayList serialNames = registry.GetSubKeyValueNames(key);
                registry.CloseKey((uint)key);
                ArrayList portList = new ArrayList();
                // Values whose data lacks "COM" are ignored. Duplicate numbers are kept, so the
                // same port would appear twice.
                for (int i = 0; i < serialNames.Count; i++)
                {
                    string comPortName = registry.GetString(WxRegistry.HKEY_LOCAL_MACHINE, "Hardware\\DeviceMap\\SerialComm", (string)serialNames[i]);
                    // Trim only strips the listed characters from both ends. For example, "COM3"
                    // or "COM3:" becomes "3". A name whose remainder is not a number throws in the
                    // conversion and is skipped.
                    if (comPortName.IndexOf("COM") >= 0)
                    {
                        char[] characters = { ':', 'C', 'O', 'M' };
                        comPortName = comPortName.Trim(characters);
                        try
                        {
                            int comPortNumber = Convert.ToInt32(comPortName, 10);
                            portList.Add(comPortNumber);
                        }
                        catch {}
                    }
                }
                // The list holds ints, so it sorts numerically: 1, 3, 10 rather than 1, 10, 3.
                portList.Sort();
                if (portList.Count > 0)
                    _firstPort = "COM" + portList[0].ToString();
                else
                    _firstPort = "";
                // The items are added as "COMn" in sorted order. A later PopulateFields match
                // compares against these texts.
                for (int i = 0; i < portList.Count; i++)
                    _comPortCBox.Items.Add("COM" + portList[i].ToString());
            }
            else
            {
                // Each subkey is one entry under Drivers\\Active. It is opened only to list its
                // value names and is then read by path.
                int key = (int)registry.OpenKey(WxRegistry.HKEY_LOCAL_MACHINE, "Drivers\\Active");
                ArrayList driverActiveList = registry.GetSubKeyNames(key);
                registry.CloseKey((uint)key);
                ArrayList portList = new ArrayList();
                for (int i = 0; i < driverActiveList.Count; i++)
                {
                    string driverActive = "Drivers\\Active\\" + (string)driverActiveList[i];
                    key = (int)registry.OpenKey(WxRegistry.HKEY_LOCAL_MACHINE, driverActive);
                    ArrayList subValueName = registry.GetSubKeyValueNames(key);
                    registry.CloseKey((uint)key);
                    for (int j = 0; j < subValueName.Count; j++)
                    {
                        // Only drivers that have a "Key" value can be checked for a serial driver
                        // path.
                        if ((string)subValueName[j] == "Key")
                        {
                            string key_value = registry.GetString(WxRegistry.HKEY_LOCAL_MACHINE, driverActive, "Key");
                            // Built-in and PCMCIA serial drivers are handled the same way. Only
                            // the path substring tested differs, and any other driver is ignored.
                            if (key_value.IndexOf("Drivers\\BuiltIn\\Serial") >= 0)
                            {
                                // The Name value is read from the same entry whose Key matched. A
                                // name without "COM" adds no port.
                                string comPortName = registry.GetString(WxRegistry.HKEY_LOCAL_MACHINE, driverActive, "Name");
                                if (comPortName.IndexOf("COM") >= 0)
                                {
                                    // '\0' is included so that a trailing null terminator in the
                                    // stored name does not make the number conversion fail.
                                    char[] characters = { ':', 'C', 'O', 'M', '\0' };
                                    comPortName = comPortName.Trim(characters);
                                    try
                                    {
                                        int comPortNumber = Convert.ToInt32(comPortName, 10);
                                        portList.Add(comPortNumber);
                                    }
                                    catch { }
                                }
                            }
                            else if (key_value.IndexOf("Drivers\\PCMCIA\\Serial") >= 0)
                            {
                                string comPortName = registry.GetString(WxRegistry.HKEY_LOCAL_MACHINE, driverActive, "Name");
                                if (comPortName.IndexOf("COM") >= 0)
                                {
                                    char[] characters = { ':', 'C', 'O', 'M', '\0' };
                                    comPortName = comPortName.Trim(characters);
                                    try
                                    {
                                        int comPortNumber = Convert.ToInt32(comPortName, 10);
                                        portList.Add(comPortNumber);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                // Attempt to add port 2, the most commonly-used port on both PPC and CE
                // After this the list always has at least one entry, so portList[0] below cannot
                // be out of range.
                if (!portList.Contains(2))
                    portList.Add(2);
                // The list holds ints, so it sorts numerically, and the added 2 takes its numeric
                // place.
                portList.Sort();
                bool com4 = false;
                bool com7 = false;
                bool com8 = false;
                // Worked example: a scan finding 1 and 3 gives 1, 2, 3, shown as COM1 COM2 COM3
                // COM4 COM7 COM8. A scan finding only 5 gives COM2 COM5 COM4 COM7 COM8.
                for (int i = 0; i < portList.Count; i++)
                {
                    _comPortCBox.Items.Add("COM" + portList[i].ToString());
                    if (portList[i].ToString() == "4")
                        com4 = true;
                    if (portList[i].ToString() == "7")
                        com7 = true;
                    if (portList[i].ToString() == "8")
                        com8 = true;
                }
                // COM4, COM7 and COM8 are always offered. When absent from the scan they are
                // appended after the sorted ports, so the list is then no longer in numeric order.
                if (!com4)
                    _comPortCBox.Items.Add("COM4");
                if (!com7)
                    _comPortCBox.Items.Add("COM7");
                if (!com8)
                    _comPortCBox.Items.Add("COM8");
                // Since 2 is always in the sorted list, _firstPort is never above COM2, and it
                // never comes from the appended COM4, COM7 or COM8 entries.
                _firstPort = "COM" + portList[0].ToString();
            }
        }

        /// <summary>
        /// Selects the values saved under the current user's Serial key. String values are mapped
        /// from their stored form to the displayed item text; ints of -1 count as absent.
        /// </summary>
        private void PopulateFields()
        {
            // Read the port settings from the registry and populate the combo boxes appropriately.
            string portString = _registry.GetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "Port");
            // Strip off the trailing '\0'
            char[] characters = new char[1];
            // A new char[1] holds a single '\0', so TrimEnd removes only trailing null characters.
            string portVal = portString.TrimEnd(characters);

            // Each value is read from the same key, and the null trim below is applied to each one
            // in the same way.
            string flowString = _registry.GetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "FlowControl");
            string flowVal = flowString.TrimEnd(characters);

            string targetString = _registry.GetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "TargetNet");
            string targetVal = targetString.TrimEnd(characters);

            string stopBitsString = _registry.GetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "StopBits");
            string stopBitVal = stopBitsString.TrimEnd(characters);

            string parityString = _registry.GetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "Parity");
            string parityVal = parityString.TrimEnd(characters);

            string baudString = _registry.GetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "Baud");
            string baudVal = baudString.TrimEnd(characters);

            // The ints are read without trimming, and -1 is taken as the sign that a value is
            // missing.
            int timeout = _registry.GetInt(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "Timeout");

            int dataBits = _registry.GetInt(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "DataBits");

            int bufferSize = _registry.GetInt(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial", "BufferSize");

            // FindIndex returns -1 when no item matches, which leaves the box with no selection.
            if (portVal != "")
                _comPortCBox.SelectedIndex = FindIndex(ref _comPortCBox, portVal);
            // The registry stores "XonXoff" while the list shows "Xon/Xoff".
            if (flowVal == "XonXoff")
                flowVal = "Xon/Xoff";
            if (flowVal != "")
                _flowCBox.SelectedIndex = FindIndex(ref _flowCBox, flowVal);
            // The stored "single" and "bus" are mapped to the displayed target names.
            if (targetVal == "single")
                targetVal = "Single Node";
            if (targetVal == "bus")
                targetVal = "Multiple nodes";
            if (targetVal != "")
                _targetCBox.SelectedIndex = FindIndex(ref _targetCBox, targetVal);
            // Stop bits are stored as words and turned back into the numbers the list shows. This
            // is the inverse of the mapping in SaveCurrentSettings.
            if (stopBitVal == "one")
                stopBitVal = "1";
            if (stopBitVal == "onePointFive")
                stopBitVal = "1.5";
            if (stopBitVal == "two")
                stopBitVal = "2";
            if (stopBitVal != "")
                _stopBitsCBox.SelectedIndex = FindIndex(ref _stopBitsCBox, stopBitVal);
            // Parity is stored in lower case, such as "even". FindIndex ignores case, so it
            // matches the item "Even" without any mapping.
            if (parityVal != "")
                _parityCBox.SelectedIndex = FindIndex(ref _parityCBox, parityVal);
            // A stored "0" means auto-detect. Other values gain the unit, for example "9600"
            // becomes "9600 bps". An empty value becomes " bps" and is not looked up.
            if (baudVal == "0")
                baudVal = "Auto-detect";
            else if (!baudVal.EndsWith("bps"))
                baudVal += " bps";
            if (baudVal != " bps")
                _baudCBox.SelectedIndex = FindIndex(ref _baudCBox, baudVal);
            // Assigning Text runs TimeoutTextChanged, so a stored value above 100000 is shown as
            // 100000.
            if (timeout != -1)
                _timeoutTxt.Text = timeout.ToString();
            // Data bits are stored as an int and turned to text such as "7" to match the list
            // items.
            if (dataBits != -1)
                _dataBitsCBox.SelectedIndex = FindIndex(ref _dataBitsCBox, dataBits.ToString());
            // The buffer filter runs here too, so a stored value above 1048576 is shown as
            // 1048576.
            if (bufferSize != -1)
                _bufferSzTxt.Text = bufferSize.ToString();
        }

        /// <summary>
        /// Case-insensitive exact match against each item's text. Returns the first matching index,
        /// or -1 when nothing matches or the list is empty.
        /// </summary>
        private int FindIndex(ref ComboBox box, string val)
        {
            for(int i = 0;i < box.Items.Count;i++)
            {
                // Both sides are lowercased, so a stored "com3" matches the item "COM3". Only a
                // whole-string match counts, so "COM1" does not match "COM10".
                string boxVal = box.Items[i].ToString().ToLower();
                val = val.ToLower();
                if(boxVal == val)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The dialog closes only after a successful save. Until then the user can correct the
        /// port.
        /// </summary>
        private void OkBtnClick(object sender, System.EventArgs e)
        {
            // An empty Text means no port is selected. The dialog then stays open and nothing is
            // saved.
            if (_comPortCBox.Text == "")
               MessageBox.Show("Please select a COM port.", "Error.");
            else
            {
                // Saving comes before Close, so _dynamicSettings or the registry is up to date
                // when the caller reads it after the dialog closes.
                SaveCurrentSettings();
                this.Close();
            }
        }

        private void CancelBtnClick(object sender, System.EventArgs e)
        {
            // Nothing is saved, so _dynamicSettings keeps what it held: all empty strings if OK
            // was never pressed.
            this.Close();
        }

        /// <summary>
        /// Keeps the timeout box numeric and caps it at 100000. For example, "x250000" becomes
        /// "100000".
        /// </summary>
        private void TimeoutTextChanged(object sender, System.EventArgs e)
        {
            // Ensure a valid input only
            string text = _timeoutTxt.Text;
            string new_str;
            int num = 0;
            // Any non-digit found in the text is appended, so splitting on these characters
            // and joining the pieces removes every non-digit character.
            string strippedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuv";
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '9')
                    strippedChars += text[i];
            }
            // An empty box is left alone so the user can clear it. SaveCurrentSettings later
            // substitutes 500.
            if (text.Length > 0)
            {
                // Worked example: "12a3" splits on 'a' into "12" and "3", which join to "123".
                // Text made only of non-digits, such as "abc", joins to "".
                new_str = string.Concat(text.Split(strippedChars.ToCharArray()));
                if (new_str.Length > 0)
                {
                    // Typed input is at most six digits (999999), which the cap then cuts to
                    // 100000.
                    num = Convert.ToInt32(new_str, 10);
                    if (num > 100000)
                        num = 100000;
                    // ToString drops leading zeros, so "0050" becomes "50". The filter gives the
                    // same result when run on its own output.
                    new_str = num.ToString();
                }
                // When nothing numeric is left, new_str is empty and the box is cleared.
                text = new_str;
                _timeoutTxt.Text = text;
                // Reassigning Text moves the caret, so it is put back at the end for continued
                // typing.
                _timeoutTxt.SelectionStart = _timeoutTxt.Text.Length;
            }
        }
 
       /// <summary>
       /// Same filter as the timeout box, capped at 1048576 (1024 × 1024). This agrees with
       /// MaxLength 7.
       /// </summary>
       private void BufferSzTextChanged(object sender, System.EventArgs e)
        {
            // Ensure a valid input only
            string text = _bufferSzTxt.Text;
            string new_str;
            int num = 0;
            // The same filter as the timeout box. Only the cap and the field differ.
            string strippedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuv";
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '9')
                    strippedChars += text[i];
            }
            if (text.Length > 0)
            {
                // Worked example: "1x024" becomes "1024", and "abc" clears the box.
                new_str = string.Concat(text.Split(strippedChars.ToCharArray()));
                if (new_str.Length > 0)
                {
                    num = Convert.ToInt32(new_str, 10);
                    // Typed input is at most seven digits (9999999), which is cut here to 1048576.
                    if (num > 1048576)
                        num = 1048576;
                    new_str = num.ToString();
                }
                text = new_str;
                _bufferSzTxt.Text = text;
                // The caret goes back to the end after the rewrite, as in the timeout filter.
                _bufferSzTxt.SelectionStart = _bufferSzTxt.Text.Length;
            }
        }

       /// <summary>
       /// Converts the displayed choices to the stored forms ("XonXoff", "onePointFive", "even",
       /// rate digits). Unrecognized text maps to the first fallback in each chain.
       /// </summary>
       private void SaveCurrentSettings()
       {
           // Set the internal representations to the right values for transfer to the
           // connection
           string comPort, flowCont, stopBits, parity, baudRate;
           int timeout, dataBits;
           // Substring tests on the selected text. For example, "Xon/Xoff" is stored as "XonXoff",
           // and an item naming none of the four modes is stored as "none". Every box must have a
           // selected item here.
           if (_flowCBox.SelectedItem.ToString().IndexOf("Hardware") != -1)
               flowCont = "Hardware";
           else if (_flowCBox.SelectedItem.ToString().IndexOf("Xon/Xoff") != -1)
               flowCont = "XonXoff";
           else if (_flowCBox.SelectedItem.ToString().IndexOf("Cts/Rts") != -1)
               flowCont = "CtsRts";
           else if (_flowCBox.SelectedItem.ToString().IndexOf("Dsr/Dtr") != -1)
               flowCont = "DsrDtr";
           else
               flowCont = "none";
           // Any target not containing "Single" is stored as "bus". PopulateFields maps both words
           // back to list text.
           string target = "bus";
           if (_targetCBox.SelectedItem.ToString().IndexOf("Single") != -1)
               target = "single";
           // Anything other than 7, 6 or 5 is treated as 8 data bits.
           if (_dataBitsCBox.SelectedItem.ToString().IndexOf("7") != -1)
               dataBits = 7;
           else if (_dataBitsCBox.SelectedItem.ToString().IndexOf("6") != -1)
               dataBits = 6;
           else if (_dataBitsCBox.SelectedItem.ToString().IndexOf("5") != -1)
               dataBits = 5;
           else
               dataBits = 8;
           // "1.5" becomes "onePointFive", text containing 2 becomes "two", and everything else
           // becomes "one".
           if (_stopBitsCBox.SelectedItem.ToString().IndexOf("1.5") != -1)
               stopBits = "onePointFive";
           else if (_stopBitsCBox.SelectedItem.ToString().IndexOf("2") != -1)
               stopBits = "two";
           else
               stopBits = "one";
           // The parity names are stored in lower case. PopulateFields matches them back without
           // regard to case.
           if (_parityCBox.SelectedItem.ToString().IndexOf("Even") != -1)
               parity = "even";
           else if (_parityCBox.SelectedItem.ToString().IndexOf("Odd") != -1)
               parity = "odd";
           else if (_parityCBox.SelectedItem.ToString().IndexOf("Mark") != -1)
               parity = "mark";
           else if (_parityCBox.SelectedItem.ToString().IndexOf("Space") != -1)
               parity = "space";
           else
               parity = "none";
           // Apart from an auto-detect item, the port is stored as its list text, such as "COM3",
           // which FindIndex can match back directly.
           if (_comPortCBox.SelectedItem.ToString().IndexOf("Auto-detect") != -1)
               comPort = "AutoDetect";
           else
               comPort = _comPortCBox.SelectedItem.ToString();
           // Order matters because these are substring tests. "600" is inside "9600" and "57600",
           // so the longer rates must be tested first. Anything unmatched, such as "Auto-detect",
           // is stored as "0".
           if (_baudCBox.SelectedItem.ToString().IndexOf("9600") != -1)
               baudRate = "9600";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("19200") != -1)
               baudRate = "19200";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("38400") != -1)
               baudRate = "38400";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("57600") != -1)
               baudRate = "57600";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("115200") != -1)
               baudRate = "115200";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("230400") != -1)
               baudRate = "230400";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("460800") != -1)
               baudRate = "460800";
           else if (_baudCBox.SelectedItem.ToString().IndexOf("921600") != -1)
               baudRate = "921600";
            else if (_baudCBox.SelectedItem.ToString().IndexOf("300") != -1)
                baudRate = "300";
            else if (_baudCBox.SelectedItem.ToString().IndexOf("600") != -1)
                baudRate = "600";
            else if (_baudCBox.SelectedItem.ToString().IndexOf("1200") != -1)
                baudRate = "1200";
            else if (_baudCBox.SelectedItem.ToString().IndexOf("2400") != -1)
                baudRate = "2400";
            else if (_baudCBox.SelectedItem.ToString().IndexOf("4800") != -1)
                baudRate = "4800";
            else
               baudRate = "0";
           // An emptied box takes the default it started with.
           if (_bufferSzTxt.Text == "")
               _bufferSzTxt.Text = "1024";
           if (_timeoutTxt.Text == "")
               _timeoutTxt.Text = "500";
           // The TextChanged filters keep both boxes digits-only and within their caps, so these
           // conversions receive a plain number.
           int bufSz = Convert.ToInt32(_bufferSzTxt.Text);
           timeout = Convert.ToInt32(_timeoutTxt.Text);

           // The session settings are cleared first, so with the defaults box checked they stay
           // all empty.
           _dynamicSettings = new SettingsStruct();
           _dynamicSettings.baudrate = "";
           _dynamicSettings.bufferSz = "";
           _dynamicSettings.dataBits = "";
           _dynamicSettings.flowCtrl = "";
           _dynamicSettings.parity = "";
           _dynamicSettings.portNum = "";
           _dynamicSettings.stopBits = "";
           _dynamicSettings.targetNet = "";
           _dynamicSettings.timeout = "";

           // Unchecked keeps the choices for this session only. Checked writes them to the
           // registry and leaves _dynamicSettings empty.
           if (!_defaultCheck.Checked)
           {
               // Ints are turned back to strings here because every session field is a string.
               _dynamicSettings.baudrate = baudRate;
               _dynamicSettings.bufferSz = bufSz.ToString();
               _dynamicSettings.dataBits = dataBits.ToString();
               _dynamicSettings.flowCtrl = flowCont;
               _dynamicSettings.parity = parity;
               _dynamicSettings.portNum = comPort;
               _dynamicSettings.stopBits = stopBits;
               _dynamicSettings.targetNet = target;
               _dynamicSettings.timeout = timeout.ToString();
           }
           else
           {
                // Strings and ints are written with separate calls, matching the GetString and
                // GetInt reads in PopulateFields, so the next dialog opens with these values.
                _registry.SetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "Port", comPort);
                _registry.SetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "Baud", baudRate);
                _registry.SetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "TargetNet", target);
                _registry.SetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "FlowControl", flowCont);
                _registry.SetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "StopBits", stopBits);
                _registry.SetString(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "Parity", parity);
                _registry.SetInt(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "Timeout", timeout);
                _registry.SetInt(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "DataBits", dataBits);
                _registry.SetInt(WxRegistry.HKEY_CURRENT_USER, "Software\\OBDELIN\\Click\\Serial\\", "BufferSize", bufSz);
           }
       }

       /// <summary>
       /// Clicking the label toggles the check box, so the label acts as its caption.
       /// </summary>
       private void DefaultCheckLblClick(object sender, System.EventArgs e)
       {
           // The label toggles the box in both directions, so a click on either one changes the
           // same setting.
           if (_defaultCheck.Checked)
               _defaultCheck.Checked = false;
           else
               _defaultCheck.Checked = true;
       }

        /// <summary>
        /// Raised for changes to baud, flow control, parity, stop bits or data bits, not only baud.
        /// </summary>
        private BaudRateChangedResponseHandler BaudRateChangedResponse;
        /// <summary>
        /// Defines the Delegate which is used as a response handler.
        /// </summary>
        public delegate void BaudRateChangedResponseHandler(object sender, System.EventArgs e);

        /// <summary>
        /// Occurs when one of the serial line settings is changed
        /// </summary>
        public event BaudRateChangedResponseHandler BaudRateChangedEvent
        {
            // Synchronized makes add and remove take a lock on this instance, so concurrent
            // subscriptions cannot lose a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                // Subscribers are combined into the private delegate that OnBaudRateChangedEvent
                // invokes.
                this.BaudRateChangedResponse += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                // Removing a handler that was never added leaves the delegate as it was.
                this.BaudRateChangedResponse -= value;
            }
        }

        /// <summary>
        /// Fires the event to all registered handlers
        /// </summary>
        protected virtual void OnBaudRateChangedEvent(System.EventArgs e)
        {
            // The null test skips raising the event when nobody has subscribed.
            if (this.BaudRateChangedResponse != null)
                this.BaudRateChangedResponse(this, e);
        }

        /// <summary>
        /// Each of these five handlers forwards the change with new empty EventArgs. Changes to the
        /// target and port boxes raise nothing.
        /// </summary>
        private void _baudCBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            OnBaudRateChangedEvent(new System.EventArgs());
        }

        private void _flowCBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            OnBaudRateChangedEvent(new System.EventArgs());
        }

        private void _parityCBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            OnBaudRateChangedEvent(new System.EventArgs());
        }

        private void _stopBitsCBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            OnBaudRateChangedEvent(new System.EventArgs());
        }

        private void _dataBitsCBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            OnBaudRateChangedEvent(new System.EventArgs());
        }
        /// <summary>
        /// Position loaded from resources can replace the requested one, so it is set again when
        /// the form loads.
        /// </summary>
        private void SerialSettingsForm_Load(object sender, System.EventArgs e)
        {
            // By now _x and _y hold values set by the constructor or InitForm, so they are never
            // -1 here.
            this.Location = new Point(_x, _y);
        }

	}
}
