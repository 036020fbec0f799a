/*
 * Runs the RegistrySetter program as a separate process in a temp folder and checks the file
 * association keys it writes under HKEY_CLASSES_ROOT. The assembly holding
 * RegistrySetter.FileAssociation is copied in as both RegistrySetter.exe and Viewer.exe. Exit
 * codes report what the program did. Run and Command are also used by the SdfBrowser tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class RegistrySetterTests : IDisposable
    {
        /// <summary>
        /// The space in the folder name puts a space in the registered exe path, which the expected
        /// command shows quoted.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "My Apps " + Path.GetRandomFileName());
        /// <summary>
        /// A random extension keeps these keys apart from other associations and other runs.
        /// Dispose deletes each key these tests can create, and with false it does not fail when a
        /// key is absent.
        /// </summary>
        readonly string ext = "rst" + Path.GetRandomFileName().Substring(0, 5);

        public RegistrySetterTests()
        {
            Directory.CreateDirectory(dir);
            // The same assembly file is copied under both names.
            string exe = typeof(RegistrySetter.FileAssociation).Assembly.Location;
            File.Copy(exe, Path.Combine(dir, "RegistrySetter.exe"));
            File.Copy(exe, Path.Combine(dir, "Viewer.exe"));
        }

        public void Dispose()
        {
            Registry.ClassesRoot.DeleteSubKeyTree("." + ext, false);
            Registry.ClassesRoot.DeleteSubKeyTree(ext + "_open_Viewer", false);
            Registry.ClassesRoot.DeleteSubKeyTree(ext + "_open_Other", false);
            Directory.Delete(dir, true);
        }

        /// <summary>Starts RegistrySetter from its folder as its users do, and gives its exit code.</summary>
        internal static int Run(string dir, string args)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            string exe = Path.Combine(dir, "RegistrySetter.exe");
            // Off Windows the exe is run through mono, with the quoted exe path as mono's first
            // argument.
            var psi = new ProcessStartInfo(windows ? exe : "mono", windows ? args : "\"" + exe + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // Folds the byte back to a signed value, so 255 becomes -1 and 253 becomes -3, the
                // codes the tests expect.
                int code = p.ExitCode;
                // Under Linux an exit code is one unsigned byte.
                return code > 127 ? code - 256 : code;
            }
        }

        // Keys are closed at once: Mono's registry caches an open key and would not see what the
        // other process wrote.
        internal static string Command(string ext)
        {
            string docName;
            // Follows the extension key's default value to the document type, then reads that
            // type's open command. The result is null if either key is missing.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("." + ext))
            {
                if (key == null) return null;
                docName = (string)key.GetValue("");
            }
            using (RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(docName + "\\Shell\\Open\\Command"))
                return cmd == null ? null : (string)cmd.GetValue("");
        }

        static bool Exists(string key)
        {
            using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(key))
                return k != null;
        }

        [Fact]
        public void AddThenRemoveRegistersTheOtherExe()
        {
            // Exit code 1 means the association was written, and a repeated add gives 1 again. rem
            // gives 0 and removes both the extension key and the document key.
            Assert.Equal(1, Run(dir, "add " + ext));
            Assert.Equal("\"" + Path.Combine(dir, "Viewer.exe") + "\" \"%1\"", Command(ext));
            Assert.Equal(1, Run(dir, "add " + ext));
            Assert.Equal(0, Run(dir, "rem " + ext));
            Assert.False(Exists("." + ext));
            Assert.False(Exists(ext + "_open_Viewer"));
        }

        [Fact]
        public void AddLeavesAnotherApplicationAloneWhileForceReplacesIt()
        {
            // Registers the extension for another program directly, before RegistrySetter runs.
            new RegistrySetter.FileAssociation(ext, "/opt/Other.exe").Create();

            // With another program registered, add and rem both give 0 and leave its command as it
            // was. force overwrites it and gives 1.
            Assert.Equal(0, Run(dir, "add " + ext));
            Assert.Equal("\"/opt/Other.exe\" \"%1\"", Command(ext));
            Assert.Equal(0, Run(dir, "rem " + ext));
            Assert.Equal("\"/opt/Other.exe\" \"%1\"", Command(ext));

            Assert.Equal(1, Run(dir, "force " + ext));
            Assert.Equal("\"" + Path.Combine(dir, "Viewer.exe") + "\" \"%1\"", Command(ext));
        }

        [Fact]
        public void WrongVerbOrArgumentsFail()
        {
            // An unknown verb gives -3, and a missing or extra argument gives -1.
            Assert.Equal(-3, Run(dir, "list " + ext));
            Assert.Equal(-1, Run(dir, "add"));
            Assert.Equal(-1, Run(dir, "add " + ext + " more"));
        }

        [Fact]
        public void TwoCandidateExesFail()
        {
            // A third exe in the folder makes the program exit with -1 without creating the
            // extension key.
            File.Copy(Path.Combine(dir, "Viewer.exe"), Path.Combine(dir, "Second.exe"));
            Assert.Equal(-1, Run(dir, "add " + ext));
            Assert.False(Exists("." + ext));
        }
    }
}
