/*
 * Fills a grid from a list of string dictionaries, making one text column per key of the first row
 * and binding each cell through the dictionary indexer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CyvaRia;

namespace SdfBrowser
{
    public partial class GridViewer
    {
        public GridViewer(List<Dictionary<string, string>> dsrc)
        {
            InitializeComponent();
            grid.Columns.Clear();
            if (dsrc.Count > 0)
            {
                // Columns come only from the first row, so a key present only in later rows gets
                // no column.
                foreach (string key in dsrc[0].Keys)
                {
                    var c = new DataGridTextColumn { Header = key, Binding = new Binding("[" + key + "]") };
                    grid.Columns.Add(c);
                }
            }
            else Alerts.Warning("Database is empty");
            grid.ItemsSource = dsrc;
        }
    }
}
