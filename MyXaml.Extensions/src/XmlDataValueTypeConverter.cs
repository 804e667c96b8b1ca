using System;
using System.ComponentModel;
using System.Globalization;

namespace MyXaml.Extensions
{
	/// <summary>
	/// Lets a property of type string take an XmlDataValue: the value converts to the text it
	/// selects.
	/// </summary>
	public class XmlDataValueTypeConverter : TypeConverter
	{
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string))
				return true;
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is XmlDataValue)
				return value.ToString();
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
