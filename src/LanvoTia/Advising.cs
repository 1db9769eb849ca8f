using InSAT.MasterOpc.Common;

namespace LanvoTia
{
    /// <summary>
    /// A running Advise as the host holds it; the host's Cancel reaches the device.
    /// </summary>
    internal class Advising : IHistoricAdvising
    {
        public delegate void DelegateOnChange(ClientCommand cmd);

        private ClientCommand _cmd;
        private DelegateOnChange _onchange;

        public Advising(ClientCommand cmd, DelegateOnChange onchange)
        {
            _cmd = cmd;
            _onchange = onchange;
        }

        public void Cancel()
        {
            _onchange(_cmd);
        }
    }
}
