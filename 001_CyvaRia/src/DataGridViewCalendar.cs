using System;
using System.Windows.Forms;

public class DataGridViewCalendarColumn : DataGridViewColumn
{
	public enum DateFormat
	{
		SHORT_DATE = 0,
		LONG_DATE = 1,
		MONTH_DAY = 2,
		YEAR_MONTH = 3
	}

  private static DateFormat calendarFormat;

  public static DateFormat CalendarFormat
  {
    get { return calendarFormat; }
    set { calendarFormat = value; }
  }

  public DataGridViewCalendarColumn() 
		: base(new DataGridViewCalendarCell())
	{
	}

	public override DataGridViewCell CellTemplate
	{
		get
		{
			return base.CellTemplate;
		}
		set 
		{
			// Ensure that the cell used for the template is a CalendarCell.
			if (value != null && 
				!typeof(DataGridViewCalendarCell).IsAssignableFrom(value.GetType()))
			{
				throw new System.InvalidCastException("Must be a DataGridViewCalendarCell");
			}
			base.CellTemplate = value;
		}
	}
}

public class DataGridViewCalendarCell : DataGridViewTextBoxCell
{
  public DataGridViewCalendarCell()
		: base() 
	{
    // The format is read from a static setting when the cell is created, so change CalendarFormat
    // before the column or its cells are built.
    switch (DataGridViewCalendarColumn.CalendarFormat)
    {
      case DataGridViewCalendarColumn.DateFormat.YEAR_MONTH:
        this.Style.Format = "y"; break;
      case DataGridViewCalendarColumn.DateFormat.SHORT_DATE:
        this.Style.Format = "d"; break;
      case DataGridViewCalendarColumn.DateFormat.LONG_DATE:
        this.Style.Format = "D"; break;
      case DataGridViewCalendarColumn.DateFormat.MONTH_DAY:
        this.Style.Format = "m"; break;
      default:
        this.Style.Format = "d"; break;
    }
	}

  public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
  {
    // Set the value of the editing control to the current cell value.
    base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
    DataGridViewCalendarEditingControl ctl =
      this.DataGridView.EditingControl as DataGridViewCalendarEditingControl;
    // Mono's text box stands in for the picker: the date is edited as text there.
    if (ctl == null)
      return;

    // Use the default row value when Value property is null.
    if (this.Value is DateTime)
      ctl.Value = (DateTime)this.Value;
    else
      ctl.Value = (DateTime)this.DefaultNewRowValue;
  }

	public override Type EditType
	{
    get
    {
      // Return the type of the editing control that CalendarCell uses.
      return typeof(DataGridViewCalendarEditingControl);
    }
	}

	public override Type ValueType
	{
			get
			{
				// Return the type of the value that CalendarCell contains.

				return typeof(DateTime);
			}
	}

	public override object DefaultNewRowValue
	{
	  get
	  {
				// Use the current date and time as the default value.
				return DateTime.Now;
	  }
	}
}

/// <summary>
/// The calendar cell's editing control: a date picker that shows the date in the format
/// DataGridViewCalendarColumn.CalendarFormat picks.
/// </summary>
public class DataGridViewCalendarEditingControl : DateTimePicker, IDataGridViewEditingControl
{
  private bool valueChanged = false;

  public DataGridViewCalendarEditingControl()
  {
    switch (DataGridViewCalendarColumn.CalendarFormat)
    {
      case DataGridViewCalendarColumn.DateFormat.LONG_DATE:
        this.Format = DateTimePickerFormat.Long; break;
      case DataGridViewCalendarColumn.DateFormat.MONTH_DAY:
        this.Format = DateTimePickerFormat.Custom;
        this.CustomFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern; break;
      case DataGridViewCalendarColumn.DateFormat.YEAR_MONTH:
        this.Format = DateTimePickerFormat.Custom;
        this.CustomFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.YearMonthPattern; break;
      default:
        this.Format = DateTimePickerFormat.Short; break;
    }
  }

  // The whole date goes back to the cell, whichever part the format shows.
  public object EditingControlFormattedValue
  {
    get { return this.Value.ToShortDateString(); }
    set
    {
      DateTime date;
      if (value is string && DateTime.TryParse((string)value, out date))
        this.Value = date;
    }
  }

  public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
  {
    return EditingControlFormattedValue;
  }

  public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
  {
    this.Font = dataGridViewCellStyle.Font;
    this.CalendarForeColor = dataGridViewCellStyle.ForeColor;
    this.CalendarMonthBackground = dataGridViewCellStyle.BackColor;
  }

  public int EditingControlRowIndex { get; set; }

  public bool EditingControlWantsInputKey(Keys key, bool dataGridViewWantsInputKey)
  {
    // The picker keeps the keys that move between and change the parts of the date.
    switch (key & Keys.KeyCode)
    {
      case Keys.Left: case Keys.Up: case Keys.Down: case Keys.Right:
      case Keys.Home: case Keys.End: case Keys.PageDown: case Keys.PageUp:
        return true;
      default:
        return !dataGridViewWantsInputKey;
    }
  }

  public void PrepareEditingControlForEdit(bool selectAll)
  {
  }

  public bool RepositionEditingControlOnValueChange
  {
    get { return false; }
  }

  public DataGridView EditingControlDataGridView { get; set; }

  public bool EditingControlValueChanged
  {
    get { return valueChanged; }
    set { valueChanged = value; }
  }

  public Cursor EditingPanelCursor
  {
    get { return base.Cursor; }
  }

  protected override void OnValueChanged(EventArgs eventargs)
  {
    // Tells the grid that the cell has changed.
    valueChanged = true;
    if (this.EditingControlDataGridView != null)
      this.EditingControlDataGridView.NotifyCurrentCellDirty(true);
    base.OnValueChanged(eventargs);
  }
}
