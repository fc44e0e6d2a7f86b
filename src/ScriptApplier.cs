/*
 * Creates, checks and repairs a fixed set of databases by running SQL scripts named in the
 * embedded inventories, all through one SQLProvider whose current database each step switches
 * before use. Each database flow validates the database (validation always runs on a DB_Directory
 * connection), then picks a repair step from the returned code. For some flows it first takes a
 * file backup into a temp folder next to the assembly, restoring it and throwing if the repair
 * fails. Public methods catch those exceptions, put a message in ErrorDescripcion, log it and
 * return false.
 */
using System;
using System.IO;
using System.Reflection;
using ScriptApplier.Database;
using ScriptApplier.MapConfig;
using SaciLog;

namespace ScriptApplier {
    public class ScriptApplier {

        /// <summary>
        /// Single shared connection that changeDB retargets; every helper sets its own database
        /// first and does not rely on the one a previous step left.
        /// </summary>
        private SQLProvider dbProvider;

        /// <summary>
        /// Last failure message; a later failure overwrites it, and a success does not clear it.
        /// </summary>
        private string mError;

        private string _saciVersion = string.Empty;

        /// <summary>
        /// Loads the script inventory here, so a missing resource is logged at construction.
        /// _saciVersion is null when the app setting is absent.
        /// </summary>
        public ScriptApplier(string server, string user, string password, string dataBase) {
            dbProvider = new SQLProvider(server, user, password, dataBase);
            DictionaryMapScripts.Instance.configDictionary();
            _saciVersion = System.Configuration.ConfigurationManager.AppSettings["SaciSchemaVersion"];
        }

        public string ErrorDescripcion {
            get { return mError; }
        }

        /// <summary>
        /// Routes a source name to its flow. Any other name, including a different letter case,
        /// returns false without running anything. instance is used only by Content and
        /// DocumentMetadata.
        /// </summary>
        public bool ApplySqlScript(string DirectoryScriptSource, string instance = "") {
            try {
                var result = false;

                switch (DirectoryScriptSource) {
                    case "ADDCatalogos":
                        result = applyADDCatalogos();
                        break;

                    case "DBDirectory":
                        result = applyDBDirectory();
                        break;

                    case "Master":
                        result = applyMaster();
                        break;

                    case "Content":
                        result = applyScripts(DirectoryScriptSource, instance);

                        // The result is true when every script ran or when validation returns 1,
                        // so either one alone is enough.
                        if (schemaValidateDB("Content", instance) == 1) {
                            result = true;
                        }
                        break;

                    case "DocumentMetadata":
                        result = applyScripts(DirectoryScriptSource, instance);

                        if (schemaValidateDB("DocumentMetadata", instance) == 1) {
                            result = true;
                        }
                        break;
                }

                return result;
            }
            catch (Exception ex) {
                mError = "Ocurrió un error en el proceso de aplicación de los scripts - " + ex.Message;
                var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                Logger.Write(err);
                return false;
            }
        }

        /// <summary>
        /// DB_Directory goes first because every validation switches to it. Most failures inside
        /// the flows throw rather than return false and end in the catch below.
        /// </summary>
        public bool initInstallDB() {
            try {
                if (!applyDBDirectory()) {
                    mError = "Error al crear y ejecutar los script en DB_Directory";
                    var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    return false;
                }

                if (!applyMaster()) {
                    mError = "Error al crear y ejecutar los script en Master";
                    var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    return false;
                }

                if (!applyADDCatalogos()) {
                    mError = "Error al crear y ejecutar los script en ADD Catalogos";
                    var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    return false;
                }
                return true;
            }
            catch (Exception ex) {
                mError = "Ocurrió un error en el proceso de aplicación de los scripts - " + ex.Message;
                var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                Logger.Write(err);
                return false;
            }
        }

        /// <summary>
        /// The directory must exist even when ApplySpecific is 0 and only the embedded folders are
        /// run.
        /// </summary>
        public bool ApplySqlScript(string DirectoryScriptSource, int ApplySpecific = 1) {
            try {
                if (!Directory.Exists(DirectoryScriptSource)) {
                    mError = "El directorio de los scripts no existe";
                    var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    return false;
                }

                if (!AplicaScript(DirectoryScriptSource, ApplySpecific)) {
                    mError = "Ocurrio un error al aplicar el Script";
                    var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    return false;
                }
                return true;
            }
            catch (Exception) {
                mError = "Ocurrió un error en el proceso de aplicación de los scripts";
                var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                Logger.Write(err);
                return false;
            }
        }

        private bool AplicaScript(string DirectoryScriptSource, int ApplySpecific) {
            string errorCode = "0";

            try {
                // 0 runs the embedded folders by name; any other value runs the files of the given
                // directory.
                if (ApplySpecific == 0) {
                    // Procesar las bases de de datos por Script
                    string listaFolder = dbProvider.existsDB("DB_Directory") ? "ADDCatalogos,Master" : "ADDCatalogos,DBDirectory,Master";

                    var lstFolders = listaFolder.Split(',');

                    foreach (var item in lstFolders) {
                        if (!dbProvider.execMultipleSqlFile(item)) {
                            return false;
                        }
                    }
                }
                else {
                    return dbProvider.execMultipleSqlFileSystem(DirectoryScriptSource);
                }

                return true;
            }
            catch (Exception ex) {
                mError = "ERROR " + errorCode + ": <" + ex.Message + ">";
                var err = new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, mError), "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                Logger.Write(err);
                return false;
            }
        }

        /// <summary>
        /// A new DB_Directory gets schemas plus scripts. An existing one whose version differs from
        /// _saciVersion is backed up and its schemas reapplied before validation. If the repair
        /// step fails, a backup taken in this call is restored and an exception is thrown, so this
        /// path never returns false.
        /// </summary>
        private bool applyDBDirectory() {
            var src = "DBDirectory";
            var dbName = "DB_Directory";
            var result = 0;
            var hasBackup = false;

            // For a new database, CreateDataBase.sql runs against Master, then schemas and
            // scripts; result is the validation code, or 0 if a script or schema failed.
            if (!dbProvider.existsDB(dbName)) {
                // Create database
                if (!createDatabase(src)) {
                    return false;
                }

                result = applySchemaAndScript(src, dbName);
            }
            else {
                dbProvider.changeDB(dbName);

                // If _saciVersion is null, this is never equal, so every run backs up and
                // reapplies schemas.
                if (!dbProvider.getSchemaVersion().Equals(_saciVersion)) {
                    hasBackup = backupDB(src, dbName);

                    if (!applySchemas()) {
                        return false;
                    }
                }

                // Validation runs even when the versions match, so a same-version database can
                // still go through a repair step.
                result = schemaValidateDB(dbName, dbName);
            }

            // With isDBDirectory left true, code 3 reruns schemas and scripts, and a 0 from a
            // failed script run fails here. hasBackup is set only on the version-mismatch path, so
            // a newly created database is never restored.
            if (result != 1 && !applyOptionStep(result, src, dbName)) {
                if (hasBackup) {
                    restoreDB(src, dbName);
                }
                // Throws, so deleteTempBackup below is skipped and the backup folder stays on
                // disk.
                launchException(dbName);
            }

            // Removes the folder whether or not a backup was taken.
            deleteTempBackup(src, dbName);
            return true;
        }

        private bool applyADDCatalogos() {
            var src = "ADDCatalogos";
            var dbName = "ADD_Catalogos";
            var result = 0;

            if (!dbProvider.existsDB(dbName)) {
                // Create database
                if (!createDatabase(src)) {
                    return false;
                }
                // 0 if a script failed, otherwise the validation code.
                result = execScriptDB(src, dbName);
            }
            else {
                result = schemaValidateDB(dbName, dbName);
            }

            // The backup is taken only when validation is not 1, even for a database just created,
            // and always before the repair step.
            if (result != 1) {
                backupDB(src, dbName);

                // false selects the plain script set for code 3, without reapplying the
                // DB_Directory schemas.
                if (!applyOptionStep(result, src, dbName, false)) {
                    restoreDB(src, dbName);
                    launchException(dbName);
                }
            }

            deleteTempBackup(src, dbName);
            return true;
        }

        private bool applyMaster() {
            var src = "Master";
            var dbName = "Master";
            // Master is never created or backed up; a failed repair only throws.
            var result = schemaValidateDB(dbName, dbName);
            if (result != 1 && !applyOptionStep(result, src, dbName, false)) {
                launchException(dbName);
            }

            return true;
        }

        /// <summary>
        /// Maps a validation code to a repair. 1 needs nothing. 2 runs the FixedSQL scripts and
        /// revalidates. 3 reruns the full script set. Anything else, such as 0 from a failed script
        /// run, fails. Codes 2 and 3 succeed only when the new validation code is 1.
        /// </summary>
        private bool applyOptionStep(int step, string folder, string instance, bool isDBDirectory = true) {
            bool result = false;
            switch (step) {
                case 1:
                    result = true;
                    break;

                case 2:
                    result = execFixScriptDB(folder, instance) == 1;
                    break;

                case 3:
                    result = isDBDirectory ? applySchemaAndScript(folder, instance) == 1 : execScriptDB(folder, instance) == 1;
                    break;

                default:
                    result = false;
                    break;
            }
            return result;
        }

        /// <summary>
        /// getTempPathBackup empties the folder first, so each source folder keeps one backup. The
        /// connection moves to Master before the named database is backed up.
        /// </summary>
        private bool backupDB(string folder, string instance) {
            string backupDirectory = getTempPathBackup(folder, instance);

            dbProvider.changeDB("Master");
            return dbProvider.createBackupDB(instance, backupDirectory);
        }

        /// <summary>
        /// Rebuilds the same path getTempPathBackup returns, without touching the folder, so the
        /// two must change together. Example: folder ADDCatalogos and instance ADD_Catalogos give
        /// &lt;assembly dir&gt;/tempBackupDB/ADDCatalogos/ADD_Catalogos.bak.
        /// </summary>
        private bool restoreDB(string folder, string instance) {
            string PathDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var backupDirectory = Path.Combine(Path.Combine(PathDirectory, "tempBackupDB"), folder);
            string backupName = Path.Combine(backupDirectory, string.Format("{0}.bak", instance));
            dbProvider.changeDB("Master");

            return dbProvider.restoreDB(backupName, instance, instance);
        }

        /// <summary>
        /// Deletes and recreates the folder so no earlier .bak file remains.
        /// </summary>
        private string getTempPathBackup(string folder, string instance) {
            string PathDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var backupDirectory = Path.Combine(Path.Combine(PathDirectory, "tempBackupDB"), folder);
            var backupFilename = string.Format("{0}.bak", instance);

            if (Directory.Exists(backupDirectory)) {
                Directory.Delete(backupDirectory, true);
                Directory.CreateDirectory(backupDirectory);
            }
            else {
                Directory.CreateDirectory(backupDirectory);
            }

            return Path.Combine(backupDirectory, backupFilename);
        }

        /// <summary>
        /// Removes the whole backup folder for the source, if present.
        /// </summary>
        private bool deleteTempBackup(string folder, string instance) {
            string PathDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var backupDirectory = Path.Combine(Path.Combine(PathDirectory, "tempBackupDB"), folder);

            if (Directory.Exists(backupDirectory)) {
                Directory.Delete(backupDirectory, true);
            }

            return false;
        }

        /// <summary>
        /// Sets mError and always throws, ending the calling flow; the public methods' catch blocks
        /// then overwrite mError with their own prefix.
        /// </summary>
        private void launchException(string instance) {
            var message = string.Format("Error al crear la instancia {0}", instance);
            mError = message;
            throw new Exception(message);
        }

        /// <summary>
        /// Runs the SchemasDB folder's scripts against DB_Directory, before each DB_Directory
        /// script set and on a version mismatch.
        /// </summary>
        private bool applySchemas() {
            if (!applyScripts("SchemasDB", "DB_Directory")) {
                var message = string.Format("{0} - Error al ejecutar los esquemas en DBDirectory", MethodBase.GetCurrentMethod().Name);
                mError = message;
                var err = new LogEntry(message, "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                Logger.Write(err);
                return false;
            }
            return true;
        }

        /// <summary>
        /// folder selects the inventory rows and the script source; instance is the database they
        /// run in. The loop stops at the first failing file, and files run before it stay applied.
        /// An empty list returns true. The connection is closed on both paths.
        /// </summary>
        private bool applyScripts(string folder, string instance) {
            dbProvider.changeDB(instance);
            var scripts = DictionaryMapScripts.Instance.getInstanceScript(folder);

            foreach (var item in scripts) {
                if (!dbProvider.execSimpleSqlFile(folder, item, false)) {
                    var message = string.Format("{0} - Error en la instancia {1} con el archivo {2}", MethodBase.GetCurrentMethod().Name, instance, item);
                    mError = message;
                    var err = new LogEntry(message, "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    dbProvider.closeDB();
                    return false;
                }
            }

            dbProvider.closeDB();
            return true;
        }

        /// <summary>
        /// The same loop over the FixedSQL inventory, passing true as the provider's third
        /// argument.
        /// </summary>
        private bool applyFixScripts(string folder, string instance) {
            dbProvider.changeDB(instance);
            var scripts = DictionaryMapFixScripts.Instance.getInstanceScript(folder);

            foreach (var item in scripts) {
                if (!dbProvider.execSimpleSqlFile(folder, item, true)) {
                    var message = string.Format("{0} - Error en la instancia {1} con el archivo {2}", MethodBase.GetCurrentMethod().Name, instance, item);
                    mError = message;
                    var err = new LogEntry(message, "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                    Logger.Write(err);
                    dbProvider.closeDB();
                    return false;
                }
            }
            dbProvider.closeDB();
            return true;
        }

        /// <summary>
        /// Runs on Master because the target database does not exist yet; the script file comes
        /// from the given folder.
        /// </summary>
        private bool createDatabase(string folderName) {
            dbProvider.changeDB("Master");
            if (!dbProvider.execSimpleSqlFile(folderName, "CreateDataBase.sql", false)) {
                var message = string.Format("{0} - Error al crear {1} en SQL", MethodBase.GetCurrentMethod().Name, folderName);
                mError = message;
                var err = new LogEntry(message, "Trace", 1, 1, TraceEventType.Error, "ScriptApplier", null);
                Logger.Write(err);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 0 marks a script failure; otherwise the result is whatever validation returns, so a 0
        /// from validation looks the same.
        /// </summary>
        private int execScriptDB(string folder, string instance) {
            if (!applyScripts(folder, instance)) {
                return 0;
            }
            return schemaValidateDB(instance, instance);
        }

        /// <summary>
        /// applyFixScripts' return value is not checked; only the revalidation code decides the
        /// outcome.
        /// </summary>
        private int execFixScriptDB(string folder, string instance) {
            applyFixScripts(folder, instance);
            return schemaValidateDB(instance, instance);
        }

        /// <summary>
        /// template names what to validate against and instance the database. They are equal except
        /// for Content and DocumentMetadata, whose template is the source name.
        /// </summary>
        private int schemaValidateDB(string template, string instance) {
            dbProvider.changeDB("DB_Directory");
            return dbProvider.validateDB(template, instance);
        }

        /// <summary>
        /// 0 when the schemas fail, otherwise execScriptDB's code.
        /// </summary>
        private int applySchemaAndScript(string folder, string instance) {
            if (!applySchemas()) {
                return 0;
            }

            return execScriptDB(folder, instance);
        }
    }
}
