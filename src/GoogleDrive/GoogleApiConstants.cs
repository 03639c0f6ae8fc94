namespace GoogleDrive
{
    /// <summary>
    /// The mime types Drive gives the files the plug-in imports, and its folder type.
    /// </summary>
    internal static class GoogleApiConstants
    {
        public const string ApplicationVndGoogleAppsFolder = "application/vnd.google-apps.folder";
        public const string MimeTypeGif = "image/gif";
        public const string MimeTypePng = "image/png";
        public const string MimeTypeBmp = "image/bmp";
        public const string MimeTypeJpeg = "image/jpeg";
        public const string MimeTypeJpegAlt = "image/jpg";
        public const string MimeTypeSvg = "image/svg+xml";
        public const string MimeTypeTiff = "image/tiff";
        public const string MimeTypeMp4 = "video/mp4";
    }
}
