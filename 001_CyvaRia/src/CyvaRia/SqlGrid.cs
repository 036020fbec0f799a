using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;


namespace CyvaRia
{
  /// <summary>
  /// A SqlGrid is a DataGridView specialized for use with Sql databases.
  /// ADO.NET is used to fill the grid. Updates can be made automatically
  /// by filling and retrieving defined update/insert/delete commands.
  /// It also implements methods allowing the GridView to be printed
  /// and provides many useful functions.
  /// </summary>
  public abstract class SqlGrid: DataGridView
  {
    protected const string _dataTableName = "DataTable";
    private Container components;
    protected IDbConnection connection;
    protected IDbDataAdapter dataAdapter;
    protected DataSet dataSet;
    protected DataView dataView;
    public bool RethrowException;
    public bool HideUpdateExpetion;
    private float[] percentColumnWidth;

    public SqlGrid()
    {
      InitializeComponent();
      connection = null;
      dataView = null;
    }

    abstract protected IDbDataAdapter _createDataAdapter();
    abstract protected IDbCommand _createCommand(string select, IDbConnection connection);

    // Uses the FillSelect query set at design time
    public void Init(IDbConnection conn)
    {
      // Uses the design-time FillSelect query; an empty value fails here rather than in the
      // adapter.
      if (select == "") throw new InvalidOperationException("FillSelect property must be set at design time!");
      Init(conn, select, (IDbDataParameter[])null);
    }

    // Gives the caller control over the SELECT, allowing query parameters if needed
    public void Init(IDbConnection conn, string selectQuery, params IDbDataParameter[] queryParameters)
    {
      connection = conn;
      dataSet = new DataSet();
      dataAdapter = _createDataAdapter();
      SetSelect(selectQuery, queryParameters);
    }


    #region BUILDING DATA COMMANDS

    protected string select = "";
    protected string update = "";
    protected string insert = "";
    protected string delete = "";
    protected string filter = "";
    protected string order = "";
    protected bool isCommandBuilder;

    [Description("The select query used to fill the grid.")]
    [Category("Data")]
    [DesignOnly(true)]
    public string FillSelect
    {
      get { return select; }
      set { select = value; }
    }

    [Description("Used to override the default column names.")]
    [Category("Format")]
    public string[] ColumnNames
    {
      get
      { 
        return columnNames;
      }
      set
      { 
        columnNames = value;
        SetColumnNames();
      }
    }

    public string ColumnNamesList
    {
      set
      {
        columnNames = value.Split(',');
        SetColumnNames();
      }
    }

    protected string[] columnNames;
    protected GridReports report;

    public GridReports Report { get { return report; } }

    [Category("Format")]
    [Description("Filter rows")]
    public string Filter
    {
      get { return filter; }
      set
      {
        filter = value;
        if (dataView != null)
          dataView.RowFilter = filter;
      }
    }

    [Category("Format")]
    [Description("Order rows")]
    public string Order
    {
      get { return order; }
      set
      {
        order = value;
        if (dataView != null)
          dataView.Sort = order;
      }
    }

    private bool sortable = true;
    [Description("Permit or forbid sorting")]
    [Category("Behavior")]
    public bool Sortable
    {
      get { return sortable; }
      set
      {
        sortable = value;
        foreach (DataGridViewColumn col in this.Columns)
          if (sortable)
            col.SortMode = DataGridViewColumnSortMode.Automatic;
          else
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
      }
    }

    [Browsable(false)]
    public bool IsModified
    {
      get
      {
        if (this.dataSet == null)
          return false;
        else
          return this.dataSet.HasChanges();
      }
    }

    [Browsable(false)]
    public bool IsReadOnly
    {
      get { return !isCommandBuilder && update == "" && insert == "" && delete == ""; }
    }

    // Allow a setCommand with no parameters
    public void SetSelect(string query, params IDbDataParameter[] queryParameters)
    {
      select = query;
      dataAdapter.SelectCommand = _createCommand(select, connection);
      if (queryParameters == null) return;
      foreach (IDbDataParameter parameter in queryParameters)
        dataAdapter.SelectCommand.Parameters.Add(parameter);
    }

    abstract protected void _createCommandBuilder(IDbDataAdapter dataAdapter);

    public void SetAutoUpdate()
    {
      _createCommandBuilder(dataAdapter);
      isCommandBuilder = true;
      SetAllowedGridModifications();
    }

    // Allow setCommands with no parameters
    public void SetUpdate(string query, params IDbDataParameter[] queryParameters)
    {
      update = query;
      dataAdapter.UpdateCommand = _createCommand(update, connection);
      // A null parameter array adds none, and the grid's edit permissions are still updated.
      if (queryParameters != null)
        foreach (IDbDataParameter parameter in queryParameters)
          dataAdapter.UpdateCommand.Parameters.Add(parameter);
      SetAllowedGridModifications();
    }

    public void SetInsert(string query, params IDbDataParameter[] queryParameters)
    {
      insert = query;
      dataAdapter.InsertCommand = _createCommand(insert, connection);
      if (queryParameters != null)
        foreach (IDbDataParameter parameter in queryParameters)
          dataAdapter.InsertCommand.Parameters.Add(parameter);
      SetAllowedGridModifications();
    }

    public void SetDelete(string query, params IDbDataParameter[] queryParameters)
    {
      delete = query;
      dataAdapter.DeleteCommand = _createCommand(delete, connection);
      if (queryParameters != null)
        foreach (IDbDataParameter parameter in queryParameters)
          dataAdapter.DeleteCommand.Parameters.Add(parameter);
      SetAllowedGridModifications();
    }

    /// <summary>
    /// Assign a default value for a column. Must be called after a preceding fill.
    /// </summary>
    public void SetDefaultValue(int column, object defaultVal)
    {
      // Nothing is done before the first Init; the table and column must already exist from a
      // fill.
      if (dataSet == null) return;
      // AutoIncrement is turned off because an incrementing column would override the default
      // value.
      dataSet.Tables[_dataTableName].Columns[column].AutoIncrement = false;
      dataSet.Tables[_dataTableName].Columns[column].DefaultValue = defaultVal;
    }

    #endregion

    #region GRID FUNCTIONS

    /// <summary>
    /// Executes the select command and fills the grid.
    /// </summary>
    public void Fill()
    {
      if (select.Length <= 0)
        throw new Exception("Uninitialized object! Must call SqlGrid.Init first.");

      // Existing rows are cleared before the adapter fills again, so a refill does not add
      // duplicate rows.
      dataSet.Clear();
      _fillDataSet();
      // The view is recreated on every fill, so the stored filter and sort are applied again
      // below.
      dataView = dataSet.Tables[_dataTableName].DefaultView;
      this.DataSource = dataView;

      if (filter != "")
        dataView.RowFilter = filter;
      if (order != "")
        dataView.Sort = order;

      SetAllowedGridModifications();
      AlignColumns();
      // Columns that a fill makes are sortable, so a grid that forbids sorting forbids it again.
      if (!sortable)  Sortable = false;

      SetColumnNames();
      // A new report is built on each fill, so any settings made on the old Report object are
      // lost.
      this.report = new GridReports(dataView, Columns, this.columnNames);
    }

    abstract protected void _fillDataSet();

    private int learnedRow = -1;
    private int learnedCol = -1;

    public void LearnCrtCell()
    {
      learnedRow = learnedCol = -1;
      if (this.CurrentCell != null)
      {
        learnedRow = this.CurrentCell.RowIndex;
        learnedCol = this.CurrentCell.ColumnIndex;
      }
    }

    public void RestoreCrtCell()
    {
      // Bounds are checked because a refill can return fewer rows or columns than before.
      if (learnedRow >= 0 && learnedRow < this.RowCount &&
        learnedCol >= 0 && learnedCol < this.ColumnCount)
        this.CurrentCell = this[learnedCol, learnedRow];
    }

    /// <summary>
    /// Learns the CurrentCell, refills grid and restores the CurrentCell
    /// </summary>
    public void Refill()
    {
      LearnCrtCell();
      Fill();
      RestoreCrtCell();
    }

    #endregion

    #region COLUMN NAMES

    private bool autoAlign = true;
    [Description("Auto align columns or not.")]
    [Category("Format")]
    public bool AutoAlign
    {
      get { return autoAlign; }
      set { autoAlign = value; }
    }

    private void AlignColumns()
    {
      if (!autoAlign)
        return;
      DataGridViewContentAlignment align;
      foreach (DataGridViewColumn column in Columns)
      {
        column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        if (column.ValueType == typeof(string))
          align = DataGridViewContentAlignment.MiddleLeft;
        else if (column.ValueType == typeof(DateTime) || column.ValueType == typeof(bool))
          align = DataGridViewContentAlignment.MiddleCenter;
        else
          align = DataGridViewContentAlignment.MiddleRight;
        column.DefaultCellStyle.Alignment = align;
      }
    }

    // Sets the grid headers with the names provided by the dataAdapter and columnNames
    protected void SetColumnNames()
    {
      if (columnNames == null || dataView == null)
        return;
      // Only as many headers as both the columns and the names allow are set; any extra names are
      // ignored.
      for (int i = 0; i < Math.Min(ColumnCount, columnNames.Length); ++i)
        Columns[i].HeaderText = columnNames[i];
      if (report != null)
        report.ColumnNames = columnNames;
    }

    protected void SetAllowedGridModifications()
    {
      if (isCommandBuilder)
      {
        this.ReadOnly = false;
        this.AllowUserToAddRows = true;
        this.AllowUserToDeleteRows = true;
      }
      else
      {
        if (insert != "")
          this.AllowUserToAddRows = true;
        else
          this.AllowUserToAddRows = false;

        if (update != "")
          this.ReadOnly = false;
        else
          this.ReadOnly = true;

        if (delete != "")
          this.AllowUserToDeleteRows = true;
        else
          this.AllowUserToDeleteRows = false;
      }
    }

    #endregion

    /// <summary>
    /// Executes the preset update/insert/delete commands.
    /// If errors occur during update, dialog boxes will be displayed.
    /// </summary>
    public void DoUpdate()
    {
      // Read-only means no command builder and no update, insert or delete query has been set.
      if (IsReadOnly)
        throw new Exception("No modification command defined");

      if (this.dataSet.HasErrors)
      {
        MessageBox.Show("There are errors. Can not save!", "Warning",
          MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }

      try
      {
        _update();
      }
      catch (DBConcurrencyException ex)
      {
        if (!HideUpdateExpetion)
          MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        if (RethrowException) 
          throw;
      }
    }

    abstract protected void _update();

    /// <summary>
    /// Reject changes
    /// </summary>
    public void Reset()
    {
      dataView.Table.RejectChanges();
      this.Refresh();
    }

    /// <summary>
    /// Sets the readonly property for the given columns. To make columns editable
    /// again, pass -1 as the only parameter.
    /// </summary>
    public void SetReadOnlyColumns(params int[] columns)
    {
      // A single -1 means make all columns editable again; any other index marks that column
      // read-only and must be in range.
      if (columns.Length == 1 && columns[0] == -1)
        foreach (DataGridViewColumn col in this.Columns)
          col.ReadOnly = false;
      else
        foreach (int col in columns)
          this.Columns[col].ReadOnly = true;
    }

    /// <summary>
    /// Hides the specified columns, or, if columns.Length==1 and columns[0]==-1
    /// makes hidden columns visible.
    /// </summary>
    /// <param name="columns"></param>
    public void SetHiddenColumns(params int[] columns)
    {
      if (columns.Length == 1 && columns[0] == -1)
        foreach (DataGridViewColumn col in this.Columns)
          col.Visible = true;
      else
        foreach (int col in columns)
          this.Columns[col].Visible = false;
    }

    /// <summary>
    /// Set the pixel widths for columns. Widths that are not positive
    /// leave the column width unchanged.
    /// </summary>
    public void SetColumnWidths(params int[] widths)
    {
      for (int i = 0; i < Math.Min(widths.Length, this.ColumnCount); ++i)
        if (widths[i] > 0) Columns[i].Width = widths[i];
    }

    public void SetPercentColumnWidths(bool remember, params float[] widths)
    {
      // A null array, or a single value near zero, clears the remembered widths so resizing no
      // longer rescales the columns.
      if (widths == null || widths.Length == 1 && widths[0] < 0.00001f)
      {
        this.percentColumnWidth = null;
        return;
      }
      // Sixty pixels are taken off the client width before the fractions are applied. Fractions
      // run from 0 to 1, e.g. 0.25 of (860 - 60) gives 200px.
      float gridWidth = ClientSize.Width - 60;
      if (remember)    percentColumnWidth = widths;
      for (int i = 0; i < Math.Min(widths.Length, this.ColumnCount); ++i)
        if (widths[i] > 0) Columns[i].Width = Convert.ToInt32(widths[i] * gridWidth);
    }

    public void SetPercentColumnWidths(params float[] widths)
    {
      SetPercentColumnWidths(true, widths);
    }

    private void SqlGrid_SizeChanged(object sender, EventArgs e)
    {
      // Reapplies the stored fractions without storing them again, so every resize uses the
      // fractions the caller gave.
      if (percentColumnWidth != null)
        SetPercentColumnWidths(false, percentColumnWidth);
    }

    /// <summary>
    /// Colorize cell background if value on the given column
    /// doesn't equal the value on the previous row. To be performed
    /// after fill().
    /// </summary>
    /// <param name="color"></param>
    /// <param name="column"></param>
    public void ColorizeOnValueChange(Color color, int column)
    {
      if (column < 0 || column >= ColumnCount || RowCount == 0)
        return;
      foreach (DataGridViewCell cell in Rows[0].Cells)
        cell.Style.BackColor = color;
      // Each row is compared with the row above it, so the first row is always coloured. A null
      // cell value, as in the new row, reads as an empty text.
      for (int i = 1; i < Rows.Count; ++i)
        if (Convert.ToString(Rows[i].Cells[column].Value) != Convert.ToString(Rows[i - 1].Cells[column].Value))
          foreach (DataGridViewCell cell in Rows[i].Cells)
            cell.Style.BackColor = color;
    }

    public delegate bool ColorizeOn(DataGridViewRow prevRow, DataGridViewRow crtRow);

    public void Colorize(Color color, ColorizeOn condition)
    {
      if (condition == null || RowCount == 0)   return;
      // The first row has no predecessor, so the condition gets it as both the previous and the
      // current row.
      if (condition(Rows[0], Rows[0]))
        foreach (DataGridViewCell cell in Rows[0].Cells)
          cell.Style.BackColor = color;
      for (int i = 1; i < Rows.Count; ++i)
        if (condition(Rows[i - 1], Rows[i]))
          foreach (DataGridViewCell cell in Rows[i].Cells)
            cell.Style.BackColor = color;
    }

    public struct GridState
    {
      public bool insert;
      public bool update;
      public bool delete;
    }

    public GridState GetGridState()
    {
      GridState state;
      state.insert = state.update = state.delete = false;
      DataRowCollection rows = dataView.Table.Rows;
      foreach (DataRow row in rows)
        switch (row.RowState)
        {
          case DataRowState.Added: state.insert = true; break;
          case DataRowState.Modified: state.update = true; break;
          case DataRowState.Deleted: state.delete = true; break;
        }
      return state;
    }

    public void ScrollDown()
    {
      if (RowCount > 1)
        FirstDisplayedScrollingRowIndex = RowCount - DisplayedRowCount(false);
    }

    public void ScrollUp()
    {
      FirstDisplayedScrollingRowIndex = 0;
    }

    protected void InitializeComponent()
    {
      ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
      this.SuspendLayout();
      
      this.SizeChanged += new EventHandler(SqlGrid_SizeChanged);

      ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
