using System;

/// <summary>
/// Skips the runtime security stack walk on every native call made through this class.
/// </summary>
[System.Security.SuppressUnmanagedCodeSecurity]
public static class NativeMethods
{
    public delegate IntPtr MessageHandler(WM2 uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

    [System.Runtime.InteropServices.DllImport("Shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr CommandLineToArgvW([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmdLine, out Int32 numArgs);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

}
