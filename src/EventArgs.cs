/*
 * Event argument that carries one read-only value, set when it is constructed.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
    [Serializable]
    public class EventArgs<TValue> : EventArgs
    {
        public TValue Value { get; }

        public EventArgs(TValue value)
        {
            Value = value;
        }
    }
}
