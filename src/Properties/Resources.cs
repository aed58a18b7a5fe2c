using System.Drawing;

namespace TelmeNo.Properties
{
    /// <summary>
    /// The program's resources: the tray icon, a blank placeholder.
    /// </summary>
    internal class Resources
    {
        internal static Icon favicon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("TelmeNo.Properties.favicon.ico")); }
        }
    }
}
