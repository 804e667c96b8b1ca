/*
 * Pairs a name with an XmlDataSource and a path string; the class itself never evaluates the path.
 */
using System;
using System.Xml.XPath;

namespace MyXamlCF.Extensions
{
	public class XmlDataValue
	{
		protected string name;
		protected XmlDataSource src;
		protected string path;

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public XmlDataSource Source
		{
			get { return src; }
			set { src = value; }
		}

		public string Path
		{
			get { return path; }
			set { path = value; }
		}

		/// <summary>
		/// Always yields an empty string, whatever Source and Path hold.
		/// </summary>
		public override string ToString()
		{
			return String.Empty;
		}

		public XmlDataValue()
		{
		}
	}
}
