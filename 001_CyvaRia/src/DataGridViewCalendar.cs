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
				!value.GetType().IsAssignableFrom(typeof(DataGridViewCalendarCell)))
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
