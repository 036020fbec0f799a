using System;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;


namespace CyvaRia
{
  /// <summary>
  /// DbOperations over a SQL Server Compact database, and the tools that work on its files.
  /// The tools show a failure with Alerts.Error and return false.
  /// </summary>
  public class DbOperationsSqlSCe : DbOperations
  {
    public DbOperationsSqlSCe(string connectionString)
      : base(new SqlCeConnection(connectionString), connectionString)
    {
    }

    /// <summary>
    /// The SQL CE version from the file's signature, the little-endian Int32 at byte 16; null for
    /// a file that can't be read or an unknown signature.
    /// </summary>
    public static string GetVersion(string path)
    {
      try
      {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (BinaryReader reader = new BinaryReader(stream))
        {
          stream.Seek(16, SeekOrigin.Begin);
          switch (reader.ReadInt32())
          {
            case 0x73616261: return "2.0";
            case 0x002dd714: return "3.0";
            case 0x00357b9d: return "3.5";
            case 0x003d0900: return "4.0";
            default: return null;
          }
        }
      }
      catch (Exception)
      {
        return null;
      }
    }

    public static string BuildConnectionString(string path, string password = "")
    {
      DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
      builder["Data Source"] = path;
      if (!String.IsNullOrEmpty(password))
        builder["Password"] = password;
      return builder.ConnectionString;
    }

    private static bool Run(Action action)
    {
      try
      {
        action();
        return true;
      }
      catch (Exception ex)
      {
        Alerts.Error(ex);
        return false;
      }
    }

    // The engine makes, and upgrades to, its own version of the file: version names the one
    // asked for.
    public static bool CreateDB(string connectionString, string version)
    {
      return Run(() => new SqlCeEngine(connectionString).CreateDatabase());
    }

    public static bool UpgradeDB(string connectionString, string version)
    {
      return Run(() => new SqlCeEngine(connectionString).Upgrade());
    }

    /// <summary>
    /// Compacts the database in place.
    /// </summary>
    public static bool CompactDB(string connectionString)
    {
      return CompactDB(connectionString, null);
    }

    /// <summary>
    /// Compacts the source into the destination's file, with the destination's password.
    /// </summary>
    public static bool CompactDB(string source, string destination)
    {
      return Run(() => new SqlCeEngine(source).Compact(destination));
    }

    public static bool RepairDB(string connectionString)
    {
      return Run(() => new SqlCeEngine(connectionString).Repair(null, RepairOption.RecoverCorruptedRows));
    }
  }
}
