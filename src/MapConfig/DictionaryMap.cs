/*
 * Keeps inventory rows as an ordered, growable list by passing every IList operation to one
 * private List, with no checks or behavior of its own. The script maps fill it once while reading
 * their CSV and then filter it with LINQ, so the list order is the order the rows were read.
 */
using ScriptApplier.MapConfig.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScriptApplier.MapConfig
{
    public class DictionaryMap : IList<IDictionaryElement>
    {
        private List<IDictionaryElement> _this;

        public DictionaryMap()
        {
            _this = new List<IDictionaryElement>();
        }

        public IDictionaryElement this[int index] { get => _this[index]; set => _this[index] = value; }
        public int Count { get => _this.Count; }
        public bool IsReadOnly { get => false; }

        public void Add(IDictionaryElement item)
        {
            _this.Add(item);
        }

        public void Clear()
        {
            _this.Clear();
        }

        /// <summary>
        /// For DictionaryElement items, which do not override Equals, this compares references, so
        /// a separate element holding the same three values is not found.
        /// </summary>
        public bool Contains(IDictionaryElement item)
        {
            return _this.Contains(item);
        }

        public void CopyTo(IDictionaryElement[] array, int arrayIndex)
        {
            _this.CopyTo(array, arrayIndex);
        }

        public IEnumerator<IDictionaryElement> GetEnumerator()
        {
            return _this.GetEnumerator();
        }

        public int IndexOf(IDictionaryElement item)
        {
            return _this.IndexOf(item);
        }

        public void Insert(int index, IDictionaryElement item)
        {
            _this.Insert(index, item);
        }

        public bool Remove(IDictionaryElement item)
        {
            return _this.Remove(item);
        }

        public void RemoveAt(int index)
        {
            _this.RemoveAt(index);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _this.GetEnumerator();
        }
    }
}
