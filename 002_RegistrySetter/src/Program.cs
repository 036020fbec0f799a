/*
 * Command-line entry point that adds, forces or removes a file association for one program and
 * reports the outcome as an exit code. The program path comes from the parent process's
 * executable, found through Process performance counters. Failing that, it is the only other .exe
 * in this program's folder whose name lacks "install" and "update". Exit codes 1 and 0 report the
 * association state, -3 an unknown action, and -1 any exception, including a missing or ambiguous
 * program or a wrong argument count.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System;


namespace RegistrySetter
{
    class Program
    {
        static int Main( string[] args )
        {
            try
            {
                string appPath = FindParentPath();
                if (string.IsNullOrEmpty(appPath))
                {
                    // Fallback when no parent path is available: scans this program's own folder,
                    // skipping itself and installer or updater executables.
                    foreach (string file in Directory.EnumerateFiles(Application.StartupPath, "*.exe"))
                    {
                        string filename = Path.GetFileName(file).ToLower();
                        if (filename != Path.GetFileName(Application.ExecutablePath).ToLower() &&
                            !filename.Contains("install") &&
                            !filename.Contains("update"))
                        {
                            if (string.IsNullOrEmpty(appPath))
                            {
                                appPath = file;
                            }
                            else
                            {
                                // A second candidate makes the choice ambiguous; the exception
                                // ends in the catch below as exit code -1.
                                throw new FileNotFoundException();
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(appPath))
                {
                    throw new FileNotFoundException();
                }

                if(args.Length != 2)
                {
                    throw new InvalidOperationException();
                }

                // args[0] is the action and args[1] the extension without the dot, as in "add
                // txt"; an empty extension makes the constructor throw, giving -1.
                FileAssociation assoc = new FileAssociation(args[1].ToLower(), appPath);

                switch(args[0].ToLower())
                {
                    // Never overwrites. It returns 1 if the association is already ours and 0 if
                    // another program holds the extension. Otherwise it creates the association
                    // and returns 1 only if the new command checks as ours.
                    case "add":         //ADD
                        if (assoc.ExistsOwn())
                        {
                            return 1;
                        }

                        if (assoc.ExistsAny())
                        {
                            return 0;
                        }

                        assoc.Create();
                        return assoc.ExistsOwn() ? 1 : 0;

                    // Replaces any other program's association; returns 1 when the extension ends
                    // up ours.
                    case "force":       //FORCE
                        if (!assoc.ExistsOwn())
                        {
                            if (assoc.ExistsAny())
                            {
                                assoc.Remove();
                            }

                            assoc.Create();
                            return assoc.ExistsOwn() ? 1 : 0;
                        }

                        return 1;

                    // Touches only an association of ours. Returns 0 when it was removed or was
                    // not ours, and 1 only if it still reads as ours after removal.
                    case "rem":         //REMOVE
                        if( assoc.ExistsOwn() )
                        {
                            assoc.Remove();
                            return assoc.ExistsOwn() ? 1 : 0;
                        }

                        return 0;

                    default:
                        return -3;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the full path of the parent process's executable, or null when any step fails.
        /// </summary>
        static string FindParentPath()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

                string instanceName = null;
                // Performance counter instances of processes with the same name are "name",
                // "name#1", "name#2" and so on. The loop looks for the instance whose process ID
                // is ours; with none, there is no parent to give.
                for (int i = 0; i < processes.Length; i++)
                {
                    string name = (i == 0) ? currentProcess.ProcessName : currentProcess.ProcessName + "#" + i;
                    using PerformanceCounter idCounter = new PerformanceCounter("Process", "ID Process", name);
                    // NextValue returns a float, cast here to compare with the process ID.
                    if ((int)idCounter.NextValue() == currentProcess.Id) { instanceName = name; break; }
                }
                if (instanceName == null) { return null; }

                using PerformanceCounter parentCounter = new PerformanceCounter("Process", "Creating Process ID", instanceName);
                // "Creating Process ID" gives the parent's ID. If that process has exited or its
                // module cannot be read, the exception yields null.
                Process parentProcess = Process.GetProcessById((int)parentCounter.NextValue());
                return parentProcess.MainModule.FileName;
            }
            catch
            {
                return null;
            }
        }
    }
}
