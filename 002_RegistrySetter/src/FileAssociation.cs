/*
 * Reads, writes and deletes a file-type association under HKEY_CLASSES_ROOT. The extension key's
 * default value names a ProgID key, and that key's Shell\Open\Command default value holds the
 * command line. The constructor fixes the extension, the program path and the ProgID name this
 * class writes. ExistsAny only checks that the extension points to a ProgID with a Shell key,
 * while ExistsOwn also requires the command to launch this program. Create and Remove both call
 * ExistsAny first, and Create clears any existing association before writing its own keys.
 */
using System.IO;
using System;

using Microsoft.Win32;


namespace RegistrySetter
{
    public class FileAssociation
    {
        /// <summary>
        /// Extension without the leading dot; every key name adds the dot itself, so "txt" gives
        /// ".txt".
        /// </summary>
        readonly string ext = null;
        readonly string app = null;
        /// <summary>
        /// ProgID name that Create writes and Remove deletes, derived once in the constructor.
        /// </summary>
        readonly string docName = null;


        public FileAssociation(string extension, string application)
        {
            if (string.IsNullOrEmpty(extension) || string.IsNullOrEmpty(application))
            {
                throw new ArgumentException();
            }

            ext = extension;
            app = application;

            // Example: extension "txt" and application "c:\tools\viewer.exe" give
            // "txt_open_viewer".
            docName = string.Format("{0}_open_{1}", ext, Path.GetFileNameWithoutExtension(app));
        }

        public bool ExistsOwn()
        {
            using RegistryKey extNode = Registry.ClassesRoot.OpenSubKey("." + ext, false);
            if (extNode == null)
            {
                return false;
            }

            // The extension key's default value is the ProgID; a missing value reads as empty and
            // means no association.
            string progId = extNode.GetValue("", string.Empty).ToString();
            if (progId == "")
            {
                return false;
            }

            using RegistryKey progIdNode = Registry.ClassesRoot.OpenSubKey(progId, false);
            if (progIdNode == null)
            {
                return false;
            }

            using RegistryKey commandNode = progIdNode.OpenSubKey("shell\\open\\command\\", false);
            if (commandNode == null)
            {
                return false;
            }

            try
            {
                string cmd = commandNode.GetValue("", string.Empty).ToString().ToLower();
                // Keeps the text before the space that precedes the first "%", without the quotes
                // around the path. Example: "\"c:\tools\viewer.exe\" \"%1\"", or the unquoted
                // "c:\tools\viewer.exe %1", becomes "c:\tools\viewer.exe". A command with no "%"
                // throws here and counts as not ours.
                cmd = cmd.Substring(0, cmd.IndexOf("%") - 1).Trim().Trim('"');
                // Both sides are lowercased, so paths that differ only in case match, but a
                // differently spelled path to the same file does not.
                if (app.ToLower() != cmd)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether the extension is associated with any program. It needs only a ProgID
        /// with a Shell subkey and no command, so another program's association also counts.
        /// </summary>
        public bool ExistsAny()
        {
            using RegistryKey extNode = Registry.ClassesRoot.OpenSubKey("." + ext, false);
            if (extNode == null)
            {
                return false;
            }

            string progId = extNode.GetValue("", string.Empty).ToString();
            if (progId == "")
            {
                return false;
            }

            using RegistryKey progIdNode = Registry.ClassesRoot.OpenSubKey(progId, false);
            if (progIdNode == null)
            {
                return false;
            }

            using RegistryKey shellNode = Registry.ClassesRoot.OpenSubKey(progId + "\\Shell", false);
            if (shellNode == null)
            {
                return false;
            }

            return true;
        }

        public void Create()
        {
            // Removing first deletes the extension key and with it the pointer to whatever ProgID
            // it named; a ProgID other than docName is left in place.
            if (ExistsAny())
            {
                Remove();
            }

            RegistryKey extNode = Registry.ClassesRoot.CreateSubKey("." + ext);
            if (extNode == null)
            {
                throw new Exception("Can not create registry entry");
            }

            // Points the extension at this class's ProgID through the key's default (empty-named)
            // value.
            extNode.SetValue("", docName);
            extNode.Close();

            using RegistryKey docNode = Registry.ClassesRoot.CreateSubKey(docName);
            if (docNode == null)
            {
                throw new Exception("Can not create registry entry");
            }

            using RegistryKey shellNode = docNode.CreateSubKey("Shell");
            if (shellNode == null)
            {
                throw new Exception("Can not create registry entry");
            }

            using RegistryKey openNode = shellNode.CreateSubKey("Open");
            if (openNode == null)
            {
                throw new Exception("Can not create registry entry");
            }

            RegistryKey commandNode = openNode.CreateSubKey("Command");
            if (commandNode == null)
            {
                throw new Exception("Can not create registry entry");
            }

            // Quoted, so that a path or file name with spaces stays one argument. ExistsOwn strips
            // the quotes and the "%1" before comparing.
            commandNode.SetValue("", "\"" + app + "\" \"%1\"");
            if (commandNode == null)
            {
                throw new Exception("Can not create registry entry");
            }

            commandNode.Close();
        }

        public void Remove()
        {
            if (!ExistsAny())
            {
                return;
            }

            // Deletes the whole extension key whatever ProgID it named, then this class's own
            // ProgID. The false argument avoids an exception when docName does not exist.
            Registry.ClassesRoot.DeleteSubKeyTree("." + ext);
            Registry.ClassesRoot.DeleteSubKeyTree(docName, false);
        }
    }
}
