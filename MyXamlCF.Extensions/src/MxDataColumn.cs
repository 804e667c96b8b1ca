/*
 * A DataColumn that also carries display settings: a width, a text alignment and a visibility
 * flag.
 */
using System.Data;
using System.Drawing;

namespace MyXamlCF.Extensions
{
	public class MxDataColumn : DataColumn
	{
		protected int width;
		protected ContentAlignment alignment;
		protected string name;
		protected bool visible;

		public int Width
		{
			get { return width; }
			set { width = value; }
		}

		public ContentAlignment TextAlignment
		{
			get { return alignment; }
			set { alignment = value; }
		}

		public bool Visible
		{
			get { return visible; }
			set { visible = value; }
		}

		/// <summary>
		/// New columns start visible and 50 wide; the alignment keeps its enum default.
		/// </summary>
		public MxDataColumn()
		{
			visible = true;
			width = 50;
		}
	}
}
