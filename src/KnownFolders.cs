/*
 * Resolves the folder path for a KnownFolder value. On Windows, the enum member's Description
 * attribute holds the known-folder GUID passed to SHGetKnownFolderPath. Elsewhere, a folder named
 * after the member is created under the user's profile, so Downloads gives ~/Downloads, and its
 * full path is returned.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace ZenteRa.Lib
{
    public static class KnownFolders
    {
        public static string GetPath(KnownFolder folder)
        {
            if (OperatingSystem.IsWindows())
            {
                // GetField returns null for a value that is not a named member, and then this line
                // throws.
                var description = (DescriptionAttribute)Attribute.GetCustomAttribute(typeof(KnownFolder).GetField(folder.ToString()), typeof(DescriptionAttribute));
                SHGetKnownFolderPath(new Guid(description.Description), 0, IntPtr.Zero, out string path);
                return path;
            }

            // CreateDirectory also succeeds when the folder already exists and returns it.
            return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString())).FullName;
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, so no null path is
        /// returned.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        private static extern void SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);
    }
}
