/*
 * Runs ScriptApplier end to end against the SqlServer test program started in-process. Each
 * ScriptApplierTests instance gets a server on a free loopback port over a fresh temporary data
 * folder, with standard error captured in a StringWriter so that logged entries can be asserted.
 * Tests build a new ScriptApplier or SQLProvider for each step with the same address and
 * credentials. They use Scalar and Execute to set up or inspect databases directly through
 * System.Data.SqlClient. InventoryTests checks the embedded script maps without a server.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ScriptApplier.Database;
using ScriptApplier.MapConfig;
using Xunit;

// The backup folder beside the library and standard error are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScriptApplier.Tests
{
    public class InventoryTests
    {
        [Fact]
        public void InventoryGivesFolderScriptsInOrderWithoutCreateDataBase()
        {
            // getInstanceScript returns the script names of one embedded folder in order; the fix
            // map keeps a separate, shorter list for ADDCatalogos.
            Assert.Equal(new[] { "1.sql", "2.sql", "3.sql", "4.sql" }, DictionaryMapScripts.Instance.getInstanceScript("SchemasDB"));
            Assert.Equal(new[] { "1.sql", "2.sql" }, DictionaryMapScripts.Instance.getInstanceScript("ADDCatalogos"));
            Assert.Equal(new[] { "1.sql" }, DictionaryMapFixScripts.Instance.getInstanceScript("ADDCatalogos"));
        }
    }

    /// <summary>
    /// Each test starts the SQL Server stand-in on a free loopback port with an empty data folder.
    /// </summary>
    public class ScriptApplierTests : IDisposable
    {
        private const string User = "sa";
        private const string Password = "Secreto1";

        /// <summary>
        /// A new folder per test instance, so every test starts with no databases but master, which
        /// the Databases constructor creates.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _backups = Path.Combine(Path.GetDirectoryName(typeof(ScriptApplier).Assembly.Location), "tempBackupDB");
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _stderr = Console.Error;
        private readonly TcpListener _server;
        private readonly string _address;

        public ScriptApplierTests()
        {
            // Port 0 lets the listener pick a free port. The real one is read back from
            // LocalEndpoint and written in the "host,port" form that SqlClient takes as a Data
            // Source.
            _server = SqlServer.Program.Start(0, _data, User, Password);
            _address = "127.0.0.1," + ((IPEndPoint)_server.LocalEndpoint).Port;
            RemoveBackups();
            Console.SetError(_log);
        }

        public void Dispose()
        {
            Console.SetError(_stderr);
            // Stopping the listener makes AcceptTcpClient throw, which ends the accepting thread
            // inside Start.
            _server.Stop();
            RemoveBackups();
            Directory.Delete(_data, true);
        }

        [Fact]
        public void InstallOnEmptyServerCreatesAndValidatesDatabases()
        {
            var applier = Applier();

            Assert.True(applier.initInstallDB(), applier.ErrorDescripcion);
            var directory = Provider("DB_Directory");
            Assert.Equal("1.0", directory.getSchemaVersion());
            Assert.Equal(1, directory.validateDB("DB_Directory", "DB_Directory"));
            Assert.Equal(1, directory.validateDB("Master", "master"));
            Assert.Equal(1, directory.validateDB("ADD_Catalogos", "ADD_Catalogos"));
        }

        [Fact]
        public void ApplySourceRunsContentOnExistingDatabaseAndRefusesUnknownSource()
        {
            Assert.True(Applier().initInstallDB());
            // Contenidos is created directly so that the Content source has a database to run on.
            Execute("master", "CREATE DATABASE Contenidos");

            Assert.True(Applier().ApplySqlScript("Content", "Contenidos"));
            Assert.Equal(1, Provider("DB_Directory").validateDB("Content", "Contenidos"));
            // An unknown source name gives false rather than an exception.
            Assert.False(Applier().ApplySqlScript("Desconocido", "Contenidos"));
        }

        [Fact]
        public void ApplyFolderRunsTopLevelScriptsInOrderOnConstructorDatabase()
        {
            var folder = Path.Combine(_data, "scripts");
            Directory.CreateDirectory(Path.Combine(folder, "otros"));
            File.WriteAllText(Path.Combine(folder, "1.sql"), "CREATE TABLE Pasos (Numero INT NOT NULL)");
            File.WriteAllText(Path.Combine(folder, "2.sql"), "INSERT INTO Pasos (Numero) VALUES (2)");
            // 3.sql sits in a subfolder, so the expected count of 1 is 2.sql's row alone; a
            // recursive run would have made it 2.
            File.WriteAllText(Path.Combine(folder, "otros", "3.sql"), "INSERT INTO Pasos (Numero) VALUES (3)");
            Execute("master", "CREATE DATABASE Destino");

            Assert.True(Applier("Destino").ApplySqlScript(folder, 1));
            Assert.Equal(1, Scalar("Destino", "SELECT COUNT(1) FROM Pasos"));
            Assert.Equal("", _log.ToString());

            // A failing script stops the run and the call.
            var failing = Path.Combine(_data, "fallo");
            Directory.CreateDirectory(failing);
            File.WriteAllText(Path.Combine(failing, "1.sql"), "INSERT INTO NoExiste (Numero) VALUES (1)");
            File.WriteAllText(Path.Combine(failing, "2.sql"), "INSERT INTO Pasos (Numero) VALUES (2)");
            Assert.False(Applier("Destino").ApplySqlScript(failing, 1));
            // Had 2.sql still run after 1.sql failed, its insert would have raised the count to 2.
            Assert.Equal(1, Scalar("Destino", "SELECT COUNT(1) FROM Pasos"));

            var applier = Applier("Destino");
            Assert.False(applier.ApplySqlScript(Path.Combine(folder, "falta"), 1));
            Assert.Equal("El directorio de los scripts no existe", applier.ErrorDescripcion);
        }

        [Fact]
        public void ApplyEmbeddedNumberedScriptsOnConstructorDatabase()
        {
            Execute("master", "CREATE DATABASE Destino");

            // _data holds only .db files, so the objects checked below come from the scripts
            // embedded in the library, run when the last argument is 0.
            Assert.True(Applier("Destino").ApplySqlScript(_data, 0));
            foreach (var name in new[] { "Catalogo", "CatalogoDetalle", "Instancia", "spBackupDB", "spRestoreDB" })
            {
                // ExecuteScalar gives DBNull for a NULL OBJECT_ID, and the server sends an id
                // within the int range as INTN(4), so IsType<int> proves each object exists.
                Assert.IsType<int>(Scalar("Destino", "SELECT OBJECT_ID(@value)", name));
            }
            // The tables exist now, so the first script fails, and so does the call.
            Assert.False(Applier("Destino").ApplySqlScript(_data, 0));
        }

        [Fact]
        public void SecondInstallWithSameVersionMakesNoBackup()
        {
            Assert.True(Applier().initInstallDB());
            // A file where the backup folder goes makes any backup throw.
            File.WriteAllText(_backups, "");

            var applier = Applier();
            // True here means this install took no backup, since any backup would have failed on
            // the file.
            Assert.True(applier.initInstallDB(), applier.ErrorDescripcion);
        }

        [Fact]
        public void InstallOverOtherVersionBacksUpAndReappliesSchemas()
        {
            Assert.True(Applier().initInstallDB());
            // Lowering the stored version to 0.9 makes the next install see an older schema and
            // upgrade it.
            Execute("DB_Directory", "UPDATE SchemaSettings SET SettingValue = @value", "0.9");

            Assert.True(Applier().initInstallDB());
            Assert.Equal("1.0", Provider("DB_Directory").getSchemaVersion());
            Assert.False(Directory.Exists(Path.Combine(_backups, "DBDirectory")));
        }

        [Fact]
        public void InstallRepairsCatalogosWithFixScript()
        {
            Assert.True(Applier().initInstallDB());
            // Dropping one table makes ADD_Catalogos fail validation, and the second install is
            // expected to bring it back to valid.
            Execute("ADD_Catalogos", "DROP TABLE CatalogoDetalle");

            Assert.True(Applier().initInstallDB());
            Assert.Equal(1, Provider("DB_Directory").validateDB("ADD_Catalogos", "ADD_Catalogos"));
            Assert.False(Directory.Exists(Path.Combine(_backups, "ADDCatalogos")));
        }

        [Fact]
        public void FailedRepairRestoresBackupAndKeepsIt()
        {
            Assert.True(Applier().initInstallDB());
            Execute("DB_Directory", "UPDATE SchemaSettings SET SettingValue = @value", "0.9");
            // No script makes this table again, so DB_Directory stays invalid after the upgrade.
            Execute("DB_Directory", "DROP TABLE Instancia");

            var applier = Applier();
            Assert.False(applier.initInstallDB());
            Assert.Equal("Ocurrió un error en el proceso de aplicación de los scripts - Error al crear la instancia DB_Directory", applier.ErrorDescripcion);
            // Reading 0.9 again shows that the backup taken before the upgrade was restored, and
            // its .bak file is left in place.
            Assert.Equal("0.9", Provider("DB_Directory").getSchemaVersion());
            Assert.True(File.Exists(Path.Combine(_backups, "DBDirectory", "DB_Directory.bak")));

            // At the expected version no backup is taken, so a failure restores none.
            Execute("DB_Directory", "UPDATE SchemaSettings SET SettingValue = @value", "1.0");
            // At 1.0 with Instancia still missing, the install fails and the version stays at 1.0.
            Assert.False(Applier().initInstallDB());
            Assert.Equal("1.0", Provider("DB_Directory").getSchemaVersion());
        }

        [Fact]
        public void WrongPasswordFailsAndIsLogged()
        {
            // The right user with a wrong password makes the connection fail, and the server's
            // 18456 message reaches the captured standard error through the logger.
            var applier = new ScriptApplier(_address, User, "Incorrecta", "master");

            Assert.False(applier.initInstallDB());
            Assert.Equal("Error al crear y ejecutar los script en DB_Directory", applier.ErrorDescripcion);
            Assert.Contains("Login failed for user 'sa'", _log.ToString());
        }

        private ScriptApplier Applier(string database = "master")
        {
            return new ScriptApplier(_address, User, Password, database);
        }

        private SQLProvider Provider(string database)
        {
            return new SQLProvider(_address, User, Password, database);
        }

        private object Scalar(string database, string sql, string value = null)
        {
            using (var conn = new SqlConnection(string.Format("Data Source = {0}; Initial Catalog={1}; User = {2}; Password = {3};", _address, database, User, Password)))
            using (var command = new SqlCommand(sql, conn))
            {
                if (value != null)
                {
                    command.Parameters.AddWithValue("@value", value);
                }
                conn.Open();
                return command.ExecuteScalar();
            }
        }

        private void Execute(string database, string sql, string value = null)
        {
            Scalar(database, sql, value);
        }

        /// <summary>
        /// _backups may be a file or a folder, so both are removed; a path that is neither is left
        /// alone.
        /// </summary>
        private void RemoveBackups()
        {
            if (File.Exists(_backups))
            {
                File.Delete(_backups);
            }
            else if (Directory.Exists(_backups))
            {
                Directory.Delete(_backups, true);
            }
        }
    }
}
