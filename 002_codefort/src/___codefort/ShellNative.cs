using System;
using System.Runtime.InteropServices;

namespace ___codefort
{
    internal sealed class ShellNative
    {
        /// <summary>
        /// SHGFI_ICON asks for an icon handle in Icon; combine it with SHGFI_SMALLICON or
        /// SHGFI_LARGEICON, where large is the default value 0.
        /// </summary>
        private const int SHGFI_ICON = 256;
        private const int SHGFI_SMALLICON = 1;
        private const int SHGFI_LARGEICON = 0;

        [DllImport("Shell32.dll", EntryPoint = "SHGetFileInfo")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShellFileInfo psfi, int cbFileInfo, uint uFlags);

        /// <summary>
        /// Field order and the fixed sizes of 256 and 80 characters must match the native
        /// SHFILEINFO layout, or the call will write past the struct.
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
