/*
 * Maps a file extension to its MIME type through the MimeTypesMap library.
 */
using HeyRed.Mime;

namespace ZenteRa.Lib
{
    public static class HttpContentType
    {
        public static string GetMimeType(string ext)
        {
            return MimeTypesMap.GetMimeType(ext);
        }
    }
}
