/*
 * Base node of the parsed template tree: children are kept in insertion order, and each subclass's
 * Read consumes bits and reports name/value pairs through the callbacks.
 */
using System;
using System.Collections.Generic;

namespace DalleVex.TEDS
{
    internal abstract class TdlObject
    {
        protected TdlObject() { }
        public void AddObject(TdlObject obj) { _objects.Add(obj); }
        public abstract void Read(BitStream bits, Action<string, string> addElement, Func<string, int, string> lookupEnum);

        protected IEnumerable<TdlObject> Objects { get { return _objects; } }
        public int NumberOfBits { get; protected set; }

        private readonly List<TdlObject> _objects = new List<TdlObject>();
    }
}
