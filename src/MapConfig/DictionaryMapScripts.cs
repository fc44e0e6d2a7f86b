/*
 * Returns, for a folder key, the ordered script file names listed in the embedded ScriptsSQL
 * inventory CSV. It mirrors the FixedSQL map: a lazily created shared instance, a load under the
 * same lock that runs only while the map is empty, and an ordinal, Order-sorted filter. Unlike
 * that map, it opens the resource with no prior existence check and leaves the database-creation
 * script out of its results.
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
    public class DictionaryMapScripts
    {
        private static volatile DictionaryMapScripts instance;
        private static object syncRoot = new Object();

        private DictionaryMap _dictionaryMap;

        public static DictionaryMapScripts Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new DictionaryMapScripts();
                        }
                    }
                }

                return instance;
            }
        }

        private DictionaryMapScripts()
        {
            _dictionaryMap = new DictionaryMap();
        }

        public void configDictionary()
        {
            lock (syncRoot)
            {
                // ScriptApplier's constructor calls this once up front and every lookup calls it
                // again; after a successful load it only costs the Any() check.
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
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = string.Format("{0}.ScriptsSQL.{1}", assembly.GetName().Name, "InventoryScripts.csv");

                // If the resource is absent, GetManifestResourceStream returns null and the
                // StreamReader constructor throws; the catch logs it, the map stays empty, and
                // each later lookup retries the load.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        // No header is skipped: each line from the first to an empty line or end
                        // of stream is parsed as order, file name, key. A bad number or a short
                        // line ends the load, and the rows read so far are kept.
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
                // The exception is swallowed, so callers see only a shorter or empty script list.
                Logger.Write(new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message), "Exception", 0, 1, TraceEventType.Critical, "DictionaryMapScripts", null));
            }
        }

        /// <summary>
        /// The key match is case-sensitive, so "content" does not find rows keyed "Content".
        /// </summary>
        private List<string> getScripts(string instance)
        {
            // CreateDataBase.sql is excluded because createDatabase runs it separately against
            // Master before the other scripts.
            return ((_dictionaryMap.Where(c => c.Instance.Equals(instance, System.StringComparison.Ordinal) && c.SpName != "CreateDataBase.sql").OrderBy(c => c.Order)).
                Select(c => c.SpName)).ToList();
        }
    }
}
