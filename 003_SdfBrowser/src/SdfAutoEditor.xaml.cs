/*
 * Provides a window for building and editing an automated-action file, whose controls mirror the
 * properties of SdfAuto. Opening a file loads it, checks consistency and only then copies values
 * into the controls. Saving builds an SdfAuto from the controls and closes the window on success.
 * The browse buttons only fill the path boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CyvaRia;

namespace SdfBrowser
{
    public partial class SdfAutoEditor
    {
        private class NameVal
        {
            public string Eng { get; set; }
            public SdfAuto.ActionType Type { get; set; }
        }

        /// <summary>
        /// Pairs each action label with its enum value; the combo box shows Eng and yields Type as
        /// its selected value.
        /// </summary>
        private readonly List<NameVal> actions = new List<NameVal>
            {
                new NameVal{ Eng = "Execute query", Type = SdfAuto.ActionType.Execute},
                new NameVal{ Eng = "Generate DDL", Type = SdfAuto.ActionType.Ddl},
                new NameVal{ Eng = "Dump database", Type = SdfAuto.ActionType.Dump},
                new NameVal{ Eng = "Export query result", Type = SdfAuto.ActionType.Export},
                new NameVal{ Eng = "Compact database", Type = SdfAuto.ActionType.Compact},
            };

        public SdfAutoEditor()
        {
            InitializeComponent();
            action.ItemsSource = actions;
            action.DisplayMemberPath = "Eng";
            action.SelectedValuePath = "Type";
            // Starting on Execute gives the cast of SelectedValue in saveas_Click a selection from
            // the first moment.
            action.SelectedValue = SdfAuto.ActionType.Execute;
		}

		private void cancel_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Close();
		}

		private void saveas_Click(object sender, System.Windows.RoutedEventArgs e)
        {
			var dlg = new Microsoft.Win32.SaveFileDialog
                          {
                              CheckPathExists = true,
                              OverwritePrompt = true,
                              DefaultExt = ".sdf-auto",
                              Filter = "SdfBrowser auto-action files|*.sdf-auto"
                          };
			if (dlg.ShowDialog() != true) return;
            // Settings are written as entered; consistency is checked only when a file is opened.
            var auto = new SdfAuto(dlg.FileName)
                           {
                               Sdf = sdf.Text, 
                               Password = password.Password, 
                               Query = query.Text, 
                               Output = output.Text,
                               KeepOpen = keepOpen.IsChecked.GetValueOrDefault(),
                               Action = (SdfAuto.ActionType)action.SelectedValue
                           };
            // On failure the window stays open with the entered values, so the user can try
            // another path.
            if (auto.Save()) Close();
            else Alerts.Error("Can not save file: " + auto.Message);
        }

		private void open_Click(object sender, System.Windows.RoutedEventArgs e)
        {
			var dlg = new Microsoft.Win32.OpenFileDialog
				{
					CheckFileExists = true, 
                    CheckPathExists = true,
                    DefaultExt = ".sdf-auto",
                    Filter = "SdfBrowser auto-action files|*.sdf-auto"
				};
			// A cancelled dialog returns null or false, and both leave the form unchanged.
			if (dlg.ShowDialog() != true) return;
            var auto = new SdfAuto(dlg.FileName);
            if (auto.Load()) 
            {
                // Checked before any control is touched, so a rejected file leaves the form as it
                // was.
                if (!auto.IsConsistent)
                {
                    Alerts.Error("Inconsistent file");
                    return;
                }
                sdf.Text = auto.Sdf;
                password.Password = auto.Password;
                query.Text = auto.Query;
                output.Text = auto.Output;
                keepOpen.IsChecked = auto.KeepOpen;
                action.SelectedValue = auto.Action;
            }
            else Alerts.Error("Can not open file: " + auto.Message);
        }

        /// <summary>
        /// Picks a target for the output; the dialog asks before an existing file is overwritten.
        /// </summary>
        private void outputBrowse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
			var dlg = new Microsoft.Win32.SaveFileDialog
				{
					CheckPathExists = true,
                    OverwritePrompt = true,
                    Filter = "All files|*.*"
				};
			if (dlg.ShowDialog() == true) output.Text = dlg.FileName;
		}

		/// <summary>
		/// Picks the database file; the dialog requires it to exist.
		/// </summary>
		private void sdfBrowse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
				{
					CheckFileExists = true,
					CheckPathExists = true,
					DefaultExt = ".sdf",
					Filter = "SqlServer compact files|*.sdf|All files|*.*"
				};
			if (dlg.ShowDialog() == true) sdf.Text = dlg.FileName;
		}
    }
}
