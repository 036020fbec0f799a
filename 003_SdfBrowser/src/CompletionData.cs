/*
 * Supplies one entry for the AvalonEdit completion list, where the shown content and the inserted
 * text are the same string, with no icon and equal priority for every entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Document;
using System.Windows.Media;

namespace SdfBrowser
{
	class CompletionData : ICompletionData
	{
	    public CompletionData(string text, string descr = "")
	    {
	        Text = text;
	        Description = descr;
	    }

	    public ImageSource Image
	    {
			get { return null;}
		}

		public string Text { get; private set; }

		public object Content
		{
			get { return Text; }
		}

		public object Description { get; private set; }

        public double Priority
        {
            get { return 0; }
        }

        /// <summary>
        /// Swaps the typed segment for Text, so a partly typed name is replaced whole rather than
        /// appended to.
        /// </summary>
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
		{
			textArea.Document.Replace(completionSegment, Text);
		}
	}
}
