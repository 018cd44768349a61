/*
 * Stand-in for the PC/SC library (the unserved PCSC package): only the members that the project
 * calls. The token layer raises these event arguments itself when it sees slots and tokens come
 * and go; nothing here talks to a PC/SC daemon.
 */
using System;
using System.Collections.Generic;

namespace PCSC
{
    [Flags]
    public enum SCRState
    {
        Unknown = 0x0000,
        Empty = 0x0010,
        Present = 0x0020
    }
}

namespace PCSC.Monitoring
{
    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AttachedReaders = new List<string>(attachedReaders);
            DetachedReaders = new List<string>(detachedReaders);
        }

        public IEnumerable<string> AttachedReaders { get; }

        public IEnumerable<string> DetachedReaders { get; }
    }

    public class CardStatusEventArgs : EventArgs
    {
        public CardStatusEventArgs(string readerName, SCRState state, byte[] atr)
        {
            ReaderName = readerName;
            State = state;
            Atr = atr;
        }

        public string ReaderName { get; }

        public SCRState State { get; }

        public byte[] Atr { get; }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(string message) : base(message) { }
    }
}
