/*
 * Formats a value with the invariant culture and adds a percent sign without scaling it, so 150
 * with no format reads "150%" and 1.5 reads "1.5%".
 */
using System;
using System.Globalization;

namespace ui.text
{
	/// <summary>Shows a number input's value as a percentage ("150%"), as the inspectors' arrowhead size reads.</summary>
	public class PercentFormatter : IFormatProvider, ICustomFormatter
	{
		public object GetFormat(Type formatType)
		{
			return formatType == typeof(ICustomFormatter) ? this : null;
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			var formattable = arg as IFormattable;
			var text = formattable != null ? formattable.ToString(format, CultureInfo.InvariantCulture) : Convert.ToString(arg, CultureInfo.InvariantCulture);
			return text + "%";
		}
	}
}
