using System;
using InSAT.MasterOpc.Common;
using CommonNamespace;

namespace LanvoTia.PC
{
    /// <summary>
    /// Расходомер ПК.
    /// </summary>
    internal class Device_PC : BasicDevice
    {
        public Device_PC(IElementOptions options, IItemCallback callback, Driver driver, TransmitChanel transmitChanel)
            : base(options, callback, driver, transmitChanel)
        {
        }

        public override TypeError GetConnect()
        {
            throw new NotSupportedException("Device_PC::GetConnect - issue 6");
        }

        public override TypeError WorkLoop()
        {
            throw new NotSupportedException("Device_PC::WorkLoop - issue 6");
        }
    }
}
