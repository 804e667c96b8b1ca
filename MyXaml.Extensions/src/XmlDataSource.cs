using System.Xml;

namespace MyXaml.Extensions
{
	/// <summary>
	/// An XML document and the XPath of the node that XmlDataValue paths are relative to.
	/// </summary>
	public class XmlDataSource
	{
		public XmlDocument Document
		{
			get { return document; }
			set { document = value; }
		}

		protected XmlDocument document;

		public string XPath
		{
			get { return xpath; }
			set { xpath = value; }
		}

		protected string xpath;
	}
}
