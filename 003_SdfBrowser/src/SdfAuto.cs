/*
 * Keeps the settings of an automated action on a database file and moves them to and from an XML
 * file at Path. Load validates the XML against a schema file beside the executable before reading
 * any value. Both Load and Save report failure through their return value and leave the reason in
 * Message. IsConsistent then checks that the fields the chosen action needs are set.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using CyvaRia;

namespace SdfBrowser
{
    class SdfAuto
    {
        public enum ActionType
        {
            Compact,
            Ddl,
            Dump,
            Execute, 
            Export
        }

        public SdfAuto(string path)
        {
            Path = path;
            Message = "";
            Action = ActionType.Execute;
            KeepOpen = false;
        }

        public string Sdf { get; set; }
        public string Password { get; set; }
        public string Query { get; set; }
        public string Output { get; set; }
        public bool KeepOpen { get; set; }
        public ActionType Action { get; set; }
        public string Path { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// An existing Sdf file is required for every action; Execute also needs Query, Export
        /// needs Query and Output, Dump and Ddl need Output, and Compact needs nothing more.
        /// </summary>
        public bool IsConsistent
        {
            get
            {
                if (string.IsNullOrEmpty(Sdf) || !File.Exists(Sdf)) return false;
                switch (Action)
                {
                    case ActionType.Execute:
                        return !string.IsNullOrEmpty(Query);
                    case ActionType.Export:
                        return !string.IsNullOrEmpty(Query) && !string.IsNullOrEmpty(Output);
                    case ActionType.Dump:
                    case ActionType.Ddl:
                        return !string.IsNullOrEmpty(Output);
                    default:
                        return true;
                }
            }
        }

        public bool Load()
        {
            try
            {
                var xsd = System.IO.Path.Combine(Misc.ExeDirectory, "sdf-auto.xsd");
                if (!File.Exists(xsd)) throw new Exception(string.Format("Validation file '{0}' is missing, please reinstall!", xsd));
                var schemas = new XmlSchemaSet();
                schemas.Add(null, xsd);
                var doc = XDocument.Load(Path);
                doc.Validate(schemas, null);
                // Single throws unless exactly one sdf element exists, and that error ends in the
                // catch below.
                Sdf = doc.Descendants("sdf").Single().Value;
                if (!File.Exists(Sdf)) throw new Exception(string.Format("File '{0}' not found!", Sdf));
                // A missing optional element casts to null, so these properties stay null rather
                // than empty.
                Password = (string)doc.Descendants("password").SingleOrDefault();
                Query = (string)doc.Descendants("query").SingleOrDefault();
                Output = (string)doc.Descendants("output").SingleOrDefault();
                KeepOpen = XmlConvert.ToBoolean((string)doc.Descendants("keep_open").SingleOrDefault() ?? "false");
                // Enum.Parse is case-sensitive here, so the Capitalize result must equal an
                // ActionType name; the lowercase text written by Save depends on this step to read
                // back.
                Action = (ActionType)Enum.Parse(typeof(ActionType), ((string)doc.Descendants("action").SingleOrDefault() ?? "execute").Capitalize());
                return true;
            }
            catch (Exception ex)
            {
                // Every exception from Load is caught here, so callers learn of a failure only
                // through the false result and Message.
                Message = ex.Message;
				Alerts.Debug(ex);
                return false;
            }
        }

        public bool Save()
        {
            try
            {
                // Null properties become empty elements, and KeepOpen is lowered because
                // XmlConvert.ToBoolean in Load accepts only lowercase true and false or 1 and 0.
                var doc = new XDocument(
                    new XElement("sdf_auto",
                                 new XElement("sdf", Sdf),
                                 new XElement("password", Password),
                                 new XElement("query", Query),
                                 new XElement("output", Output),
                                 new XElement("keep_open", KeepOpen.ToString().ToLower()),
                                 new XElement("action", Action.ToString().ToLower()))
                    );
                doc.Save(Path);
                return true;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                Alerts.Debug(ex);
                return false;
            }
        }
    }
}
