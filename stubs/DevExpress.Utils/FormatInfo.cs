// Stand-in for DevExpress.Utils.FormatInfo: how an editor or grid column turns a value into text.
using System;

namespace DevExpress.Utils
{
    public class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = "";
        public IFormatProvider Format { get; set; }

        /// <summary>The value as text under this format (a custom formatter, a format string, or plain).</summary>
        public string GetDisplayText(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            ICustomFormatter custom = Format as ICustomFormatter;
            if (custom != null) return custom.Format(FormatString, value, Format);
            if (FormatType != FormatType.None && !string.IsNullOrEmpty(FormatString))
            {
                IFormattable formattable = value as IFormattable;
                if (formattable != null) return formattable.ToString(FormatString, Format);
            }
            return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
