/*
 * Installs or removes a Windows service and its registry configuration, depending on the first
 * command-line argument. With "-install" it runs openvpnserv.exe with "-remove" and then
 * "-install", runs subinacl.exe to grant service rights, and then replaces the OpenVPN registry
 * key with values that point to the config, log and executable paths. With "-uninstall" it runs
 * openvpnserv.exe with "-remove" and deletes the same registry keys. Every external program is
 * launched the same way: one task waits up to 1000 ms for it to exit while two more tasks drain
 * its redirected output and error streams through ReadStream. Each step sits in its own try/catch,
 * so a failed step is printed or silently ignored and the next step still runs.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace OpenVPNInstallation
{
    class Program
    {


        /// <summary>
        /// Builds every path from appName inside each step, so renaming the folder only needs this
        /// one variable changed. An argument other than exactly "-install" or "-uninstall" does
        /// nothing, and the comparison is case-sensitive.
        /// </summary>
        static void Main(string[] args)
        {


            // SETTINGS VARIABLE

            // Application Name - will be the installed folder name
            string appName = "Miralio";

            // With no arguments there is nothing to do, and returning here also keeps args[0]
            // below from throwing IndexOutOfRangeException.
            if (args == null || args.Length == 0)
            {
                return;
            }

            // This check and the "-uninstall" check are separate ifs, not if/else, but a single
            // args[0] can only match one of them.
            if (args[0] == "-install")
            {
                


                // If openvpnserv.exe is missing, Process.Start throws here and the catch only
                // prints it, so the install step below is still attempted.
                try {

                    // REMOVING ANY PREVIOUS INSTALLATION
                    Console.WriteLine("Removing Old OpenVPN Service...");

                    // Built from the "programfiles" environment variable, so if it is C:\Program
                    // Files this yields C:\Program Files\Miralio.
                    string ApprunPath = System.Environment.GetEnvironmentVariable("programfiles") + "\\" + appName;
                    // Gives C:\Program Files\Miralio\bin\openvpnserv.exe in that example, because
                    // Path.Combine keeps the backslash inside the second part.
                    string ovpn_exe = System.IO.Path.Combine(ApprunPath, "bin\\openvpnserv.exe");
                    string output = string.Empty;
                    string error = string.Empty;

                    using (var process = new Process())
                    {


                        // Redirect the output stream of the child process.
                        process.StartInfo.UseShellExecute = false;
                        // Do not create the black window.
                        process.StartInfo.CreateNoWindow = true;
                        // Both streams must be redirected so that the ReadStream tasks below have
                        // StandardError and StandardOutput to read.
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;

                        // Now we create a process, assign its ProcessStartInfo and start it
                        process.StartInfo.FileName = ovpn_exe;
                        process.StartInfo.Arguments = "-remove";
                        // Start needs UseShellExecute false, or the redirected streams would not
                        // be available.
                        process.Start();

                        // Execute the rest in parallel...
                        using (var exitTask = Task.Factory.StartNew(() => process.WaitForExit(1000)))
                        using (var outputTask = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var errorTask = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                // Blocks for up to about one second. It is true only if the
                                // process has exited by then.
                                bool exited = exitTask.Result;

                                if (!exited)
                                {
                                    // Kill is needed here because killing the process closes its
                                    // pipes, which lets the ReadToEnd calls in the reader tasks
                                    // return.
                                    process.Kill();
                                }

                                // Both streams are read concurrently with the wait, because a
                                // child that fills one pipe while nobody reads it could block and
                                // never exit.
                                Task.WaitAll(outputTask, errorTask);

                                if (!exited)
                                {
                                    // The timeout is raised only after the readers have finished.
                                    // The catch below then prints it, and any output read so far
                                    // is lost.
                                    throw new TimeoutException("Process wait timeout expired");
                                }


                                output = outputTask.Result;
                                error = errorTask.Result;

                            }
                    }
                    
                                       
                    // Only standard output is shown for this step; the collected error text stays
                    // unused.
                    Console.WriteLine("OutPut:" + output);
                    
                }
                catch (Exception e) {


                    // Printing the full exception, not rethrowing it, is what lets the install
                    // step run even when removal fails, for example on a first install where no
                    // service exists yet.
                    Console.WriteLine("Exception:" + e.ToString());
                }



                // Runs the same launch pattern, but with "-install", to register the service anew
                // after the removal attempt above.
                try
                {
                    // INSTALLING NEW VERSION

                    Console.WriteLine("Installing New OpenVPN Service...");


                    string ApprunPath = System.Environment.GetEnvironmentVariable("programfiles") + "\\" + appName;

                    string ovpn_exe = System.IO.Path.Combine(ApprunPath, "bin\\openvpnserv.exe");
                    string output = string.Empty;
                    string error = string.Empty;

                    using (var process = new Process())
                    {


                        // Redirect the output stream of the child process.
                        process.StartInfo.UseShellExecute = false;
                        // Do not create the black window.
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;

                        // Now we create a process, assign its ProcessStartInfo and start it
                        process.StartInfo.FileName = ovpn_exe;
                        process.StartInfo.Arguments = "-install";
                        // The 1000 ms limit applies here too, so a slower install is killed and
                        // reported as a timeout.
                        process.Start();

                        // Execute the rest in parallel...
                        using (var exitTask = Task.Factory.StartNew(() => process.WaitForExit(1000)))
                        using (var outputTask = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var errorTask = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                bool exited = exitTask.Result;

                                if (!exited)
                                {
                                    process.Kill();
                                }

                                Task.WaitAll(outputTask, errorTask);

                                if (!exited)
                                {
                                    throw new TimeoutException("Process wait timeout expired");
                                }


                                output = outputTask.Result;
                                error = errorTask.Result;

                            }
                    }
                    
                    Console.WriteLine("OutPut:" + output);

                }
                catch (Exception e)
                {

                    Console.WriteLine("Exception:" + e.ToString());

                }

                // ASSIGNING SERVICE RIGHTS SO THAT ANYONE CAN QUERY, START AND STOP THE SERVICE


                try
                {

                    // Runs after the service install, so that the service named in the argument
                    // below can already exist when rights are granted.
                    string ApprunPath = System.Environment.GetEnvironmentVariable("programfiles") + "\\" + appName;

                    string subinacl = System.IO.Path.Combine(ApprunPath, "bin\\subinacl.exe");
                    string output = string.Empty;
                    string error = string.Empty;

                    // A verbatim string, so each doubled quote becomes one literal quote around
                    // the service name passed to subinacl.exe.
                    string arg = @"/SERVICE ""OpenVPNService"" /GRANT=everyone=STOE";


                    // ASSIGNING SERVICE RIGHTS TO everyone

                    Console.WriteLine("-----------------");
                    // Echoes the exact argument line between separators, so the console shows what
                    // was passed.
                    Console.WriteLine(arg);
                    Console.WriteLine("-----------------");
                    Console.WriteLine("Assigning Access Rights for OpenVPN Service to User:everyone ");

                    using (var process = new Process())
                    {


                        // Redirect the output stream of the child process.
                        process.StartInfo.UseShellExecute = false;
                        // Do not create the black window.
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;

                        // Now we create a process, assign its ProcessStartInfo and start it
                        process.StartInfo.FileName = subinacl;
                        // The whole argument string goes as one command line, and the child
                        // process parses it itself.
                        process.StartInfo.Arguments = arg;
                        process.Start();

                        // Execute the rest in parallel...
                        using (var exitTask = Task.Factory.StartNew(() => process.WaitForExit(1000)))
                        using (var outputTask = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var errorTask = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                bool exited = exitTask.Result;

                                if (!exited)
                                {
                                    process.Kill();
                                }

                                Task.WaitAll(outputTask, errorTask);

                                if (!exited)
                                {
                                    throw new TimeoutException("Process wait timeout expired");
                                }


                                output = outputTask.Result;
                                error = errorTask.Result;

                            }
                    }
                   
                    Console.WriteLine("OutPut:" + output);
                    // This is the only step that also prints the error stream, which shows
                    // subinacl's own failure messages.
                    Console.WriteLine("Error:" + error);

                }

                catch (Exception e)
                {

                    Console.WriteLine("Exception:" + e.ToString());
                }



                // ADDING KEYS TO REGISTRY

                if (Environment.Is64BitOperatingSystem)
                {
                    // On a 64-bit OS both the native key and the Wow6432Node copy are deleted, but
                    // the new values are written only under Wow6432Node.
                    try
                    {

                        Console.WriteLine("Creating Registery Keys for OpenVPN.... ");



                        // This inner try has an empty catch, so a failure while deleting is
                        // ignored and writing the new key still goes ahead.
                        try
                        {
                            // DELETING PREVIOUS KEY IF EXISTS - 64BIT OS
                            RegistryKey previousKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);


                            if (previousKey != null)
                            {
                                Console.WriteLine("Key  Exist");
                                // Deleting has to go through the parent key, because
                                // DeleteSubKeyTree removes a named child together with all of its
                                // subkeys and values.
                                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);

                                // Removing the whole tree before writing ensures that no values
                                // left by an earlier install remain next to the new ones.
                                parentKey.DeleteSubKeyTree("OpenVPN");
                                parentKey.Close();
                                Console.WriteLine("Delete Previous Key");
                            }
                            else
                            {
                                Console.WriteLine("Key Dont Exist");
                            }

                            previousKey.Close();
                        }
                        catch
                        {
                        }

                        // The Wow6432Node copy gets its own try, so a failure on the native key
                        // does not stop this one from being cleared.
                        try
                        {
                            RegistryKey previousWow6432Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\OpenVPN", true);

                            if (previousWow6432Key != null)
                            {
                                Console.WriteLine("Key  Exist");
                                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);

                                parentKey.DeleteSubKeyTree("OpenVPN");
                                parentKey.Close();
                                Console.WriteLine("Delete Previous Key");
                            }
                            
                            previousWow6432Key.Close();
                            

                        }
                        catch
                        {
                        }
                            // CommonApplicationData joined with appName, such as
                            // C:\ProgramData\Miralio on a typical system, so config and log live
                            // under that folder rather than under the program folder.
                            string ConfigPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), appName);
                            string ApprunPath = System.Environment.GetEnvironmentVariable("programfiles") + "\\" + appName;

                            // Config and log directories hang off ConfigPath, while exe_path
                            // points under ApprunPath, so the data and the binaries are kept
                            // apart.
                            string appPath_OpenVPN_Config = System.IO.Path.Combine(ConfigPath, "config");
                            string appPath_OpenVPN_exePath = System.IO.Path.Combine(ApprunPath, "bin\\openvpn.exe");
                            string appPath_OpenVPN_logPath = System.IO.Path.Combine(ConfigPath, "log");
                          
                            // The second argument opens the key for writing, which CreateSubKey on
                            // it needs.
                            RegistryKey x64key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true);
                            // CreateSubKey opens the key if it already exists and creates it
                            // otherwise, but after the deletion above it normally starts out
                            // empty.
                            RegistryKey openvpnKey = x64key.CreateSubKey("OpenVPN");
                            // Every value is passed as a .NET string, so SetValue stores it as a
                            // REG_SZ string, including flags such as "1".
                            openvpnKey.SetValue("allow_edit", "1");
                            openvpnKey.SetValue("allow_password", "1");
                            openvpnKey.SetValue("config_dir", appPath_OpenVPN_Config);
                            openvpnKey.SetValue("config_ext", "ovpn");
                            openvpnKey.SetValue("exe_path", appPath_OpenVPN_exePath);
                            openvpnKey.SetValue("log_append", "1");
                            openvpnKey.SetValue("log_dir", appPath_OpenVPN_logPath);
                            // Stored as text naming a process priority class, not as a number.
                            openvpnKey.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                            openvpnKey.SetValue("service_only", "1");
                            // The child key is closed before its parent, and both are closed only
                            // on success; an exception skips these lines and jumps to the catch.
                            openvpnKey.Close();
                            x64key.Close();
                            Console.WriteLine("Key Created");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception:" + e.ToString());
                        }
                }
                else
                {
                    // On a 32-bit OS there is no Wow6432Node, so only SOFTWARE\OpenVPN is cleared
                    // and recreated.
                    try
                    {


                        Console.WriteLine("Creating Registery Keys for OpenVPN.... ");
                        // As in the 64-bit branch, a failure while deleting is swallowed so that
                        // the key is still written below.
                        try
                        {
                            // DELETING PREVIOUS KEY IF EXISTS - 32BIT OS
                            RegistryKey previousKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);

                            if (previousKey != null)
                            {
                                Console.WriteLine("Key  Exist");
                                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);

                                parentKey.DeleteSubKeyTree("OpenVPN");
                                parentKey.Close();
                                Console.WriteLine("Delete Previous Key");
                            }
                            
                            previousKey.Close();
                        }
                        catch
                        {

                        }


                       
                        // Same path layout as the 64-bit branch, so both write identical values
                        // that differ only in the parent key.
                        string ConfigPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), appName);
                        string ApprunPath = System.Environment.GetEnvironmentVariable("programfiles") + "\\" + appName;

                        string appPath_OpenVPN_Config = System.IO.Path.Combine(ConfigPath, "config");
                        string appPath_OpenVPN_exePath =  System.IO.Path.Combine(ApprunPath,"bin\\openvpn.exe");
                        string appPath_OpenVPN_logPath = System.IO.Path.Combine(ConfigPath, "log");
                       
                        // Opened for writing directly under SOFTWARE, which is where the 32-bit
                        // branch keeps the configuration.
                        RegistryKey x86key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                        RegistryKey openvpnKey = x86key.CreateSubKey("OpenVPN");
                        openvpnKey.SetValue("allow_edit", "1");
                        openvpnKey.SetValue("allow_password", "1");
                        openvpnKey.SetValue("config_dir", appPath_OpenVPN_Config);
                        openvpnKey.SetValue("config_ext", "ovpn");
                        openvpnKey.SetValue("exe_path", appPath_OpenVPN_exePath);
                        openvpnKey.SetValue("log_append", "1");
                        openvpnKey.SetValue("log_dir", appPath_OpenVPN_logPath);
                        openvpnKey.SetValue("priority", "NORMAL_PRIORITY_CLASS");
                        openvpnKey.SetValue("service_only", "1");
                        openvpnKey.Close();
                        x86key.Close();
                        Console.WriteLine("Key Created");

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception:" + e.ToString());
                    }
                }




            }
            // Reverses the install in two steps: the service is removed first, then the registry
            // keys are deleted. The subinacl rights are not undone.
            if (args[0] == "-uninstall")
            {
                // UNINSTALLING OPENVPN SERVICE



                try
                {


                    // A failure here is printed, and the registry cleanup below still runs.
                    Console.WriteLine("Removing openVPN Service...");
                    string ApprunPath = System.Environment.GetEnvironmentVariable("programfiles") + "\\" + appName;

                    string ovpn_exe = System.IO.Path.Combine(ApprunPath, "bin\\openvpnserv.exe");
                    string output = string.Empty;
                    string error = string.Empty;

                    using (var process = new Process())
                    {


                        // Redirect the output stream of the child process.
                        process.StartInfo.UseShellExecute = false;
                        // Do not create the black window.
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardOutput = true;

                        // Now we create a process, assign its ProcessStartInfo and start it
                        process.StartInfo.FileName = ovpn_exe;
                        // The same "-remove" call that install uses first, with the same 1000 ms
                        // limit and kill on timeout.
                        process.StartInfo.Arguments = "-remove";
                        process.Start();

                        // Execute the rest in parallel...
                        using (var exitTask = Task.Factory.StartNew(() => process.WaitForExit(1000)))
                        using (var outputTask = Task.Factory.StartNew(ReadStream, process.StandardOutput))
                            using (var errorTask = Task.Factory.StartNew(ReadStream, process.StandardError))
                            {
                                // The same wait-kill-drain order as the install steps, so a hung
                                // removal is killed and reported through the catch below.
                                bool exited = exitTask.Result;

                                if (!exited)
                                {
                                    process.Kill();
                                }

                                Task.WaitAll(outputTask, errorTask);

                                if (!exited)
                                {
                                    throw new TimeoutException("Process wait timeout expired");
                                }


                                output = outputTask.Result;
                                error = errorTask.Result;

                            }
                    }

                    // Only standard output is printed; error text is collected but not shown.
                    Console.WriteLine("OutPut:" + output);
                    
                }
                catch (Exception e)
                {

                    Console.WriteLine("Exception:" + e.ToString());
                }


                // REMOVING KEYS FROM REGISTRY

                if (Environment.Is64BitOperatingSystem)
                {
                    // Both the inner and outer catches are empty, so any failure during registry
                    // cleanup on uninstall produces no output.
                    try
                    {
                        try
                        {
                            Console.WriteLine("Removing openVPN Registery Keys ...");



                            // Opened for writing only to check that the key exists; the deletion
                            // itself goes through the parent key.
                            RegistryKey previousKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);

                            if (previousKey != null)
                            {
                                Console.WriteLine("Key  Exist");
                                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);

                                parentKey.DeleteSubKeyTree("OpenVPN");
                                parentKey.Close();
                                Console.WriteLine("Delete Previous Key");
                            }
                            else
                            {
                                Console.WriteLine("Key Dont Exist");
                            }

                            previousKey.Close();
                        }
                        catch
                        {

                        }

                        try
                        {
                            // Cleared separately from the native key, because the install on a
                            // 64-bit OS writes its values under Wow6432Node.
                            RegistryKey previousWow6432Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\OpenVPN", true);

                            if (previousWow6432Key != null)
                            {
                                Console.WriteLine("Key  Exist");
                                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", true);

                                parentKey.DeleteSubKeyTree("OpenVPN");
                                parentKey.Close();
                                Console.WriteLine("Delete Previous Key");
                            }

                            previousWow6432Key.Close();
                        }
                        catch
                        {
                        }


                    }
                    catch
                    {

                    }
                }
                else
                {
                    // The 32-bit uninstall clears only SOFTWARE\OpenVPN, matching where the 32-bit
                    // install writes.
                    try
                    {


                        Console.WriteLine("Removing openVPN Registery Keys ...");
                        try
                        {
                            RegistryKey previousKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenVPN", true);

                            if (previousKey != null)
                            {
                                Console.WriteLine("Key  Exist");
                                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);

                                parentKey.DeleteSubKeyTree("OpenVPN");
                                parentKey.Close();
                                Console.WriteLine("Delete Previous Key");
                            }
                            previousKey.Close();
                        }
                        catch
                        {

                        }
                    }
                    catch
                    {

                    }
                }



            }

        }

        


        /// <summary>
        /// Takes object, not StreamReader, so that it fits the Task.Factory.StartNew overload that
        /// passes a state argument, which here is the process's StandardOutput or StandardError.
        /// </summary>
        private static string ReadStream(object streamReader)
        {
            // ReadToEnd blocks until the child closes the stream, either by exiting or by being
            // killed, so this task only finishes once the process is gone.
            return ((StreamReader)streamReader).ReadToEnd();
        }







    }
}
