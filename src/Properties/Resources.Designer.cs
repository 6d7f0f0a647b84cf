using System.Resources;

namespace GalbeNor.Properties
{
    /// <summary>
    /// Strongly typed access to the strings in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("GalbeNor.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The warning that a worksheet can't be used.
        /// </summary>
        internal static string MessageSheetCompatibility => ResourceManager.GetString("MessageSheetCompatibility");

        /// <summary>
        /// The message box caption: the company name.
        /// </summary>
        internal static string TextCompanyTitle => ResourceManager.GetString("TextCompanyTitle");
    }
}
