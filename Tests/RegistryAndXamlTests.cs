/*
 * Checks the BaseRegistry and WxRegistry round trips through the file-backed registry, and the
 * MyXaml data extensions in their desktop and compact forms. The aliases above separate the two
 * versions of XmlDataSource and XmlDataValue. Both registries report a missing string as "", a
 * missing integer as -1 and a successful delete as 0.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Xml;
using MyXaml.Extensions;
using MyXamlCF.Extensions;
using WxConnectionJob;
using Xunit;
using CFXmlDataSource = MyXamlCF.Extensions.XmlDataSource;
using CFXmlDataValue = MyXamlCF.Extensions.XmlDataValue;
using XmlDataSource = MyXaml.Extensions.XmlDataSource;
using XmlDataValue = MyXaml.Extensions.XmlDataValue;

namespace Tests
{
	public class RegistryTests
	{
		const uint HKCU = BaseRegistry.HKEY_CURRENT_USER;

		[Fact]
		public void BaseRegistryWritesReadsEnumeratesAndDeletes()
		{
			string key = @"Software\ClickTests\Base";
			Env.ClearKey(key);
			BaseRegistry registry = new BaseRegistry(true);
			registry.SetString(HKCU, key, "Port", "COM3");
			// A trailing backslash and another case name the same key.
			registry.SetInt(HKCU, key + "\\", "Timeout", 500);
			registry.SetString(HKCU, key + @"\Serial", "Baud", "9600");

			Assert.Equal("COM3", registry.GetString(HKCU, key.ToUpper(), "port"));
			Assert.Equal(500, registry.GetInt(HKCU, key, "Timeout"));
			Assert.Equal("", registry.GetString(HKCU, key, "Missing"));
			Assert.Equal(-1, registry.GetInt(HKCU, key, "Missing"));
			// A missing key also reads as -1.
			Assert.Equal(-1, registry.GetInt(HKCU, key + @"\Nowhere", "Timeout"));

			uint handle = registry.OpenKey(HKCU, key);
			Assert.NotEqual(0u, handle);
			// The value names are sorted before the comparison, since the listing order is not
			// what is checked.
			Assert.Equal(new[] { "Port", "Timeout" }, registry.GetSubKeyValueNames((int)handle).Cast<string>().OrderBy(n => n));
			Assert.Equal(new[] { "Serial" }, registry.GetSubKeyNames((int)handle).Cast<string>());
			registry.CloseKey(handle);
			Assert.Equal(0u, registry.OpenKey(HKCU, key + @"\Nowhere"));

			Assert.Equal(0, registry.DeleteValue(HKCU, key, "Port"));
			Assert.Equal("", registry.GetString(HKCU, key, "Port"));
			// A key with subkeys is not deleted; an empty one is.
			Assert.NotEqual(0, registry.DeleteKey(HKCU, @"Software\ClickTests\Base"));
			Assert.Equal(0, registry.DeleteKey(HKCU, key + @"\Serial"));
		}

		[Fact]
		public void WxRegistryWritesAndReadsBack()
		{
			string key = @"Software\ClickTests\Wx";
			Env.ClearKey(key);
			WxRegistry registry = new WxRegistry();
			registry.SetString(WxRegistry.HKEY_CURRENT_USER, key, "Port", "COM11");
			registry.SetInt(WxRegistry.HKEY_CURRENT_USER, key, "X", 240);

			Assert.Equal("COM11", registry.GetString(WxRegistry.HKEY_CURRENT_USER, key, "Port"));
			Assert.Equal(240, registry.GetInt(WxRegistry.HKEY_CURRENT_USER, key, "X"));
			Assert.Equal("", registry.GetString(WxRegistry.HKEY_CURRENT_USER, key, "Y"));
			Assert.Equal(-1, registry.GetInt(WxRegistry.HKEY_CURRENT_USER, key, "Y"));
			Assert.Equal(0, registry.DeleteValue(WxRegistry.HKEY_CURRENT_USER, key, "X"));
			Assert.Equal(-1, registry.GetInt(WxRegistry.HKEY_CURRENT_USER, key, "X"));
		}
	}

	public class XamlExtensionTests
	{
		[Fact]
		public void XmlDataValueReadsTheOneNodeItsPathSelects()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<root><device><name>North</name><mode>a</mode><mode>b</mode></device></root>");
			XmlDataSource source = new XmlDataSource();
			source.Document = document;
			source.XPath = "/root/device";
			XmlDataValue name = new XmlDataValue();
			name.Source = source;
			name.Path = "name";
			XmlDataValue modes = new XmlDataValue();
			modes.Source = source;
			modes.Path = "mode";

			// The path is taken relative to the source's XPath node. "name" matches one node,
			// while "mode" matches two and so yields "".
			Assert.Equal("North", name.ToString());
			Assert.Equal("", modes.ToString());
			TypeConverter converter = TypeDescriptor.GetConverter(typeof(XmlDataValue));
			Assert.True(converter.CanConvertTo(typeof(string)));
			// The type converter gives the same text as ToString.
			Assert.Equal("North", converter.ConvertToString(name));
		}

		[Fact]
		public void CompactDataSourceReadsTheFirstRow()
		{
			DataTable table = new DataTable();
			MxDataColumn column = new MxDataColumn();
			column.ColumnName = "Name";
			table.Columns.Add(column);
			table.Rows.Add("North");
			table.Rows.Add("South");
			DataSource source = new DataSource();
			source.Source = table;
			// Without a Field the source yields ""; with one it yields the first row, "North".
			Assert.Equal("", source.ToString());
			source.Field = "Name";
			Assert.Equal("North", source.ToString());

			CFXmlDataValue value = new CFXmlDataValue();
			value.Source = new CFXmlDataSource();
			value.Path = "name";
			// A compact value whose source has no document yields "".
			Assert.Equal("", value.ToString());
		}
	}
}
