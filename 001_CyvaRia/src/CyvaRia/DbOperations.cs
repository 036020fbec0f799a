using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace CyvaRia
{
  /// <summary>
  /// ADO.NET helper over an open connection. A failing statement is shown with Alerts.Error
  /// unless HideException is set, and rethrown when RethrowException is set; else it gives an
  /// empty result.
  /// </summary>
  public class DbOperations
  {
    // Taken by each new instance.
    public static bool DefaultHideException;
    public static bool DefaultRethrowException;

    public bool HideException = DefaultHideException;
    public bool RethrowException = DefaultRethrowException;

    /// <summary>
    /// Opens the connection; a failure reaches the caller.
    /// </summary>
    protected DbOperations(IDbConnection connection, string connectionString)
    {
      Connection = connection;
      ConnectionString = connectionString;
      Connection.Open();
    }

    public IDbConnection Connection { get; private set; }

    public string ConnectionString { get; private set; }

    public bool IsConnected
    {
      get { return Connection != null && Connection.State == ConnectionState.Open; }
    }

    public void Disconnect()
    {
      Connection.Close();
    }

    public void Reconnect()
    {
      if (!IsConnected)
        Connection.Open();
    }

    private TResult Run<TResult>(string sql, Func<IDbCommand, TResult> action, TResult empty)
    {
      try
      {
        using (IDbCommand command = Connection.CreateCommand())
        {
          command.CommandText = sql;
          return action(command);
        }
      }
      catch (Exception ex)
      {
        if (!HideException)
          Alerts.Error(ex);
        if (RethrowException)
          throw;
        return empty;
      }
    }

    /// <summary>
    /// The rows, each from column name to value; DBNull gives "".
    /// </summary>
    public IEnumerable<Dictionary<string, string>> Query(string sql)
    {
      return QueryMatrix(sql);
    }

    public List<Dictionary<string, string>> QueryMatrix(string sql)
    {
      return Run(sql, command =>
      {
        var rows = new List<Dictionary<string, string>>();
        using (IDataReader reader = command.ExecuteReader())
          while (reader.Read())
          {
            var row = new Dictionary<string, string>();
            for (int i = 0; i < reader.FieldCount; i++)
              row[reader.GetName(i)] = Convert.ToString(reader.GetValue(i));
            rows.Add(row);
          }
        return rows;
      }, new List<Dictionary<string, string>>());
    }

    /// <summary>
    /// The first column, as strings.
    /// </summary>
    public List<string> QueryColumn(string sql)
    {
      return QueryColumn<string>(sql);
    }

    public List<T> QueryColumn<T>(string sql)
    {
      return Run(sql, command =>
      {
        var column = new List<T>();
        using (IDataReader reader = command.ExecuteReader())
          while (reader.Read())
            column.Add((T)Convert.ChangeType(reader.GetValue(0), typeof(T)));
        return column;
      }, new List<T>());
    }

    /// <summary>
    /// The first value as a string: "True" for a true bit, "" for none.
    /// </summary>
    public string QueryElement(string sql)
    {
      return Run(sql, command => Convert.ToString(command.ExecuteScalar()), "");
    }

    /// <summary>
    /// The number of rows affected.
    /// </summary>
    public int Execute(string sql)
    {
      return Run(sql, command => command.ExecuteNonQuery(), 0);
    }
  }
}
