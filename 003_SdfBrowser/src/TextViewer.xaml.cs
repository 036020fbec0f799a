/*
 * Shows text in an editor, applying SQL highlighting from a definition file next to the executable
 * when that file exists and leaving the default highlighting otherwise.
 */
using System.IO;
using System.Xml;
using CyvaRia;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace SdfBrowser
{
    public partial class TextViewer
    {
        public TextViewer(string txt)
        {
            InitializeComponent();
            var path = Path.Combine(Misc.ExeDirectory, "SqlHighlighting.xshd");
            if (File.Exists(path))
            {
                // The reader is disposed once the definition is built, so the file is not held
                // open.
                using (var reader = new XmlTextReader(path) { DtdProcessing = DtdProcessing.Prohibit })
                {
                    editor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                }
            }
            editor.Text = txt;
        }
    }
}
