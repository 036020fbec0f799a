/*
 * Checks the Windows registry under HKEY_CLASSES_ROOT to see whether a file extension is
 * associated with a program. Both checks follow the default value of the extension key to a
 * program ID key. ExistsOwn also reads that key's shell\open\command value and compares the
 * executable path with the configured application. ExistsAny only requires a Shell subkey. Any
 * missing key returns false, and keys are opened read-only and disposed by using declarations.
 */
using Microsoft.Win32;

namespace SdfBrowser
{
    public class FileAssociation
    {
        private readonly string ext;
        private readonly string app;

        public string Extension { get { return ext; } }

        /// <summary>
        /// Both arguments must be non-empty. The extension is stored as given and lookups prepend a
        /// dot, so "sdf" opens ".sdf".
        /// </summary>
        public FileAssociation(string extension, string application)
        {
            if (string.IsNullOrEmpty(extension) || string.IsNullOrEmpty(application))
            {
                throw new System.ArgumentException("Extension or Application is missing");
            }

            ext = extension;
            app = application;
        }

        public bool ExistsOwn()
        {
            using RegistryKey extension = Registry.ClassesRoot.OpenSubKey("." + ext, false);
            if (extension == null) { return false; }

            // The default value of the extension key holds the name of the program ID key to
            // follow next.
            var appLink = extension.GetValue("", string.Empty)
                .ToString();
            if (string.IsNullOrEmpty(appLink)) { return false; }

            using RegistryKey application = Registry.ClassesRoot.OpenSubKey(appLink, false);
            if (application == null) {  return false; }

            using RegistryKey command = application.OpenSubKey("shell\\open\\command\\", false);
            if (command == null) { return false; }

            try
            {
                var open = command.GetValue("", string.Empty).ToString().ToLower();

                // Keeps the text before "%" minus one character, without the quotes around the
                // path: "c:\app.exe %1" and "\"c:\app.exe\" \"%1\"" give "c:\app.exe". A command
                // with no "%", or with "%" first, makes Substring throw, and the catch returns false.
                open = open.Substring(0, open.IndexOf("%") - 1).Trim().Trim('"');
                // Both sides are lowercased, so the path matches regardless of case.
                if (app.ToLower() != open) { return false; }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool ExistsAny()
        {
            using RegistryKey extension = Registry.ClassesRoot.OpenSubKey("." + ext, false);
            if (extension == null) { return false; }

            var appLink = extension.GetValue("", string.Empty)
                .ToString();
            if (string.IsNullOrEmpty(appLink)) { return false; }

            using RegistryKey application = Registry.ClassesRoot.OpenSubKey(appLink, false);
            if (application == null) { return false; }

            using RegistryKey shell = Registry.ClassesRoot.OpenSubKey(appLink + "\\Shell", false);
            if (shell == null) { return false; }

            return true;
        }
    }
}
