using System;

namespace ui.text
{
	public partial class TextControl
	{
		/// <summary>Shapes the value as the field shows it (e.g. a percentage); the value stays as typed. Null: shown as it is.</summary>
		public IFormatProvider FormatProvider { get; set; }
	}
}
