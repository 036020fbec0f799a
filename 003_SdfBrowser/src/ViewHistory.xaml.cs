/*
 * Shows a window listing history values newest first, where the user can pick, copy or delete
 * them. The window is its own DataContext. After each change, Items is rebuilt from the history
 * and announced through PropertyChanged so the bound list refreshes. Choosing an entry, by button
 * or double-click, sets Selected, touches it in the history and closes the window, so the caller
 * reads Selected afterwards. Selected stays null if the window is closed another way. Deletions
 * save the history at once, but choosing an entry does not call Save here.
 */
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Controls;

namespace SdfBrowser
{
    public partial class ViewHistory : Window, INotifyPropertyChanged
    {
        readonly CyvaRia.History<string> history;
        public IEnumerable<string> Items { get; private set; }
        public string Selected { get; private set; }
        public ViewHistory(CyvaRia.History<string> history)
        {
            InitializeComponent();
            this.history = history;
            Selected = null;
            // Items is a deferred query that sorts by date, descending, and keeps only the values.
            // It is enumerated when the binding reads it.
            Items = history.Items.OrderByDescending(i => i.date).Select(i => i.val);
            DataContext = this;
        }
        void setCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem != null)
            {
                Selected = list.SelectedItem.ToString();
                history.Touch(Selected);
                Close();
            }
        }
        void copyCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem != null)
            {
                Clipboard.SetText(list.SelectedItem.ToString());
            }
        }
        void deleteCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem == null) return;
            history.Remove(list.SelectedItem.ToString());
            // Reassigning Items and raising PropertyChanged makes the bound list read the query
            // again. Without that, the removed entry would stay visible.
            Items = history.Items.OrderByDescending(i => i.date).Select(i => i.val);
            OnPropertyChanged("Items");
            history.Save();
        }
        void deleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (Items.Any())
            {
                history.Clear();
                // The history was just cleared, so no ordering is needed.
                Items = history.Items.Select(i => i.val);
                OnPropertyChanged("Items");
                history.Save();
            }
        }
        void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string info)
        {
            // Copying the handler to a local keeps a subscriber that detaches after the null check
            // from causing a null call.
            var copy = PropertyChanged;
            if (copy != null) copy(this, new PropertyChangedEventArgs(info));
        }
        void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (list.SelectedItem != null)
            {
                Selected = list.SelectedItem.ToString();
                history.Touch(Selected);
                Close();
            }
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Preselects the first, newest entry when there is one, and gives the list focus.
            if (list.Items.Count > 0)
                list.SelectedIndex = 0;
            list.Focus();
        }
    }
}
