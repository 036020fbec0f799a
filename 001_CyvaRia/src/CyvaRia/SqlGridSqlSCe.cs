/*
 * Supplies SqlGrid with SQL Server Compact adapters and commands, and fills and saves the grid's
 * named data set table through that adapter.
 */
using System.Data;
using System.Data.SqlServerCe;


namespace CyvaRia
{
  /// <summary>
  /// The SqlGrid for SQL Server Compact databases.
  /// </summary>
  public class SqlGridSqlSCe: SqlGrid
  {
    protected override IDbDataAdapter _createDataAdapter()
    {
      return new SqlCeDataAdapter();
    }

    protected override IDbCommand _createCommand(string select, IDbConnection connection)
    {
      return new SqlCeCommand(select, (SqlCeConnection)connection);
    }

    /// <summary>
    /// The builder isn't stored: constructing it attaches it to the adapter, which then derives
    /// insert, update and delete commands for Update.
    /// </summary>
    protected override void _createCommandBuilder(IDbDataAdapter dataAdapter)
    {
      new SqlCeCommandBuilder((SqlCeDataAdapter)dataAdapter);
    }

    protected override void _fillDataSet()
    {
      ((SqlCeDataAdapter)dataAdapter).Fill(dataSet, _dataTableName);
    }

    protected override void _update()
    {
      ((SqlCeDataAdapter)dataAdapter).Update(dataSet, _dataTableName);
    }
  }
}
