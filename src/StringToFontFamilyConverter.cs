namespace GardaLin
{
    using System;
    using System.Globalization;
    using System.Windows.Media;
    using System.Windows.Data;

    [ValueConversion(typeof(FontFamily), typeof(string))]
    public class StringToFontFamilyConverter : IValueConverter
    {
        /// <summary>
        /// Converts a string to a FontFamily
        /// </summary>
        /// <param name="value" type="string">String to be converted</param>
        /// <param name="parameter" type="object">(Optional) Parameter for call</param>
        /// <param name="targetType" type="Type">Target data type</param>
        /// <param name="culture" type="CultureInfo">(Optional) Culture to be used</param>
        /// <returns>FontFamily object</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // These are fallback fonts in priority order; WPF uses the first one installed.
            string systemFontFamily = "Segoe UI, Verdana, Tahoma, Sans Serif"; 

            // Set fontList to the string value, or if it's null use the system default.
            string fontList = value as string;
            // An empty string is treated the same as null, because parsing an empty family list
            // would fail.
            if (string.IsNullOrEmpty(fontList))
            {
                fontList = systemFontFamily;
            }

            FontFamilyConverter converter = new FontFamilyConverter();
            FontFamily font = converter.ConvertFromString(fontList) as FontFamily;

            // This is a last resort in case the parse gives no FontFamily.
            if (font == null)
            {
                // Try and load the app font
                font = converter.ConvertFromString("Verdana") as FontFamily;
            }

            return font;
        }

        /// <summary>
        /// Not used.  Do not call.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This converter only works one way; two-way bindings that use it will throw.
            throw new System.NotSupportedException();
        }
    }
}
