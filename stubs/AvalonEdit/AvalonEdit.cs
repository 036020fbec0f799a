// Stand-in for the AvalonEdit editor control (ICSharpCode.AvalonEdit), which no registry serves.
// It keeps the members that SdfBrowser's MainWindow, TextViewer and CompletionData call: a plain
// WPF text box does the editing, beside a margin of line numbers, and a completion window lists
// the entries that start with the word typed since it opened and puts the chosen one in the
// word's place; nothing is chosen until part of a word is typed or an arrow key picks one.
// A highlighting definition is read, but the text is shown plain.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
    }

    class Segment : ISegment
    {
        public int Offset { get; set; }
        public int Length { get; set; }
    }

    public class TextDocument
    {
        readonly TextBox textBox;

        internal TextDocument(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public void Replace(ISegment segment, string text)
        {
            textBox.Select(segment.Offset, segment.Length);
            textBox.SelectedText = text;
            textBox.CaretIndex = segment.Offset + text.Length;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The text box that edits; TextEntering comes before a typed text goes in, TextEntered after.</summary>
    public class TextArea : TextBox
    {
        public TextArea()
        {
            Document = new TextDocument(this);
            AcceptsReturn = true;
            AcceptsTab = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AddHandler(PreviewTextInputEvent, new TextCompositionEventHandler((s, e) => TextEntering?.Invoke(this, e)));
            // The text box marks the input handled once the text is in.
            AddHandler(TextInputEvent, new TextCompositionEventHandler((s, e) => TextEntered?.Invoke(this, e)), true);
        }

        public TextDocument Document { get; private set; }

        public event TextCompositionEventHandler TextEntering;
        public event TextCompositionEventHandler TextEntered;
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
    }

    public class HighlightingManager
    {
        static readonly HighlightingManager instance = new HighlightingManager();

        public static HighlightingManager Instance
        {
            get { return instance; }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        class Definition : IHighlightingDefinition
        {
            internal XDocument Document;
        }

        /// <summary>
        /// Any well-formed XML is accepted and kept, and the manager is ignored. AvalonEdit instead
        /// reads the XSHD format, throws on a definition that breaks it, and uses the manager to
        /// resolve references to other definitions.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager manager)
        {
            return new Definition { Document = XDocument.Load(reader) };
        }
    }
}

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : UserControl
    {
        public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register("WordWrap", typeof(bool), typeof(TextEditor),
            new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.TextWrapping = (bool)e.NewValue ? TextWrapping.Wrap : TextWrapping.NoWrap));

        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register("ShowLineNumbers", typeof(bool), typeof(TextEditor),
            new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).UpdateLineNumbers()));

        /// <summary>
        /// The margin stays 40 wide and clips whatever overflows. AvalonEdit's line-number margin
        /// widens with the digits of the highest line number.
        /// </summary>
        readonly Canvas lineNumbers = new Canvas { Width = 40, ClipToBounds = true, Visibility = Visibility.Collapsed };

        public TextEditor()
        {
            TextArea = new TextArea();
            var panel = new DockPanel();
            DockPanel.SetDock(lineNumbers, Dock.Left);
            panel.Children.Add(lineNumbers);
            panel.Children.Add(TextArea);
            Content = panel;
            Focusable = true;
            TextArea.TextChanged += delegate { LineNumbersLater(); };
            TextArea.SizeChanged += delegate { LineNumbersLater(); };
            TextArea.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => LineNumbersLater()));
        }

        public TextArea TextArea { get; private set; }

        public string Text
        {
            get { return TextArea.Text; }
            set { TextArea.Text = value; }
        }

        public bool IsReadOnly
        {
            get { return TextArea.IsReadOnly; }
            set { TextArea.IsReadOnly = value; }
        }

        public bool WordWrap
        {
            get { return (bool)GetValue(WordWrapProperty); }
            set { SetValue(WordWrapProperty, value); }
        }

        public bool ShowLineNumbers
        {
            get { return (bool)GetValue(ShowLineNumbersProperty); }
            set { SetValue(ShowLineNumbersProperty, value); }
        }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
                TextArea.Focus();
        }

        void LineNumbersLater()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(UpdateLineNumbers));
        }

        /// <summary>Numbers each line of the text, where the text box shows its start.</summary>
        void UpdateLineNumbers()
        {
            lineNumbers.Children.Clear();
            lineNumbers.Visibility = ShowLineNumbers ? Visibility.Visible : Visibility.Collapsed;
            int first = TextArea.GetFirstVisibleLineIndex(), last = TextArea.GetLastVisibleLineIndex();
            if (!ShowLineNumbers || first < 0) return;
            string text = TextArea.Text;
            for (int line = first; line <= last; line++)
            {
                int start = TextArea.GetCharacterIndexFromLineIndex(line);
                // A line that wraps goes on without a number of its own.
                if (start < 0 || start > 0 && text[start - 1] != '\n') continue;
                var number = new TextBlock { Text = (text.Take(start).Count(c => c == '\n') + 1).ToString() };
                Canvas.SetTop(number, TextArea.GetRectFromCharacterIndex(start).Top);
                lineNumbers.Children.Add(number);
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        string Text { get; }
        object Content { get; }
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    public class CompletionList
    {
        public CompletionList()
        {
            CompletionData = new ObservableCollection<ICompletionData>();
            ListBox = new ListBox { ItemsSource = CompletionData, DisplayMemberPath = "Content", MaxHeight = 200 };
            ListBox.MouseDoubleClick += (s, e) => RequestInsertion(e);
        }

        public IList<ICompletionData> CompletionData { get; private set; }
        public ListBox ListBox { get; private set; }

        internal event EventHandler InsertionRequested;

        /// <summary>Puts the selected entry in the typed word's place, and closes the window.</summary>
        public void RequestInsertion(EventArgs e)
        {
            InsertionRequested?.Invoke(this, e);
        }

        /// <summary>Nothing is selected until part of a name is typed (or an arrow key moves in the list).</summary>
        internal void Filter(string word)
        {
            ListBox.Items.Filter = d => ((ICompletionData)d).Text.StartsWith(word, StringComparison.OrdinalIgnoreCase);
            ListBox.SelectedIndex = word.Length > 0 && ListBox.Items.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>A list under the caret of the entries that start with the word typed since it opened.</summary>
    public class CompletionWindow : Window
    {
        readonly TextArea textArea;
        readonly int start;

        public CompletionWindow(TextArea textArea)
        {
            this.textArea = textArea;
            start = textArea.CaretIndex;
            CompletionList = new CompletionList();
            Content = CompletionList.ListBox;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.Height;
            Width = 250;
            Owner = GetWindow(textArea);
            Point caret = textArea.PointToScreen(textArea.GetRectFromCharacterIndex(start).BottomLeft);
            caret = PresentationSource.FromVisual(textArea).CompositionTarget.TransformFromDevice.Transform(caret);
            Left = caret.X;
            Top = caret.Y;

            Loaded += delegate { CompletionList.Filter(""); };
            CompletionList.InsertionRequested += Insert;
            textArea.TextChanged += TextAreaTextChanged;
            textArea.PreviewKeyDown += TextAreaKeyDown;
            Closed += delegate
            {
                textArea.TextChanged -= TextAreaTextChanged;
                textArea.PreviewKeyDown -= TextAreaKeyDown;
            };
        }

        public CompletionList CompletionList { get; private set; }

        /// <summary>
        /// Only a text change is checked, so moving the caret without typing leaves the window
        /// open. AvalonEdit's completion window also closes when the caret leaves the word being
        /// completed.
        /// </summary>
        void TextAreaTextChanged(object sender, TextChangedEventArgs e)
        {
            if (textArea.CaretIndex < start)
                Close();
            else
                CompletionList.Filter(textArea.Text.Substring(start, textArea.CaretIndex - start));
        }

        /// <summary>
        /// Only Up and Down move the selection here; AvalonEdit's completion list also moves it
        /// with Page Up and Page Down.
        /// </summary>
        void TextAreaKeyDown(object sender, KeyEventArgs e)
        {
            ListBox list = CompletionList.ListBox;
            switch (e.Key)
            {
                case Key.Down:
                    list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1);
                    break;
                case Key.Up:
                    list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0);
                    break;
                case Key.Enter:
                case Key.Tab:
                    // With nothing selected, the key goes on to the editor as typed.
                    if (list.SelectedItem == null)
                    {
                        Close();
                        return;
                    }
                    CompletionList.RequestInsertion(e);
                    break;
                case Key.Escape:
                    Close();
                    break;
                default:
                    return;
            }
            if (list.SelectedItem != null)
                list.ScrollIntoView(list.SelectedItem);
            e.Handled = true;
        }

        void Insert(object sender, EventArgs e)
        {
            var data = CompletionList.ListBox.SelectedItem as ICompletionData;
            if (data != null)
                data.Complete(textArea, new Segment { Offset = start, Length = textArea.CaretIndex - start }, e);
            Close();
            textArea.Focus();
        }
    }
}
