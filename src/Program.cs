/*
 * Registers or unregisters a .NET assembly for COM from the command line. Registration copies the
 * DLL into the folder returned by GetSystemDirectory and registers that copy. Unregistration
 * unregisters through a temporary copy, ends every prevhost process and deletes the copy in that
 * folder. Any exception makes the program relaunch itself with the runas verb and an extra
 * "restarted" argument. The relaunched instance writes failures to log.txt instead of relaunching
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Reg
{
    class Program
    {
        static int Main(string[] args)
        {
            // tmpFile is set only on the unregister path and is read by the finally block, which
            // deletes it.
            string tmpFile = null;
            string systemFilePath = null;

            try
            {
                RegistrationServices registrationServices = new RegistrationServices();

                if (args.Length == 0)
                {
                    Console.WriteLine("Reg.exe <R|U> <PathToDLL>");
                    Console.WriteLine("R - Register");
                    Console.WriteLine("U - Unregister");
                    Console.WriteLine("<PathToDLL> - Path to the DLL-File to register or unregister");

                    Console.WriteLine();
                    Console.WriteLine("Drücken Sie eine beliebige Taste zum beenden.");
                    Console.ReadKey();
                }
                else
                {
                    // The first argument is compared case-insensitively and the second must end in
                    // .dll; any other combination falls through to the usage branches below.
                    if (args[0].Equals("r", StringComparison.CurrentCultureIgnoreCase) && (args.Length > 1) && args[1].EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var folder = GetSystemDirectory();
                        systemFilePath = folder + Path.DirectorySeparatorChar + Path.GetFileName(args[1]);
                        // This overwrites an existing copy. Because SetCodeBase is passed on the
                        // next line, the registration records the location of this system-folder
                        // copy, not the path given in args[1].
                        File.Copy(args[1], systemFilePath, true);
                        if (!registrationServices.RegisterAssembly(Assembly.LoadFrom(systemFilePath), AssemblyRegistrationFlags.SetCodeBase)) throw new Exception("Fehler beim Registrieren");
                    }
                    else
                        if (args[0].Equals("u", StringComparison.CurrentCultureIgnoreCase) && (args.Length > 1) && args[1].EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // The assembly is loaded from the temporary copy rather than from the
                            // system-folder file, so that file is not held by this process and can
                            // be deleted at the end of this branch.
                            tmpFile = Path.GetTempPath() + Path.GetFileName(args[1]);
                            File.Copy(args[1], tmpFile, true);
                            if (!registrationServices.UnregisterAssembly(Assembly.LoadFrom(tmpFile))) throw new Exception("Fehler beim Deregistrieren");
                            var folder = GetSystemDirectory();
                            systemFilePath = folder + Path.DirectorySeparatorChar + Path.GetFileName(args[1]);
                            if (File.Exists(systemFilePath))
                            {
                                // Every process with this name is killed and awaited before the
                                // delete, but only when the system-folder copy exists.
                                Process[] procs = Process.GetProcessesByName("prevhost");
                                foreach (Process proc in procs)
                                {
                                    proc.Kill();
                                    proc.WaitForExit();
                                }
                            }
                            // This runs whether or not the file existed, since File.Delete does
                            // nothing for a missing file.
                            File.Delete(systemFilePath);
                        }
                        else if (args[0].Length > 0)
                        {
                            if (!args[0].StartsWith("?"))
                            {
                                Console.WriteLine("Fehlerhafte Parameter");
                            }
                            Console.WriteLine("Reg.exe <R|U> <PathToDLL>");
                            Console.WriteLine("R - Register");
                            Console.WriteLine("U - Unregister");
                            Console.WriteLine("<PathToDLL> - Path to the DLL-File to register or unregister");
                        }
                }
            }
            catch (Exception e)
            {
                // The marker argument ends the relaunch chain, so a second failure is logged and
                // reported as -1.
                if(new List<string>(args).Contains("restarted"))
                {
                    File.AppendAllText("log.txt", "Fehler: " + e.Message + Environment.NewLine);
                    return -1;
                }
                var param = new StringBuilder();
                foreach(string p in args)
                {
                    // Each argument is re-quoted so that paths with spaces survive. For example, R
                    // and C:\a b.dll become "R" "C:\a b.dll" restarted.
                    param.Append('"');
                    param.Append(p);
                    param.Append('"');
                    param.Append(" ");
                }
                param.Append("restarted");
                ProcessStartInfo startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, param.ToString());
                // The runas verb asks Windows to start the copy elevated. The parent waits for it
                // and returns the child's exit code.
                startInfo.Verb = "runas";
                try
                {
                    Process process = Process.Start(startInfo);
                    process.WaitForExit();
                    return process.ExitCode;
                }
                catch(Exception)
                {
                    // If the start fails, for example when elevation is declined, the result is
                    // -1.
                    return -1;
                }
            }
            finally
            {
                // Cleanup runs on every path, including after an elevated child exits, and a
                // failed delete is ignored.
                try
                {
                    if (tmpFile != null) File.Delete(tmpFile);
                }
                catch (Exception)
                {
                }
            }

            return 0;
        }

        // Define the Win32 API method:
        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// Asks the shell for folder ID 0x0029, without creating it, into a 260-character buffer.
        /// The bool result is ignored, so whatever the buffer holds is returned.
        /// </summary>
        public static string GetSystemDirectory()
        {
            StringBuilder output = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, output, 0x0029, false);
            return output.ToString();
        }

    }
}
