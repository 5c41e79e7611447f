/*
 * Keeps a named, ordered list of items behind the playlist interface by passing each call to a
 * List<T>. Indexes follow List rules: Get and RemoveAt throw ArgumentOutOfRangeException outside
 * 0..Length-1.
 */
using System;
using System.Collections.Generic;
using LastUtility.Interfaces;

namespace LastUtility.Classes {
    public class BasicPlaylist<T> : IPlaylist<T> {
        private readonly List<T> items = new List<T>();

        public String Name { get; private set; }

        public BasicPlaylist(String name) {
            Name = name;
        }

        public int Length {
            get { return items.Count; }
        }

        public T Get(int index) {
            return items[index];
        }

        public void Add(T item) {
            items.Add(item);
        }

        /// <summary>
        /// Inserting at an index equal to Length appends.
        /// </summary>
        public void Insert(int index, T item) {
            items.Insert(index, item);
        }

        public void RemoveAt(int index) {
            items.RemoveAt(index);
        }
    }
}
