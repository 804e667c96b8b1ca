/*
 * Exposes one cell of a DataTable as text through ToString.
 */
using System.Data;

namespace MyXamlCF.Extensions
{
	public class DataSource
	{
		protected DataTable source;
		protected string field;
		protected string name;

		public DataTable Source
		{
			get { return source; }
			set { source = value; }

		}

		public string Field
		{
			get { return field; }
			set { field = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public DataSource()
		{
		}

		public override string ToString()
		{
			// Only the first row is read; if the table or the column name is unset, an empty
			// string comes back instead.
			if ( source != null && field != null )
				return (string)source.Rows[0][field];
			else
				return "";
		}
	}
}
