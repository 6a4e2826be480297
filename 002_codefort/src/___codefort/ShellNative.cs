/*
 * Gets a file's small shell icon through SHGetFileInfo and turns it into a frozen WPF image.
 * GetSmallIcon asks Shell32 to fill a ShellFileInfo with an icon handle, copies that handle into a
 * BitmapSource, and then releases the native handle with DestroyIcon.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ___codefort
{
    internal sealed class ShellNative
    {
        /// <summary>
        /// Flag values for the uFlags argument: SHGFI_ICON asks for an icon handle, and
        /// SHGFI_SMALLICON picks the small size over the large size (0).
        /// </summary>
        private const int SHGFI_ICON = 256;
        private const int SHGFI_SMALLICON = 1;
        private const int SHGFI_LARGEICON = 0;

        [DllImport("Shell32.dll", EntryPoint = "SHGetFileInfo")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShellFileInfo psfi, int cbFileInfo, uint uFlags);

        [DllImport("User32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The small shell icon of a file (an application's icon for an .exe), or null when the
        /// shell has none for it.
        /// </summary>
        public static ImageSource GetSmallIcon(string path)
        {
            ShellFileInfo info = new ShellFileInfo();
            // Marshal.SizeOf passes the struct size the API expects, and the combined flags are
            // 256 | 1 = 257.
            IntPtr result = SHGetFileInfo(path, 0, ref info, Marshal.SizeOf(info), (uint)(SHGFI_ICON | SHGFI_SMALLICON));
            // A zero result or a zero handle means no icon was produced, so there is nothing to
            // convert or destroy.
            if (result == IntPtr.Zero || info.Icon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap read-only, so it can be used from threads other than
                // the one that created it.
                icon.Freeze();
                return icon;
            }
            finally
            {
                // Running in finally releases the handle whether or not the conversion throws.
                DestroyIcon(info.Icon);
            }
        }

        /// <summary>
        /// Struct fields are laid out in order, and the ByValTStr sizes fix the inline character
        /// arrays at 256 and 80.
        /// </summary>
        public struct ShellFileInfo
        {
            public IntPtr Icon;
            public int IconIndex;
            public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string TypeName;
        }
    }
}
