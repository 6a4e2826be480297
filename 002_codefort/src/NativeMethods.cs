/*
 * Wraps the Windows shell's command-line splitter and copies the native argument array it returns
 * into managed strings.
 */
using System;

[System.Security.SuppressUnmanagedCodeSecurity]
public static class NativeMethods
{
    public delegate IntPtr MessageHandler(WindowMessage uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

    [System.Runtime.InteropServices.DllImport("Shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr CommandLineToArgvW([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmdLine, out Int32 numArgs);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Splits a command line into its arguments the way Windows does (CommandLineToArgvW); the
    /// first one is the program path.
    /// </summary>
    public static string[] CommandLineToArgs(string commandLine)
    {
        int argc;
        IntPtr argv = CommandLineToArgvW(commandLine, out argc);
        // A null result means the call failed, and it is reported as a Win32Exception.
        if (argv == IntPtr.Zero)
        {
            throw new System.ComponentModel.Win32Exception();
        }
        try
        {
            string[] args = new string[argc];
            for (int i = 0; i < args.Length; i++)
            {
                // argv is a native array of argc string pointers, so entry i sits i * IntPtr.Size
                // bytes in. For example, entry 2 is at offset 16 in a 64-bit process.
                IntPtr p = System.Runtime.InteropServices.Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                args[i] = System.Runtime.InteropServices.Marshal.PtrToStringUni(p);
            }
            return args;
        }
        finally
        {
            // The array comes from a single allocation that the caller must release with
            // LocalFree. The finally block frees it even when copying a string throws.
            LocalFree(argv);
        }
    }

}
