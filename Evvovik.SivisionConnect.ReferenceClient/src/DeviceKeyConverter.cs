/*
 * Converts IdName values to and from strings of the form "(Id, Name)". ConvertTo writes the Guid
 * in upper case. ConvertFrom strips the outer parentheses and splits the text at the first comma,
 * so a name may itself contain commas. Any other source or destination type is passed on to the
 * base TypeConverter.
 */
namespace Evvovik.SivisionConnect.Configuration
{
	// System
	using System;
	using System.ComponentModel;
	using System.Globalization;

	// Evvovik
	using Evvovik.SivisionConnect.Camera;

	/// <summary>
	/// Converts an IdName into the text "(Id, Name)" and back
	/// </summary>
	public class DeviceKeyConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text == null)
			{
				return base.ConvertFrom(context, culture, value);
			}

			// "(DF405ADC-ABAD-4864-BB56-A231CA35BF10, SiroCam AF)": the id up to the first comma,
			// the name after it.
			text = text.Trim().TrimStart('(').TrimEnd(')');
			int comma = text.IndexOf(',');
			// Text with no comma cannot be split into an id and a name. An id part that is not a
			// valid Guid makes the Guid constructor throw FormatException after the split.
			if (comma < 0)
			{
				throw new FormatException(String.Format("'{0}' is not of the form (Id, Name)", value));
			}

			return new IdName { Id = new Guid(text.Substring(0, comma).Trim()), Name = text.Substring(comma + 1).Trim() };
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			IdName idName = value as IdName;
			if (destinationType == typeof(string) && idName != null)
			{
				// Writes the form that ConvertFrom reads, so text written here parses back to an
				// IdName with the same id and name.
				return String.Format("({0}, {1})", idName.Id.ToString().ToUpperInvariant(), idName.Name);
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
