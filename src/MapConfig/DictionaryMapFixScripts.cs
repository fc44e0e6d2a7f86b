/*
 * Returns, for a folder key, the ordered script file names listed in an inventory CSV embedded in
 * the assembly under its FixedSQL folder. One shared instance, created lazily under a lock, owns
 * the map. getInstanceScript first loads the map if it is empty, then filters it. The load runs
 * only while the map is empty, so a skipped or fully failed load is retried on the next call,
 * while a partial load is kept. Each row is read as order, file name, key.
 */
using ScriptApplier.MapConfig.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using SaciLog;

namespace ScriptApplier.MapConfig
{
    public class DictionaryMapFixScripts
    {
        /// <summary>
        /// Read outside the lock by Instance's first null check; volatile keeps that check from
        /// seeing a stale value.
        /// </summary>
        private static volatile DictionaryMapFixScripts instance;
        /// <summary>
        /// Guards both creation of the instance and loading of the map.
        /// </summary>
        private static object syncRoot = new Object();

        private DictionaryMap _dictionaryMap;

        public static DictionaryMapFixScripts Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new DictionaryMapFixScripts();
                        }
                    }
                }

                return instance;
            }
        }

        private DictionaryMapFixScripts()
        {
            _dictionaryMap = new DictionaryMap();
        }

        public void configDictionary()
        {
            lock (syncRoot)
            {
                // Checking under the lock means concurrent first callers load once; a load that
                // added no rows leaves the map empty, so the next call tries again.
                if (!_dictionaryMap.Any()) {
                    loadDictionary();
                }
            }
        }

        public List<string> getInstanceScript(string instance)
        {
            configDictionary();
            return getScripts(instance);
        }

        private void loadDictionary()
        {
            string inventoryFileName = "InventoryScripts.csv";
            try
            {
                // With no matching resource the method returns with the map still empty, and
                // nothing is logged.
                if (!existInventoryFile(inventoryFileName))
                {
                    return;
                }

                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = string.Format("{0}.FixedSQL.{1}", assembly.GetName().Name, inventoryFileName);

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        // The first line is read before the loop, so there is no header row and
                        // the body runs at least once. Reading stops at the first empty line or at
                        // end of stream. Example: "2,a.sql,Master" becomes Order 2, SpName
                        // "a.sql", Instance "Master"; extra columns are ignored.
                        string linea = reader.ReadLine();
                        do
                        {
                            var values = linea.Split(',');
                            _dictionaryMap.Add(new DictionaryElement()
                            {
                                Order = int.Parse(values[0]),
                                SpName = values[1],
                                Instance = values[2]
                            });
                            linea = reader.ReadLine();
                        } while (!string.IsNullOrEmpty(linea));
                    }
                }
            }
            catch (Exception ex)
            {
                // A bad order number, a line with fewer than three columns or an I/O error is
                // logged as critical and swallowed; rows added before it stay in the map.
                Logger.Write(new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message), "Exception", 0, 1, TraceEventType.Critical, "DictionaryMapFixScripts", null));
            }
        }

        private List<string> getScripts(string folder)
        {
            // Exact, case-sensitive key match, then a stable sort by Order, so equal positions
            // keep file order. Example: rows (3,b.sql,X) and (1,a.sql,X) give [a.sql, b.sql]; an
            // unknown key gives an empty list.
            return ((_dictionaryMap.Where(c => c.Instance.Equals(folder, System.StringComparison.Ordinal)).OrderBy(c => c.Order)).
                Select(c => c.SpName)).ToList();
        }

        private bool existInventoryFile(string filename)
        {
            // Validando que existan las carpetas y el archivo Inventory
            var assembly = Assembly.GetExecutingAssembly();
            var pathFolder = string.Format("{0}.FixedSQL", assembly.GetName().Name);

            // Prefix and suffix match over all embedded resource names; one hit is enough.
            var validateCount = assembly.GetManifestResourceNames().Where(x => x.StartsWith(pathFolder) && x.EndsWith(filename)).Count();
            return validateCount > 0;
        }
    }
}
