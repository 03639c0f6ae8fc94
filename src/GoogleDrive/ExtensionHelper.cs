/*
 * Tells whether an extension, dot included, is in a fixed set of image and capture formats
 * accepted from Drive.
 */
namespace GoogleDrive
{
    internal static class ExtensionHelper
    {
        public static bool ExtensionIsSupported(string imageExtension)
        {
            // Exact, case-sensitive match: ".png" gives true, while ".PNG", "png" and ".jpeg" give
            // false.
            switch (imageExtension)
            {
                //Snagit
                case ".bmp":
                case ".gif":
                case ".jpg":
                case ".png":
                case ".psd":
                case ".tif":
                case ".tga":
                case ".emf":
                case ".eps":
                case ".wmf":
                case ".wfx":
                case ".wpg":
                case ".ras":
                case ".os2":
                case ".ico":
                case ".cur":
                case ".snag":
                    return true;
                default:
                    return false;
            }
        }
    }

}
