/*
 * Runs SQL Server work for a script-applying tool over one connection held in _conn, opened only
 * when needed. The work covers checking that a database exists, running numbered SQL scripts from
 * embedded resources or from a folder on disk, calling stored procedures for validation, schema
 * version, backup and restore, and switching the target database. Each public method first calls
 * connectDB, which reuses an open connection or builds a new one from the stored server, database
 * and credentials. Script text flows from loadFile or loadFileSystem into execSqlFile, and
 * procedure calls go through execStoredProc or execStoredProcWithResult. Failures are logged
 * through Logger and returned as false, null or 0 instead of thrown.
 */
using SaciLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ScriptApplier.Database
{
    public class SQLProvider
    {
        /// <summary>
        /// Shared by every method. connectDB replaces it whenever it is null or not open, and some
        /// methods close it while others leave it open, so later calls may reopen it.
        /// </summary>
        private SqlConnection _conn;
        private string _server;
        private string _user;
        private string _password;
        /// <summary>
        /// Used as the Initial Catalog the next time connectDB builds a connection; it changes
        /// after construction only through changeDB.
        /// </summary>
        private string _dataBase;

        public SQLProvider(string server, string user, string password, string dataBase)
        {
            _server = server;
            _user = user;
            _password = password;
            _dataBase = dataBase;
        }

        /// <summary>
        /// Counts rows in sys.databases whose name matches, passing the name as a parameter. It
        /// returns false both when the database is absent and when no connection could be opened,
        /// so callers cannot tell the two cases apart.
        /// </summary>
        public Boolean existsDB(String dbName)
        {
            Int32 cont = 0;

            String query = "SELECT COUNT(1) AS DB FROM sys.databases WHERE name = @dbName";

            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }

            SqlCommand command = new SqlCommand(query, this._conn);
            command.CommandType = CommandType.Text;
            command.CommandTimeout = 0;
            // A null name is sent as DBNull, so the WHERE clause matches no row and the count
            // stays 0.
            command.Parameters.AddWithValue("@dbName", (object)dbName ?? DBNull.Value);
            SqlDataReader sqlReader = command.ExecuteReader();

            // COUNT always yields one row, and the loop keeps the last value read; for example, 1
            // when the database exists gives true.
            if (sqlReader.HasRows)
            {
                while (sqlReader.Read())
                {
                    cont = sqlReader.GetInt32(0);
                }
            }
            // Closing here means the next call on this object reopens through connectDB.
            this._conn.Close();

            return (cont >= 1);
        }

        public Boolean execMultipleSqlFile(String directory)
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }

            Int32 cont = getCountSqlFile(directory);
            // Scripts must be named 1..N with no gaps, because the count of matching resources
            // sets the upper bound. For example, three resources under "v2" run v2.1.sql, v2.2.sql
            // and v2.3.sql in that order. A failing script is logged and stops the run, so the
            // scripts after it, which may rest on it, are not run.
            for (Int32 i = 1; i <= cont; i++)
            {
                // The name is relative to the ScriptsSQL folder, and loadFile adds the assembly
                // name and folder in front; for example, "v2" with i = 2 resolves to the resource
                // ending in ScriptsSQL.v2.2.sql.
                String file = String.Format("{0}.{1}.sql", directory, i);
                if (!execSqlFile(file))
                {
                    this._conn.Close();
                    return false;
                }
            }

            // The connection is closed once the scripts have run. execSimpleSqlFile, by contrast,
            // leaves it open.
            this._conn.Close();
            return true;
        }

        /// <summary>
        /// Disk counterpart of execMultipleSqlFile: it counts the .sql files directly inside
        /// directory, leaving out subfolders, and runs 1.sql up to N.sql in order. It stops at the
        /// first failure.
        /// </summary>
        public Boolean execMultipleSqlFileSystem(String directory)
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }

            // Every .sql file counts toward the highest number run, whatever its name; for
            // example, three files in the folder lead to 1.sql, 2.sql and 3.sql being run.
            Int32 cont = Directory.GetFiles(directory, "*.sql", SearchOption.TopDirectoryOnly).Length;
            for (Int32 i = 1; i <= cont; i++)
            {
                String file = Path.Combine(directory, i + ".sql");
                // Passing true for isFS makes execSqlFile read the script from disk through
                // loadFileSystem instead of from resources.
                if (!execSqlFile(file, false, true))
                {
                    this._conn.Close();
                    return false;
                }
            }

            this._conn.Close();
            return true;
        }

        /// <summary>
        /// Runs one embedded script, taken from FixedSQL when isFix is set and otherwise from
        /// ScriptsSQL. The name is directory and filename joined by a dot; for example, "v2" and
        /// "CreateDataBase.sql" give v2.CreateDataBase.sql.
        /// </summary>
        public Boolean execSimpleSqlFile(String directory, String filename, Boolean isFix = false)
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }

            String file = String.Format("{0}.{1}", directory, filename);
            return execSqlFile(file, isFix);
        }

        /// <summary>
        /// Closes the shared connection. It relies on an earlier call having created _conn, because
        /// only connectDB assigns it.
        /// </summary>
        public void closeDB()
        {
            this._conn.Close();
        }

        /// <summary>
        /// Retargets later calls to another database. If the open connection is already on dbName,
        /// nothing changes. Otherwise the connection is closed and the new name stored, so the next
        /// connectDB opens a fresh connection with that catalog.
        /// </summary>
        public void changeDB(String dbName)
        {
            if (this._conn != null)
            {
                if (this._conn.State == ConnectionState.Open && this._conn.Database.Equals(dbName))
                {
                    return;
                }
                this._conn.Close();
            }
            this._dataBase = dbName;
        }

        /// <summary>
        /// Calls Schema_SP_ValidateDB and returns the first column of its first row as an integer.
        /// It returns 0 when there is no connection, the call fails, no rows come back or the value
        /// is not numeric, so a procedure result of 0 looks the same as these cases.
        /// </summary>
        public Int32 validateDB(String schema, String dbName)
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return 0;
            }

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@Schema", schema));
            parameters.Add(new SqlParameter("@DataBase", dbName));

            DataTable dataReturn = execStoredProcWithResult("Schema_SP_ValidateDB", parameters);
            Int32 validCode;
            // ToString on a DBNull cell gives an empty string, which TryParse rejects, so the
            // method returns 0.
            if (dataReturn != null && dataReturn.Rows.Count > 0 && Int32.TryParse(dataReturn.Rows[0][0].ToString(), out validCode))
            {
                return validCode;
            }
            return 0;
        }

        /// <summary>
        /// Returns the first cell that Schema_SP_GetSchemaVersion gives for the key "Schemas". It
        /// returns null when no connection could be opened but an empty string when the procedure
        /// fails or returns no rows, so callers may need to check for both.
        /// </summary>
        public String getSchemaVersion()
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return null;
            }

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@Key", "Schemas"));

            DataTable dataReturn = execStoredProcWithResult("Schema_SP_GetSchemaVersion", parameters);

            if ((dataReturn != null) && (dataReturn.Rows.Count > 0))
            {
                return dataReturn.Rows[0][0].ToString();
            }
            return String.Empty;
        }

        public Boolean createBackupDB(String instance, String backupPath)
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@backupPath", backupPath));
            parameters.Add(new SqlParameter("@dbName", instance));

            return execStoredProc("spBackupDB", parameters);
        }

        /// <summary>
        /// Calls spRestoreDB with the backup file, the target name and the backup name. Like
        /// createBackupDB, it reports only whether the call raised an error, and it leaves the
        /// connection open.
        /// </summary>
        public Boolean restoreDB(String backFile, String dbName, String dbNameBackup)
        {
            if (!connectDB())
            {
                Logger.Write(new LogEntry(String.Format("{0} - No se pudo establecer conexión con la instancia {1} de SQL Server",
                    MethodInfo.GetCurrentMethod().Name, this._server), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }

            List<IDataParameter> parameters = new List<IDataParameter>();
            parameters.Add(new SqlParameter("@backupFile", backFile));
            parameters.Add(new SqlParameter("@dbName", dbName));
            parameters.Add(new SqlParameter("@dbNameBackup", dbNameBackup));

            return execStoredProc("spRestoreDB", parameters);
        }

        /// <summary>
        /// Runs one script as a single text command on the current connection. isFS selects disk
        /// over embedded resources, and isFix selects the FixedSQL folder. Any error, including a
        /// missing file or resource, is caught, logged with the file name and returned as false.
        /// </summary>
        private Boolean execSqlFile(String filename, Boolean isFix = false, Boolean isFS = false)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(!isFS ? loadFile(filename, isFix) : loadFileSystem(filename), this._conn);
                cmd.CommandType = CommandType.Text;
                // A timeout of 0 lets long scripts run without a time limit.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry(String.Format("{0} - {1}: {2}", MethodInfo.GetCurrentMethod().Name, filename, ex.Message), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }
        }

        /// <summary>
        /// Loads the full result of a stored procedure into a DataTable on the shared connection.
        /// It returns null on any error, and callers treat that like an empty result.
        /// </summary>
        private DataTable execStoredProcWithResult(String spName, List<IDataParameter> parameters)
        {
            DataTable dt = new DataTable();
            try
            {
                SqlCommand cmd = _conn.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = spName;
                cmd.Parameters.AddRange(parameters.ToArray());
                cmd.CommandTimeout = 0;

                IDataReader reader = cmd.ExecuteReader();
                dt.Load(reader);
                // Clearing the parameters detaches the SqlParameter objects from this command.
                cmd.Parameters.Clear();

                return dt;
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry(String.Format("{0} - {1}: {2}", MethodInfo.GetCurrentMethod().Name, spName, ex.Message), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return null;
            }
        }

        /// <summary>
        /// Runs a stored procedure for its effect only. True means no exception was raised, not
        /// that the procedure itself reported success.
        /// </summary>
        private Boolean execStoredProc(String spName, List<IDataParameter> parameters)
        {
            try
            {
                SqlCommand cmd = _conn.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = spName;
                cmd.Parameters.AddRange(parameters.ToArray());
                cmd.CommandTimeout = 0;

                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry(String.Format("{0} - {1}: {2}", MethodInfo.GetCurrentMethod().Name, spName, ex.Message), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }
        }

        /// <summary>
        /// Reuses the shared connection while it is open. Otherwise it builds a connection string
        /// from the stored fields with a user and password, opens a new connection and replaces the
        /// previous object. On failure it logs and returns false.
        /// </summary>
        private Boolean connectDB()
        {
            try
            {
                if (this._conn != null && this._conn.State == ConnectionState.Open)
                {
                    return true;
                }
                String connString = "Data Source = " + this._server + "; Initial Catalog=" + this._dataBase +
                    "; User = " + this._user + "; Password = " + this._password + ";";

                this._conn = new SqlConnection();
                this._conn.ConnectionString = connString;
                this._conn.Open();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry(String.Format("{0} - {1}", MethodInfo.GetCurrentMethod().Name, ex.Message), "Trace", 0, 1, TraceEventType.Critical, "SQLProvider"));
                return false;
            }
        }

        /// <summary>
        /// Reads an embedded script as text. The resource name is the assembly name, the folder and
        /// the dotted file name; for example, in an assembly named App, ScriptsSQL with v2.1.sql
        /// gives App.ScriptsSQL.v2.1.sql.
        /// </summary>
        private String loadFile(String filename, Boolean isFix = false)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            String nameFolder = !isFix ? "ScriptsSQL" : "FixedSQL";
            String resourcePath = String.Format("{0}.{1}.{2}", currentAssembly.GetName().Name, nameFolder, filename);

            // If no resource has this name, the stream is null and the StreamReader constructor
            // throws, which execSqlFile logs as a failed script.
            using (Stream stream = currentAssembly.GetManifestResourceStream(resourcePath))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reads a script from disk line by line. AppendLine ends every line, including the last,
        /// with the environment newline.
        /// </summary>
        private String loadFileSystem(String filename)
        {
            using (StreamReader sr = File.OpenText(filename))
            {
                StringBuilder sb = new StringBuilder();
                String line = String.Empty;
                while ((line = sr.ReadLine()) != null)
                {
                    sb.AppendLine(line);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Tells whether any embedded resource under ScriptsSQL.folderName ends with filename,
        /// using the same prefix test as getCountSqlFile.
        /// </summary>
        private Boolean existSqlFile(String folderName, String filename)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            String pathFolder = String.Format("{0}.ScriptsSQL.{1}", currentAssembly.GetName().Name, folderName);
            return (currentAssembly.GetManifestResourceNames().Where(x => x.StartsWith(pathFolder) && x.EndsWith(filename)).Count() > 0);
        }

        /// <summary>
        /// Counts embedded .sql resources under ScriptsSQL.folderName; execMultipleSqlFile uses
        /// this count as the highest script number to run.
        /// </summary>
        private Int32 getCountSqlFile(String folderName)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            String pathFolder = String.Format("{0}.ScriptsSQL.{1}", currentAssembly.GetName().Name, folderName);
            // The prefix test also matches sibling folders whose names start with folderName,
            // which would raise the count. CreateDataBase.sql is not a numbered script, so it is
            // not counted.
            return currentAssembly.GetManifestResourceNames().Where(x => x.StartsWith(pathFolder) && x.EndsWith(".sql") && !x.EndsWith(".CreateDataBase.sql")).ToArray().Length;
        }

    }
}
