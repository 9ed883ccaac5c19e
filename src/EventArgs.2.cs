/*
 * Generic EventArgs that carries one read-only value, set once in the constructor.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
    [Serializable]
    public class EventArgs<TValue> : EventArgs
    {
        public EventArgs(TValue value) 
        {
            Value = value;
        }

        public TValue Value { get; }
    }
}
