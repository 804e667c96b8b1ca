/*
 * Shows the connected device's settings and lets one be changed. Loading asks Driver.Request for
 * the names with "L" and then for each value with "G name", and fills the list with "name = value"
 * rows in the order of _names, so a row index is also a name index. Selecting a row copies its
 * name and value into the label and text box, and Write sends "S name=value" and puts the value
 * the device echoes back into that row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClickDriver
{
	/// <summary>
	/// The driver's setup form: lists the settings the connected device reports with their
	/// values, and writes a changed value back to the device.
	/// </summary>
	public class SetupForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox _settingsList;
		private System.Windows.Forms.Label _valueLbl;
		private System.Windows.Forms.TextBox _valueTxt;
		private System.Windows.Forms.Button _writeBtn;
		private Driver _driver;
		/// <summary>
		/// Stays empty when loading gets no list; the list then has no rows to select.
		/// </summary>
		private string[] _names = new string[0];

		public SetupForm(Driver driver)
		{
			_driver = driver;
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this._settingsList = new System.Windows.Forms.ListBox();
			this._valueLbl = new System.Windows.Forms.Label();
			this._valueTxt = new System.Windows.Forms.TextBox();
			this._writeBtn = new System.Windows.Forms.Button();
			this._settingsList.Font = new System.Drawing.Font("Courier New", 9f, System.Drawing.FontStyle.Regular);
			this._settingsList.Location = new System.Drawing.Point(8, 8);
			this._settingsList.Size = new System.Drawing.Size(216, 197);
			this._settingsList.SelectedIndexChanged += new System.EventHandler(this.SettingsListSelectedIndexChanged);
			this._valueLbl.ForeColor = System.Drawing.Color.White;
			this._valueLbl.Location = new System.Drawing.Point(8, 214);
			this._valueLbl.Size = new System.Drawing.Size(216, 16);
			this._valueLbl.Text = "Value";
			this._valueTxt.Location = new System.Drawing.Point(8, 232);
			this._valueTxt.Size = new System.Drawing.Size(140, 20);
			this._writeBtn.BackColor = System.Drawing.Color.White;
			this._writeBtn.Font = new System.Drawing.Font("Tahoma", 9.75f, System.Drawing.FontStyle.Bold);
			this._writeBtn.Location = new System.Drawing.Point(156, 231);
			this._writeBtn.Size = new System.Drawing.Size(68, 22);
			this._writeBtn.Text = "Write";
			this._writeBtn.Click += new System.EventHandler(this.WriteBtnClick);
			this.BackColor = System.Drawing.Color.FromArgb(42, 104, 37);
			this.ClientSize = new System.Drawing.Size(232, 264);
			this.Controls.Add(this._writeBtn);
			this.Controls.Add(this._valueTxt);
			this.Controls.Add(this._valueLbl);
			this.Controls.Add(this._settingsList);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Device " + _driver.destID + " Setup";
			this.Load += new System.EventHandler(this.SetupForm_Load);
		}

		/// <summary>
		/// Asks the device for its settings ("L") and then for each value ("G name").
		/// </summary>
		private void SetupForm_Load(object sender, System.EventArgs e)
		{
			string reply = _driver.Request("L");
			if (reply == null || !reply.StartsWith("L "))
			{
				this.Text = "No answer from device " + _driver.destID;
				return;
			}
			_names = reply.Substring(2).Split(',');
			foreach (string name in _names)
				_settingsList.Items.Add(Row(name, _driver.Request("G " + name)));
		}

		/// <summary>
		/// A list row "name = value" from a get or set reply "G name=value".
		/// </summary>
		private static string Row(string name, string reply)
		{
			string value = "?";
			// Both "G " and "S " replies put the name two characters in, so for name Gain and
			// reply "G Gain=5" the value starts at 4 + 3 and is "5". A refusal such as "E reason",
			// or no reply, shows "?".
			if (reply != null && reply.Length > 2 && reply.Substring(2).StartsWith(name + "="))
				value = reply.Substring(name.Length + 3);
			return name + " = " + value;
		}

		private void SettingsListSelectedIndexChanged(object sender, System.EventArgs e)
		{
			int index = _settingsList.SelectedIndex;
			if (index < 0)
				return;
			string row = (string)_settingsList.Items[index];
			_valueLbl.Text = _names[index];
			// A row is name + " = " + value, so "Gain = 5" gives "5" from index 7, and a "?" row
			// puts "?" in the box.
			_valueTxt.Text = row.Substring(_names[index].Length + 3);
		}

		/// <summary>
		/// Writes the value to the device ("S name=value") and shows what the device now holds.
		/// </summary>
		private void WriteBtnClick(object sender, System.EventArgs e)
		{
			int index = _settingsList.SelectedIndex;
			if (index < 0)
			{
				MessageBox.Show("No setting selected.", "");
				return;
			}
			string reply = _driver.Request("S " + _names[index] + "=" + _valueTxt.Text);
			if (reply == null || !reply.StartsWith("S "))
				MessageBox.Show("Device " + _driver.destID + " did not take the value.", "Write");
			else
				_settingsList.Items[index] = Row(_names[index], reply);
		}
	}
}
