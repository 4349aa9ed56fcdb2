using System;
using System.ComponentModel;
using System.Globalization;

namespace Obratia.Soa.Media
{
	/// <summary>
	/// Converts a TimeCode 
	/// </summary>
	public class TimeCodeConverter : TypeConverter
	{

		/// <summary>
		/// Constructor
		/// </summary>
		public TimeCodeConverter()
		{
		}

		#region implemented abstract members of TypeConverter
		/// <summary>
		/// Can this converter convert from the specified value to a TimeCode.
		/// </summary>
		/// <param name="context">context</param>
		/// <param name="type">type</param>
		/// <returns>True if the type can be converted.</returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type type)
		{
			if (type.Equals(typeof(string)))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Convert a string to TimeCode
		/// </summary>
		/// <param name="context">context</param>
		/// <param name="culture">culture</param>
		/// <param name="value">value</param>
		/// <returns>The result of the conversion.</returns>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
			{
				return TimeCode.Parse(value as string);
			}
			return null;
		}
		/// <summary>
		/// Convert To
		/// </summary>
		/// <param name="context">context</param>
		/// <param name="type">type</param>
		/// <returns>True if the type can be converted to.</returns>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type type)
		{
			if (type.Equals(typeof(string)))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Convert To String
		/// </summary>
		/// <param name="context">context</param>
		/// <param name="culture">culture</param>
		/// <param name="value">value</param>
		/// <param name="type">type</param>
		/// <returns>The result of the conversion.</returns>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type type)
		{
			if (!(type.Equals(typeof(string))))
			{
				return null;
			}
			TimeCode tc = value as TimeCode;
			if (tc == (TimeCode)null)
			{
				return null;
			}
			return tc.ToString();
		}
		/// <summary>
		/// Create instance is not supported.
		/// </summary>
		/// <param name="context">context</param>
		/// <returns>The supported conversion.</returns>
		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		/// <summary>
		/// Standard values are not supported.
		/// </summary>
		/// <param name="context">context</param>
		/// <returns>The supported conversion.</returns>
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		/// <summary>
		/// Standard values are not exclusive.
		/// </summary>
		/// <param name="context">context</param>
		/// <returns>The supported conversion.</returns>
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return false;
		}
		/// <summary>
		/// No standard values.
		/// </summary>
		/// <param name="context">context</param>
		/// <returns>The supported conversion.</returns>
		public override TypeConverter.StandardValuesCollection GetStandardValues(
			ITypeDescriptorContext context)
		{
			return null;
		}
		/// <summary>
		/// Properties are not supported.
		/// </summary>
		/// <param name="context">context</param>
		/// <returns>The supported conversion.</returns>
		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		/// <summary>
		/// No properties.
		/// </summary>
		/// <param name="context">context</param>
		/// <param name="value">value</param>
		/// <param name="attributes">attributes</param>
		/// <returns>The supported conversion.</returns>
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context,
			object value, Attribute[] attributes)
		{
			return null;
		}
		#endregion
	}
}
