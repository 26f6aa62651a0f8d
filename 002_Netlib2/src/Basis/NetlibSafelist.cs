using System;
using System.Collections.Generic;

namespace Netlib2.Basis
{
    /// <summary>
    /// A list whose every access is locked, shared between the sending threads and the client's
    /// own thread.
    /// </summary>
    public class NetlibSafelist<T>
    {
        private readonly List<T> _list = new List<T>();

        public Int32 Count
        {
            get { lock (_list) { return _list.Count; } }
        }

        public void Add(T item)
        {
            lock (_list)
            {
                _list.Add(item);
            }
        }

        public void Remove(T item)
        {
            lock (_list)
            {
                _list.Remove(item);
            }
        }

        public T GetAt(Int32 index)
        {
            lock (_list)
            {
                return _list[index];
            }
        }
    }
}
