/*
 * Holds one inventory row: a script file name, the key it is listed under and its run position.
 * All three start empty or zero and are plain read-write values with no checks.
 */
using ScriptApplier.MapConfig.Interface;

namespace ScriptApplier.MapConfig
{
    public class DictionaryElement : IDictionaryElement
    {
        private string _instance;
        private string _spName;
        /// <summary>
        /// Sort key for the script maps' OrderBy; nothing enforces uniqueness, so duplicate
        /// positions are allowed.
        /// </summary>
        private int _order;

        public DictionaryElement()
        {
            _instance = string.Empty;
            _spName = string.Empty;
            _order = 0;
        }

        public string Instance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public string SpName
        {
            get
            {
                return _spName;
            }
            set
            {
                _spName = value;
            }
        }

        public int Order
        {
            get
            {
                return _order;
            }
            set
            {
                _order = value;
            }
        }
    }
}
