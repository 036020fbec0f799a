/*
 * Main WPF window of a browser for SQL Server Compact .sdf files. It opens a database after
 * checking its version and asking for a password as needed, lists its tables, runs
 * semicolon-separated SQL from an AvalonEdit editor, and shows SELECT results in a DataGrid. It
 * also dumps, exports, prints, compacts, repairs, upgrades and re-passwords databases. The db and
 * sqlGen fields are the shared state: OpenFile replaces them together, and most commands first
 * warn when no database is open. Executed statements feed a history that the history commands
 * walk, and a file named on the command line is opened from the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using CyvaRia;
using MessageBox = CyvaRia.Alerts;
using daReport;

namespace SdfBrowser
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Connection to the open database, null until the first OpenFile. Each open attempt builds
		/// a new instance instead of reusing the old one, and IsDbConnected and the command guards
		/// read it.
		/// </summary>
		private DbOperationsSqlSCe db;
		/// <summary>
		/// Source of generated SQL, table names and completion items for db. It is created right
		/// after db in OpenFile and refreshed after DDL statements, and stays null until a database
		/// has been opened.
		/// </summary>
		private SqlGenerator sqlGen;
		/// <summary>
		/// Statement history loaded from the user directory and saved in Window_Closing; the walker
		/// below keeps a cursor into this same history for the previous/next commands.
		/// </summary>
		private readonly History<string> sqlHistory;
		private readonly HistoryWalker<string> sqlHistoryWalker;
		private CompletionWindow completionWindow;

		/// <summary>
		/// Two associations, for .sdf and .sdf-auto, that point at this executable. The menu check
		/// marks show ExistsOwn, and Associate changes them through an external helper program.
		/// </summary>
		private readonly FileAssociation fileAssociation = new FileAssociation("sdf", Misc.ExePath);
		private readonly FileAssociation fileAssociationAuto = new FileAssociation("sdf-auto", Misc.ExePath);

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// True only when db exists and its connection is Open. OpenFile's retry loop runs until
		/// this holds, and execQuery_CanExecute also depends on it.
		/// </summary>
		public bool IsDbConnected { get { return db != null && db.Connection != null && db.Connection.State == ConnectionState.Open; } }
		public string DbPath { get; private set; }
		public string DbInfo { get; private set; }
		/// <summary>
		/// Text for the status bar, built from the grid's current item count, for example 25 items
		/// give "25 row(s)". ExecuteQuery raises the change after each select.
		/// </summary>
		public string GridRowCount { get { return String.Format("{0} row(s)", grid.Items.Count); } }

		public MainWindow()
		{
			InitializeComponent();
			// The window is its own binding source, so bindings to IsDbConnected, DbPath and
			// DbInfo resolve here; those are plain properties and need OnPropertyChanged calls.
			DataContext = this;

			string highlightFile = Path.Combine(Misc.ExeDirectory, "SqlHighlighting.xshd");

			// Highlighting is optional: without SqlHighlighting.xshd next to the executable, the
			// editor keeps its default look.
			if (File.Exists(highlightFile))
			{
				using (XmlTextReader reader = new XmlTextReader(highlightFile))
				{
					editor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
				}
			}

			// Settings.Upgrade runs only while MustUpgrade is true, and clearing and saving the
			// flag keeps it from running again on later starts.
			if (Properties.Settings.Default.MustUpgrade)
			{
				Properties.Settings.Default.Upgrade();
				Properties.Settings.Default.MustUpgrade = false;
				Properties.Settings.Default.Save();
			}

			// Columns are built by ExecuteQuery from each result's keys, so automatic generation
			// is turned off.
			grid.AutoGenerateColumns = false;
			grid.DataContext = this;

			DbOperations.DefaultHideException = true;
			DbOperations.DefaultRethrowException = true;

			// MaxSize is read from settings here and again before each Add in ExecuteQuery, so a
			// size changed in the menu applies to the next statement.
			sqlHistory = History<string>.Load(Path.Combine(Misc.UserDirectory, "Sql.hist"));
			sqlHistory.MaxSize = Properties.Settings.Default.HistorySize;
			sqlHistoryWalker = new HistoryWalker<string>(sqlHistory);

			editor.WordWrap = Properties.Settings.Default.EditorWordWrap;
			editor.ShowLineNumbers = Properties.Settings.Default.EditorShowLineNumbers;

			// Element 0 of GetCommandLineArgs is the executable itself, so more than one element
			// means a file argument was passed.
			if (Environment.GetCommandLineArgs().Length > 1)
			{
				// Builds a pattern that strips the executable path, quoted or not, from the raw
				// command line and captures everything after it. Working from the whole line keeps
				// a path with spaces in one piece even if it was passed unquoted. The executable path
				// is escaped with Regex.Escape. The capture needs at least three characters
				// and drops surrounding quotes and whitespace; for example,
				// `"C:\Apps\SdfBrowser.exe" "D:\my data\a.sdf"` yields `D:\my data\a.sdf`.
				string pattern = String.Format("^\\s*\"?{0}\"?\\s+\"?(\\S.+[^\\s\"])\"?\\s*$", Regex.Escape(Environment.GetCommandLineArgs()[0]));
				string path = RegexCaptures.ExtractOne(pattern, Environment.CommandLine, RegexOptions.IgnoreCase);

				if (File.Exists(path))
				{
					// The extension is lower-cased before comparison, so ".SDF" and ".Sdf-Auto"
					// are accepted too.
					if (Path.GetExtension(path).ToLower() == ".sdf")
					{
						// open data base
						OpenFile(path);
					}
					else if (Path.GetExtension(path).ToLower() == ".sdf-auto")
					{
						// open and do it automatically
						OpenAutoFile(path);
					}
					else
					{
						Alerts.Warning("Unknown file type: " + path);
					}
				}
				else
				{
					Alerts.Warning("File not found: " + path);
				}
			}
			// Check marks show whether the association currently points at this executable, not
			// merely whether one exists.
			defaultSdfViewer.IsChecked = fileAssociation.ExistsOwn();
			defaultSdfAutoViewer.IsChecked = fileAssociationAuto.ExistsOwn();
			// TextEntered opens the completion popup and TextEntering commits the selected item;
			// both share the completionWindow field.
			editor.TextArea.TextEntering += new TextCompositionEventHandler(editor_TextArea_TextEntering);
			editor.TextArea.TextEntered += new TextCompositionEventHandler(editor_TextArea_TextEntered);
		}

		/// <summary>
		/// Raises PropertyChanged by hand for the bound properties, since they don't notify on
		/// their own.
		/// </summary>
		void OnPropertyChanged(string info)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(info));
		}

		private void about_Click(object sender, RoutedEventArgs e)
		{
			AboutBox ab = new AboutBox();
			ab.ShowDialog();
			ab.Dispose();
		}

		void tables_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void openCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog
			{
				CheckFileExists = true,
				CheckPathExists = true,
				DefaultExt = ".sdf",
				Filter = "SqlServer Compact files|*.sdf"
			};

			if (ofd.ShowDialog() == true)
			{
				// Closing the old connection and clearing the table list here means the list is
				// empty even if OpenFile then refuses the new file, for example because of its
				// version.
				if(IsDbConnected)
				{
					db.Disconnect();
					tables.ItemsSource = null;
					sqlGen = null;
				}
				OpenFile(ofd.FileName);
			}
		}

		/// <summary>
		/// Opens path with optional password pass. GetVersion's result decides the case: empty
		/// stops with an error, "3.0" is offered to the bundled older executable, and anything but
		/// "3.5" or "4.0" is refused. It then loops: each pass builds a new db and sqlGen and
		/// reloads the table list. When that throws, the user is asked for a password and the loop
		/// tries again. Cancelling the password dialog returns.
		/// </summary>
		void OpenFile(string path, string pass = "")
		{
			// check file version
			string ver = DbOperationsSqlSCe.GetVersion(path);
			if (String.IsNullOrEmpty(ver))
			{
				MessageBox.Error("{0} is not accessbile, corrupt or not an SqlServer Compact file", path);
				return;
			}

			// offer to user open Ver 3.0 db with old version of SdfBrowser
			if (ver == "3.0")
			{
				// Declining returns at once. If starting the other executable throws, the error is
				// shown and control falls through to the check below, which then refuses "3.0".
				if (!MessageBox.Ask("This version of SdfBrowser can handle \"SqlServer Compact 3.5 or 4.0\" databases only.\r\nDo you want to open this \"{0}\" database with an older version of SdfBrowser?", path))
					return;
				try
				{
					Process.Start(Path.Combine(Misc.ExeDirectory, "v3.0", "SdfBrowser.exe"), path);
					return;
				}
				catch (Exception ex)
				{
					MessageBox.Error(ex);
				}
			}

			// behave only on 3.5,4.0 databases
			if (ver != "3.5" && ver != "4.0")
			{
				MessageBox.Error("This version of SdfBrowser can handle \"SqlServer Compact 3.5 or 4.0\" databases only.\r\nThe database you try to open is marked as \"{0}\", if it is an older version you may want to upgrade it", ver);
				return;
			}

			do
			{
				try
				{
					// A previous connection, even one to the same file from a failed attempt, is
					// closed before db is replaced.
					if (db != null && db.IsConnected)
					{
						db.Disconnect();
					}

					db = new DbOperationsSqlSCe(DbOperationsSqlSCe.BuildConnectionString(path, pass));
					sqlGen = new SqlGenerator(db);
					DbPath = path;
					// Size is reported in units of 1048576 bytes, so a 3145728-byte file shows
					// "Size: 3.00MB".
					DbInfo = String.Format("Ver: {0}  Size: {1:0.00}MB", ver, new FileInfo(path).Length / 1048576.0);
					OnPropertyChanged("IsDbConnected");
					OnPropertyChanged("DbPath");
					OnPropertyChanged("DbInfo");
					// Selecting index 0 gives the generate commands a table to work on as soon as
					// the file is open.
					tables.ItemsSource = sqlGen.TableNames;
					if (tables.Items.Count > 0)
					{
						tables.SelectedIndex = 0;
					}
				}
				catch (Exception e)
				{
					// A wrong-password error is recognised by the start of its message and is not
					// shown as a general error. Any other error is shown, and the password prompt
					// follows in both cases.
					if (!e.Message.StartsWith("The specified password does not match the database password"))
					{
						MessageBox.Error(@"Can not open database {0}, error: {1}", path, e.Message);
					}

					// The first attempt uses the empty default password, so "Invalid password"
					// appears only after a typed password was rejected.
					if (!String.IsNullOrEmpty(pass))
					{
						MessageBox.Error("Invalid password");
					}

					var pd = new GetPassword();

					if (pd.ShowDialog() == true)
					{
						pass = pd.Password;
					}
					else
					{
						MessageBox.Error("Could not open the database without a valid password");
						return;
					}
				}
			}
			while (!IsDbConnected);
		}

		/// <summary>
		/// Runs an .sdf-auto file: it loads and checks the description, opens its database with the
		/// stored password (null becomes empty) and performs one action. The window closes unless
		/// KeepOpen is set. If the database could not be opened, it returns early and the window
		/// stays open.
		/// </summary>
		void OpenAutoFile(string path)
		{
			SdfAuto sa = new SdfAuto(path);
			if (!sa.Load())
			{
				MessageBox.Error(sa.Message);
				return;
			}
			if (!sa.IsConsistent)
			{
				MessageBox.Error("Inconsistent data");
				return;
			}

			OpenFile(sa.Sdf, sa.Password ?? "");
			if (!IsDbConnected)
				return;

			switch (sa.Action)
			{
				case SdfAuto.ActionType.Compact:
					// Compaction works on the closed file, so the connection is dropped first and
					// restored afterwards through the same connection string.
					db.Disconnect();
					DbOperationsSqlSCe.CompactDB(db.ConnectionString);
					db.Reconnect();
					break;
				case SdfAuto.ActionType.Ddl:
					try
					{
						using (StreamWriter sw = new StreamWriter(sa.Output))
							sw.Write(sqlGen.Create);
					}
					catch (Exception e)
					{
						MessageBox.Error(e);
					}
					break;
				case SdfAuto.ActionType.Dump:
					DumpDb(sa.Output);
					break;
				case SdfAuto.ActionType.Execute:
					editor.Text = sa.Query;
					ExecuteQuery();
					break;
				case SdfAuto.ActionType.Export:
					// ExportData reads the grid, not the database, so the query has to run first
					// to fill the grid's columns and items.
					editor.Text = sa.Query;
					ExecuteQuery();
					ExportData(sa.Output);
					break;
			}
			if (!sa.KeepOpen)
				Close();
		}

		private void execQuery_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (db == null || !db.IsConnected)
			{
				MessageBox.Warning("No database open");
				return;
			}

			ExecuteQuery();
		}

		/// <summary>
		/// Splits the editor text on ';', trims each piece, drops blank ones and runs them in
		/// order. Statements starting with "select " in any case fill the grid, and all others go
		/// to db.Execute. Example: "insert into t values(1); select * from t;" runs the insert,
		/// fills the grid from the select, then reports "1 line(s) affected" if Execute returned 1.
		/// </summary>
		void ExecuteQuery()
		{
			if (editor.Text.Length == 0)
			{
				MessageBox.Warning("Nothing to execute");
				return;
			}

			string[] cmds = editor.Text.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
			var qq = from q in cmds
					 where !String.IsNullOrEmpty(q.Trim())
					 select q.Trim();

			List<string> queryCommands = qq.ToList();
			int selectCount = queryCommands.Where(q => q.ToLower().StartsWith("select ")).Count();

			// The grid holds one result set, so a run with two or more selects is refused before
			// any statement executes.
			if (selectCount > 1)
			{
				MessageBox.Warning("Multiple select statements not supported");
				return;
			}

			bool ddlExecuted = false;
			try
			{
				// The grid is cleared before the loop, so a run without a select leaves it empty.
				grid.Columns.Clear();
				grid.ItemsSource = null;
				StringBuilder sb = new StringBuilder();

				foreach (string cmd in queryCommands)
				{
					if (cmd.ToLower().StartsWith("select "))
					{
						var data = db.QueryMatrix(cmd);

						if (data.Count > 0)
						{
							// Columns come from the first row's keys. A key "Id" gets the binding
							// "[Id]", which reads the row through its indexer.
							foreach (string column in data[0].Keys)
							{
								DataGridTextColumn tbc = new DataGridTextColumn
								{
									Header = column,
									Binding = new System.Windows.Data.Binding("[" + column + "]")
								};

								grid.Columns.Add(tbc);
							}
							grid.ItemsSource = data;
						}
						else
						{
							// An empty result shows a single header-only column as a visible "No
							// items found" marker.
							grid.Columns.Add(new DataGridTextColumn { Header = " No items found    " });
							grid.ItemsSource = null;
						}
						OnPropertyChanged("GridRowCount");
					}
					else
					{
						var ec = db.Execute(cmd);

						// Only statements starting with CREATE, DROP or ALTER mark the schema as
						// changed; only UPDATE, DELETE and INSERT contribute an affected-lines
						// line.
						if(cmd.ToLower().StartsWith("create ") || cmd.ToLower().StartsWith("drop ") || cmd.ToLower().StartsWith("alter "))
						{
							ddlExecuted = true;
						}
						else if (cmd.ToLower().StartsWith("update ") || cmd.ToLower().StartsWith("delete ") || cmd.ToLower().StartsWith("insert "))
						{
							sb.AppendFormat("{0} line(s) affected{1}", ec, Environment.NewLine);
						}
					}

					sqlHistory.MaxSize = Properties.Settings.Default.HistorySize;
					// Each statement is recorded after it ran. An exception leaves the loop, so
					// later statements are neither executed nor recorded.
					sqlHistory.Add(cmd);
				}

				if (ddlExecuted)
				{
					// After DDL the generator reloads its table list, and the list box gets the
					// new one.
					sqlGen.Refresh();
					tables.ItemsSource = null;	// amint rikaztuk a listbox itemssource bindje frissitodik (ido kell a teljes mukodeshez)
					tables.ItemsSource = sqlGen.TableNames;
					if (tables.Items.Count > 0)
					{
						tables.SelectedIndex = 0;
					}
				}

				// The affected-lines summary takes priority. "Command executed" appears only when
				// nothing was counted and no select ran, because a select already shows its result
				// in the grid.
				if (sb.Length > 0)
				{
					MessageBox.Info(sb.ToString());
				}
				else if (selectCount == 0)
				{
					MessageBox.Info("Command executed");
				}
			}
			catch (Exception e)
			{
				MessageBox.Error(e);
			}
		}

		private void execQuery_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// The command is enabled only with non-empty editor text and an open connection.
			e.CanExecute = editor != null && !String.IsNullOrEmpty(editor.Text) && IsDbConnected;
		}

		private void generateSelect_Click(object sender, RoutedEventArgs e)
		{
			if (tables.SelectedItem != null)
			{
				// The table list is filled only after a database is opened, so a selected item
				// means sqlGen was already set.
				editor.Text = sqlGen.Select(tables.SelectedItem.ToString());
			}
		}

		private void generateInsert_Click(object sender, RoutedEventArgs e)
		{
			if (tables.SelectedItem != null)
			{
				editor.Text = sqlGen.Insert(tables.SelectedItem.ToString(), true);
			}
		}

		private void generateUpdate_Click(object sender, RoutedEventArgs e)
		{
			if (tables.SelectedItem != null)
			{
				editor.Text = sqlGen.Update(tables.SelectedItem.ToString(), true);
			}
		}

		private void generateDelete_Click(object sender, RoutedEventArgs e)
		{
			if (tables.SelectedItem != null)
			{
				editor.Text = sqlGen.Delete(tables.SelectedItem.ToString(), true);
			}
		}

		private void generateDDL_Click(object sender, RoutedEventArgs e)
		{
			if (db == null || !db.IsConnected)
			{
				MessageBox.Warning("No database open");
				return;
			}

			// The DDL viewer is modeless and owned by this window, titled with the database path.
			var tv = new TextViewer(sqlGen.Create) { Title = DbPath, Owner = this };
			tv.Show();
		}

		private void generateDump_Click(object sender, RoutedEventArgs e)
		{
			if (db == null || !db.IsConnected)
			{
				MessageBox.Warning("No database open");
				return;
			}

			var sfd = new SaveFileDialog
			{
				AddExtension = true,
				CheckPathExists = true,
				DefaultExt = ".zip",
				FileName = String.Format("{0}_{1}", Path.GetFileNameWithoutExtension(DbPath), DateTime.Now.ToString("yyyyMMddHHmmss")),
				Filter = "Zip archive|*.zip",
				OverwritePrompt = true,
				ValidateNames = true
			};

			if (!sfd.ShowDialog().GetValueOrDefault())
				return;

			if (DumpDb(sfd.FileName))
			{
				MessageBox.Info("Dump '{0}' created", sfd.FileName);
			}
		}

		/// <summary>
		/// Writes every table listed in information_schema.tables to its own XML file in a fresh
		/// temp folder, zips those files into path and deletes the folder. On any exception it
		/// shows "Dump failed" and returns false; otherwise it returns true.
		/// </summary>
		bool DumpDb(string path)
		{
			try
			{
				string tempDir = String.Format("{0}{1}{2}", Path.GetTempPath(), Path.DirectorySeparatorChar, Path.GetRandomFileName());
				// A random folder name rarely exists already, but if it does it is removed so only
				// this dump's files get zipped.
				if (Directory.Exists(tempDir))
					Directory.Delete(tempDir, true);
				Directory.CreateDirectory(tempDir);

				// each table will be dumped in separated xml
				XmlWriterSettings xws = new XmlWriterSettings
				{
					Indent = true,
					IndentChars = "    ",
					Encoding = Encoding.UTF8,
					ConformanceLevel = ConformanceLevel.Document
				};

				foreach (var table in db.QueryColumn<string>("select table_name from information_schema.tables"))
				{
					// Column names are fetched in ordinal order, so each row's child elements
					// follow the table's column order. Single quotes in the table name are doubled
					// for the string literal.
					var columns = db.QueryColumn(String.Format("select COLUMN_NAME from information_schema.columns where TABLE_NAME='{0}' order by ORDINAL_POSITION", table.Replace("'", "''")));
					using (StreamWriter sw = new StreamWriter(String.Format("{0}{1}{2}.xml", tempDir, Path.DirectorySeparatorChar, table)))
					using (XmlWriter xw = XmlWriter.Create(sw, xws))
					{
						xw.WriteStartDocument();
						// Layout: a root element named after the table, one row element per
						// record, and one child element per column holding row[col].
						xw.WriteStartElement(table);
						// A ']' in the table name is doubled so the bracketed identifier stays
						// intact.
						foreach (var row in db.Query("select * from [" + table.Replace("]", "]]") + "]"))
						{
							xw.WriteStartElement("row");
							foreach (string col in columns)
							{
								xw.WriteElementString(col, row[col]);
							}
							xw.WriteEndElement();
						}
						xw.WriteEndElement();
						xw.Flush();
					}
				}

				// now the zip
				using (ZipOutputStream zos = new ZipOutputStream(File.Create(path)))
				{
					// Level 9 is the highest compression level the zip stream offers.
					zos.SetLevel(9);
					zos.SetComment(String.Format("Database dump created by SdfBrowser v{0} on {1}", Misc.AppVersion, DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss")));
					byte[] buffer = new byte[4096];
					foreach(var f in Directory.GetFiles(tempDir, "*.xml"))
					{
						// Entries use the bare file name, so the archive is flat and holds one
						// table.xml per table, each stamped with the file's write time.
						ZipEntry ze = new ZipEntry(Path.GetFileName(f)) { DateTime = File.GetLastWriteTime(f) };
						zos.PutNextEntry(ze);
						using (FileStream fs = File.OpenRead(f))
						{
							int sourceBytes;
							do
							{
								// The final Read returns 0 and writing 0 bytes adds nothing, so
								// the loop needs no separate end check.
								sourceBytes = fs.Read(buffer, 0, buffer.Length);
								zos.Write(buffer, 0, sourceBytes);
							} while (sourceBytes > 0);
						}
					}
					// Finish writes the zip's central directory; the archive is incomplete without
					// it.
					zos.Finish();
					zos.Close();
				}
				Directory.Delete(tempDir, true);
				return true;
			}
			catch (Exception e)
			{
				MessageBox.Error("Dump failed: " + e.Message);
				return false;
			}
		}

		private void databaseInfo_Click(object sender, RoutedEventArgs e)
		{
			if (db == null || !db.IsConnected)
			{
				MessageBox.Warning("No database open");
				return;
			}

			// Shows column metadata (type, default, length, nullability) for every table, sorted
			// by table and then column position.
			var di = new GridViewer(db.QueryMatrix("select table_name, column_name, data_type, column_default, character_maximum_length, is_nullable from information_schema.columns order by table_name, ordinal_position")) { Owner = this, Title = DbPath };
			di.Show();
		}

		private void exportSelected_Click(object sender, RoutedEventArgs e)
		{
			if (db == null || !db.IsConnected)
			{
				MessageBox.Warning("No database open");
				return;
			}

			if (grid.Items.Count == 0)
			{
				MessageBox.Warning("No data in grid to export");
				return;
			}

			var sfd = new SaveFileDialog
			{
				AddExtension = true,
				CheckPathExists = true,
				DefaultExt = ".csv",
				Filter = "CSV files|*.csv",
				OverwritePrompt = true,
				ValidateNames = true
			};

			if (!sfd.ShowDialog().GetValueOrDefault())
				return;

			if (ExportData(sfd.FileName))
			{
				MessageBox.Info("Done");
			}
		}

		/// <summary>
		/// Writes the grid as separator-delimited text to path: one header line from the column
		/// headers, then one line per grid item from its dictionary values. The separator comes
		/// from settings, and the last character of each line is removed to drop the trailing
		/// separator. Values are written in the dictionary's enumeration order, not looked up by
		/// header. Returns false after showing any exception.
		/// </summary>
		private bool ExportData(string path)
		{
			try
			{
				using (StreamWriter sw = new StreamWriter(path))
				{
					var sb = new StringBuilder();
					foreach (DataGridColumn dgc in grid.Columns)
					{
						sb.AppendFormat("{0}{1}", dgc.Header, Properties.Settings.Default.ExportSeparator);
					}
					sb.Remove(sb.Length - 1, 1);
					sw.WriteLine(sb.ToString());
					foreach (var row in grid.Items)
					{
						sb.Remove(0, sb.Length);
						foreach (string val in ((Dictionary<string, string>)row).Values)
						{
							sb.AppendFormat("{0}{1}", val, Properties.Settings.Default.ExportSeparator);
						}
						sb.Remove(sb.Length - 1, 1);
						sw.WriteLine(sb.ToString());
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Error(ex);
				return false;
			}
		}

		private void compactCurrent_Click(object sender, RoutedEventArgs e)
		{
			if (db == null || !db.IsConnected)
			{
				MessageBox.Warning("No database open");
				return;
			}

			// Compaction needs the file closed. Reconnect runs whether or not CompactDB succeeded,
			// so the window keeps its connection.
			db.Disconnect();

			if (DbOperationsSqlSCe.CompactDB(db.ConnectionString))
			{
				MessageBox.Info("Database compacted successfully");
			}

			db.Reconnect();
		}

		private void print_Click(object sender, RoutedEventArgs e)
		{
			DaPrintDocument doc = new DaPrintDocument();

			// The print data is copied into a DataTable with one column per grid header, which the
			// report document accepts through AddData.
			DataTable printTable = new DataTable("printTable");
			// generating columns
			foreach (DataGridColumn dgc in grid.Columns)
			{
				printTable.Columns.Add(new DataColumn(dgc.Header.ToString()));
			}

			// generating rows
			foreach (Dictionary<string, string> row in grid.Items)
			{
				List<string> editedRow = new List<string>();
				// Values are looked up by header, so each printed row follows the grid's column
				// order.
				editedRow.AddRange(grid.Columns.Select(col => row[col.Header.ToString()]));
				printTable.Rows.Add(editedRow.ToArray());
			}

			doc.AddData(printTable);

			string location = Path.Combine(Misc.ExeDirectory, "print.xml");
			// The report layout is read from print.xml next to the executable.
			doc.setXML(location);

			System.Windows.Forms.PrintPreviewDialog ppd = new System.Windows.Forms.PrintPreviewDialog { Document = doc };
			ppd.PrintPreviewControl.Zoom = 1;
			ppd.ShowDialog(); 
		}

		private void exit_Click(object sender, RoutedEventArgs e)
		{
			if (db != null && db.IsConnected)
			{
				db.Disconnect();
			}
			Close();
		}

		private void createDb35_Click(object sender, RoutedEventArgs e)
		{
			CreateDB("3.5");
		}

		private void createDb40_Click(object sender, RoutedEventArgs e)
		{
			CreateDB("4.0");
		}

		private void CreateDB(string ver)
		{
			var sfd = new SaveFileDialog
			{
				AddExtension = true,
				CheckPathExists = true,
				DefaultExt = ".sdf",
				Filter = "SqlServer Compact files|*.sdf",
				OverwritePrompt = true,
				ValidateNames = true
			};

			if (!sfd.ShowDialog().GetValueOrDefault())
				return;

			// delet a given db file first (by user confirmed)
			if (File.Exists(sfd.FileName))
				File.Delete(sfd.FileName);

			// The new file gets an empty password, since BuildConnectionString is called with the
			// path only.
			if (DbOperationsSqlSCe.CreateDB(DbOperationsSqlSCe.BuildConnectionString(sfd.FileName), ver))
			{
				if (MessageBox.Ask("{0} created, open it now?", sfd.FileName))
					OpenFile(sfd.FileName);
			}
		}

		/// <summary>
		/// Upgrades a chosen file to version ver after confirmation. Versions are compared as
		/// System.Version: a "3.5" file with ver "4.0" passes, because 3.5 &lt; 4.0. Equal or newer
		/// files are refused, and a result that doesn't parse as a version gives "Unrecognized
		/// format".
		/// </summary>
		private static void UpgradeDB(string ver)
		{
			var ofd = new OpenFileDialog
			{
				CheckFileExists = true,
				CheckPathExists = true,
				DefaultExt = ".sdf",
				Filter = "SqlServer Compact files|*.sdf"
			};

			if (!ofd.ShowDialog().GetValueOrDefault() || !MessageBox.Ask("Are you sure you want to upgrade {0} to version {1}", ofd.FileName, ver))
				return;

			// check current version
			Version iver;

			if (!Version.TryParse(DbOperationsSqlSCe.GetVersion(ofd.FileName), out iver))
			{
				MessageBox.Error("Unrecognized format: " + ofd.FileName);
				return;
			}

			if (iver >= Version.Parse(ver))
			{
				MessageBox.Error("The current version of {0} is {1}, can not upgrade to {2}", ofd.FileName, iver, ver);
				return;
			}

			if (DbOperationsSqlSCe.UpgradeDB(DbOperationsSqlSCe.BuildConnectionString(ofd.FileName), ver))
			{
				MessageBox.Info("Successfully upgraded");
			}
		}

		private void upgradeDb35_Click(object sender, RoutedEventArgs e)
		{
			UpgradeDB("3.5");
		}

		private void upgradeDb40_Click(object sender, RoutedEventArgs e)
		{
			UpgradeDB("4.0");
		}

		private void tables_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			QuickSelect();
		}

		void QuickSelect()
		{
			if (tables.SelectedItem != null)
			{
				// The generated select is limited by the argument 10 and runs immediately, for a
				// quick look at the table.
				editor.Text = sqlGen.Select(tables.SelectedItem.ToString(), 10);
				ExecuteQuery();
			}
		}

		private void Window_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Only the first dropped file that exists and reports a version is opened; the
				// others are ignored.
				foreach (string fn in (string[])e.Data.GetData(DataFormats.FileDrop))
				{
					if (File.Exists(fn) && !String.IsNullOrEmpty(DbOperationsSqlSCe.GetVersion(fn)))
					{
						OpenFile(fn);
						return;
					}
				}
			}
			MessageBox.Warning("No suitable file found");
		}

		private void statusBarPath_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Starting a directory path opens it in the shell's file browser.
				if (DbPath != null)
					Process.Start(Path.GetDirectoryName(DbPath));
			}
			catch (Exception ex)
			{
				MessageBox.Error(ex);
			}
		}

		private void compact_Click(object sender, RoutedEventArgs e)
		{
			var ofd = new OpenFileDialog
			{
				CheckFileExists = true,
				CheckPathExists = true,
				DefaultExt = ".sdf",
				Filter = "SqlServer Compact files|*.sdf"
			};

			if (!ofd.ShowDialog().GetValueOrDefault() || !MessageBox.Ask("Are you sure you want to compact {0}", ofd.FileName))
				return;
			if (DbOperationsSqlSCe.CompactDB(DbOperationsSqlSCe.BuildConnectionString(ofd.FileName)))
			{
				MessageBox.Info("Successfully compacted");
			}
		}

		private void repair_Click(object sender, RoutedEventArgs e)
		{
			var ofd = new OpenFileDialog
			{
				CheckFileExists = true,
				CheckPathExists = true,
				DefaultExt = ".sdf",
				Filter = "SqlServer Compact files|*.sdf"
			};

			if (!ofd.ShowDialog().GetValueOrDefault() || !MessageBox.Ask("Are you sure you want to repair {0}", ofd.FileName))
				return;
			if (DbOperationsSqlSCe.RepairDB(DbOperationsSqlSCe.BuildConnectionString(ofd.FileName)))
			{
				MessageBox.Info("Successfully repaired");
			}
		}

		/// <summary>
		/// Sets, changes or clears a file's password by compacting it into a temporary file under
		/// the new password, then replacing the original. The message word follows from the inputs:
		/// an empty old password gives "set", an empty new one gives "cleared", anything else gives
		/// "changed".
		/// </summary>
		private void setPassword_Click(object sender, RoutedEventArgs e)
		{
			var ofd = new OpenFileDialog
			{
				CheckFileExists = true,
				CheckPathExists = true,
				DefaultExt = ".sdf",
				Filter = "SqlServer Compact files|*.sdf"
			};

			if (!ofd.ShowDialog().GetValueOrDefault())
				return;

			SetPassword sp = new SetPassword();

			if (!sp.ShowDialog().GetValueOrDefault())
				return;

			string s;

			if (sp.OldPassword.Length == 0)
				s = "set";
			else
			{
				if (sp.NewPassword.Length == 0)
					s = "cleared";
				else
					s = "changed";
			}

			string temp = Path.GetTempFileName();

			if (DbOperationsSqlSCe.CompactDB(DbOperationsSqlSCe.BuildConnectionString(ofd.FileName, sp.OldPassword), DbOperationsSqlSCe.BuildConnectionString(temp, sp.NewPassword)))
			{
				// The original is deleted only after compaction into the temp file succeeded, and
				// the temp file then takes its name.
				File.Delete(ofd.FileName);
				File.Move(temp, ofd.FileName);
				MessageBox.Info(String.Format("Successfully {0} password", s));
			}
		}

		private void defaultSdfViewer_Click(object sender, RoutedEventArgs e)
		{
			Associate(fileAssociation, defaultSdfViewer);
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (db != null && db.IsConnected)
			{
				db.Disconnect();
			}
			// History is written here, so statements run in this session are kept for the next
			// start.
			sqlHistory.Save();

			Properties.Settings.Default.EditorWordWrap = editor.WordWrap;
			Properties.Settings.Default.EditorShowLineNumbers = editor.ShowLineNumbers;
			Properties.Settings.Default.Save();
		}

		private void tables_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				QuickSelect();
				e.Handled = true;
			}
		}

		void editor_TextArea_TextEntered(object sender, TextCompositionEventArgs e)
		{
			// Typing a space opens the popup only when autocompletion is on in settings, a
			// database is open and the generator has at least one completion item.
			if (e.Text == " " && Properties.Settings.Default.EditorUseAutocomplete && sqlGen != null && sqlGen.Completion.Count > 0)
			{
				completionWindow = new CompletionWindow(editor.TextArea);
				IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
				foreach (var c in sqlGen.Completion)
				{
					data.Add(c);
				}
				completionWindow.Show();
				// Resetting the field on close stops TextEntering from sending keystrokes to a
				// closed window.
				completionWindow.Closed += delegate { completionWindow = null; };

				completionWindow.SizeChanged += delegate
				{
					// When filtering leaves no matching items, the list shrinks and this closes
					// the popup.
					if (completionWindow.CompletionList.ListBox.Items.Count == 0)
						completionWindow.Close();
				};
			}
		}

		void editor_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
		{
			if (e.Text.Length > 0 && completionWindow != null)
			{
				if (!Char.IsLetterOrDigit(e.Text[0]))
				{
					// Whenever a non-letter is typed while the completion window is open,
					// insert the currently selected element.
					completionWindow.CompletionList.RequestInsertion(e);
				}
			}
		}

		private void newQuery_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			editor.Text = "";
			editor.Focus();
		}

		private void historyPrev_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// If the history entry equals the editor text, the walker steps once more. So when the
			// editor still shows the statement just run and that statement is the newest entry,
			// one press shows the one before it.
			if (!sqlHistoryWalker.MoveToOlder())
				return;
			if (editor.Text == sqlHistoryWalker.Current)
				sqlHistoryWalker.MoveToOlder();
			editor.Text = sqlHistoryWalker.Current;
		}

		private void historyList_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (sqlHistory.Size == 0)
			{
				Alerts.Warning("History is empty");
				return;
			}
			ViewHistory vh = new ViewHistory(sqlHistory);
			vh.ShowDialog();
			if (!String.IsNullOrEmpty(vh.Selected))
				editor.Text = vh.Selected;
		}

		private void historyNext_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Moves one entry forward; at the newest entry nothing changes.
			if (sqlHistoryWalker.MoveToNewer())
				editor.Text = sqlHistoryWalker.Current;
		}

		private void historyPrev_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = sqlHistoryWalker != null && !sqlHistoryWalker.CurrentIsTheOldest;
			e.Handled = true;
		}

		private void historyList_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = sqlHistory != null && sqlHistory.Size > 0;
			e.Handled = true;
		}

		private void historyNext_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = sqlHistoryWalker != null && !sqlHistoryWalker.CurrentIsTheNewest;
			e.Handled = true;
		}

		/// <summary>
		/// The menu item passes focus to the text box it contains, so the size can be typed right
		/// away.
		/// </summary>
		private void historySize_GotFocus(object sender, RoutedEventArgs e)
		{
			historySizeEdit.Focus();
		}

		private void MenuItem_SubmenuClosed(object sender, RoutedEventArgs e)
		{
			// Validation errors from the two setting boxes are shown when their submenu closes;
			// the first error's content is shown as a string.
			if (Validation.GetErrors(historySizeEdit).Count > 0)
				Alerts.Error((string)Validation.GetErrors(historySizeEdit)[0].ErrorContent);
			if (Validation.GetErrors(exportSeparatorEdit).Count > 0)
				Alerts.Error((string)Validation.GetErrors(exportSeparatorEdit)[0].ErrorContent);
		}

		private void exportSeparator_GotFocus(object sender, RoutedEventArgs e)
		{
			exportSeparatorEdit.Focus();
		}

		private void editSdfAuto_Click(object sender, RoutedEventArgs e)
		{
			SdfAutoEditor sae = new SdfAutoEditor();
			sae.ShowDialog();
		}

		private void docu_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Process.Start(Properties.Settings.Default.DocuUrl);
			}
			catch (Exception ex)
			{
				Alerts.Error(ex);
			}
		}

		private void openNewWindow_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Process.Start(Misc.ExePath);
			}
			catch (Exception ex)
			{
				Alerts.Error(ex);
			}
		}

		private void defaultSdfAutoViewer_Click(object sender, RoutedEventArgs e)
		{
		    Associate(fileAssociationAuto, defaultSdfAutoViewer);
		}

		/// <summary>
		/// Reads menu.IsChecked as the requested state: checked asks to register fa, unchecked asks
		/// to remove it. RegistrySetter.exe is run with "add", "force" or "rem" plus the extension,
		/// and the call waits up to 180000 ms, which is 3 minutes. "force" is used only after the
		/// user agrees to replace another program's association. The finally block resets the check
		/// mark from ExistsOwn, so a declined, failed or unneeded change shows the real state.
		/// </summary>
		void Associate(FileAssociation fa, MenuItem menu)
        {
			string pathToRegSetter = Path.Combine(Misc.ExeDirectory, "RegistrySetter.exe");

			if (!File.Exists(pathToRegSetter))
			{
				Alerts.Error("RegistrySetter is missing, reinstall");
				return;
			}

			try
			{
				bool isOwn = fa.ExistsOwn();
				string cmd;
				if (menu.IsChecked)
				{
					// Already registered to this executable, so there is nothing to add.
					if (isOwn)
						return;
					cmd = "add";
					if (fa.ExistsAny())
					{
						if (Alerts.Ask("Other application is registered, do you really want to change the association?"))
						{
							cmd = "force";
						}
						else
						{
							return;
						}
					}
				}
				else
				{
					if (!isOwn)
						return;
					cmd = "rem";
				}

				Process regsetter = Process.Start(pathToRegSetter, String.Format("{0} {1}", cmd, fa.Extension));
				// Process.Start may return null when no new process was started; that is turned
				// into an exception so the catch reports it.
				if (regsetter == null)
					throw new InvalidOperationException("No process was started");
				regsetter.WaitForExit(180000);
			}
			catch (Exception ex)
			{
				Alerts.Error(ex);
			}
			finally
			{
				menu.IsChecked = fa.ExistsOwn();
			}
		}
	}
}
