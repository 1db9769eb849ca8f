using System;
using System.Collections;
using InSAT.MasterOpc.Common;

namespace LanvoTia
{
    /// <summary>
    /// A host request waiting for the device work loop: the loop fills the result, the item's
    /// timer answers the host and removes the command.
    /// </summary>
    internal class ClientCommand
    {
        public enum Type
        {
            DirectRead,
            DirectWrite,
            Advise,
            HistoryRead
        }

        public Type _type = Type.DirectRead;
        public ItemProperties _iAttr;

        public IReadAnswer _readinganswer = null;
        public IWriteAnswer _writinganswer = null;
        public object _writingvalue = null;
        public IHistoricAdviseAnswer _adviseanswer = null;
        public IHistorianReadAnswer _historyreadanswer = null;

        public bool _iscancelled = false;
        public bool _isready = false;
        public int _resultcode = 0;

        // история
        public DateTime _startTime;
        public DateTime _endTime;
        public bool _hdareadcompleted = false;
        public ArrayList _OPC_HDA_Values = new ArrayList();
        /// <summary>Date of the next archive record to deliver; all zero until the walk starts.</summary>
        public Chrono _hdaLastDate = new Chrono();
        /// <summary>Counter of the last delivered record.</summary>
        public ulong _recCounter = 0;
        public int _increment = -1;

        public ClientCommand(ItemProperties iAttr)
        {
            _iAttr = iAttr;
        }
    }

    internal class ClientCommandArray
    {
        private ArrayList _commands = new ArrayList();

        public void Add(ClientCommand cmd)
        {
            _commands.Add(cmd);
        }

        public void Remove(ClientCommand cmd)
        {
            _commands.Remove(cmd);
        }

        public void Clear()
        {
            _commands.Clear();
        }

        public int GetCount()
        {
            return _commands.Count;
        }

        public ClientCommand GetAt(int i)
        {
            return (ClientCommand)_commands[i];
        }
    }
}
