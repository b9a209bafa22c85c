/*
 * Looks up localized strings and bitmaps under a brand prefix: GetPrefix picks one of two prefixes
 * from the client check, and both lookups prepend it to the requested name.
 */
using JALVIVIK.VPNClient.Properties;
using System.Drawing;
using System.Text;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Handles brand specific Resources, with automatic selection
    /// </summary>
    public static class ResourceHelper
    {
        public static string GetLocalizedText(string resourceName)
        {
            return Language.ResourceManager.GetString(GetPrefix() + resourceName);
        }

        public static Bitmap GetBitmap(string resourceName)
        {
            return (Bitmap)Properties.Resources.ResourceManager.GetObject(GetPrefix() + resourceName);
        }

        private static string GetPrefix()
        {
            // For example, "Logo" becomes "WM_Logo" for this client and "ADS_Logo" otherwise.
            if (GlobalContext.IsTelsarelClient())
                return "WM_";
            return "ADS_";
        }
    }
}
