/*
 * Resolves a relative path against an XmlDataSource's document and XPath, and returns the text
 * found there.
 */
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.ComponentModel;

namespace MyXaml.Extensions
{
	[TypeConverter (typeof(XmlDataValueTypeConverter))]
	public class XmlDataValue
	{
	
		public string Name
		{
			get { return name;}
			set { name = value; }
		}
	
		protected string name;
	
		public XmlDataSource Source
		{
			get { return src;}
			set { src = value; }
		}
	
		protected XmlDataSource src;
	
	
		public string Path
		{
			get { return path;}
			set { path = value; }
		}
	
		protected string path;
	
		public override string ToString()
		{
			string val = string.Empty;
			// The source XPath and the path are joined with a slash, so XPath "/a" and path "b"
			// select "/a/b".
			XmlNodeList nl = ((XmlNode)src.Document).SelectNodes(src.XPath + @"/" + path);
			// Zero or several matches give the empty string; only one match yields text.
			if (nl != null && nl.Count == 1)
			{
				val = nl[0].InnerText;
			}
			return val;
		}
	}
}
