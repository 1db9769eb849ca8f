using System;
using System.Runtime.InteropServices;

namespace Device_TV7_Internal
{
    public partial class TV7Class
    {
        public unsafe TV7Class()
        {
            int size = sizeof(TAllModbusDataSlave);
            m_pAll = (TAllModbusDataSlave*)Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
                ((byte*)m_pAll)[i] = 0;
            _intervalDates = new CIntervalDates();
            _password = "";
        }

        ~TV7Class()
        {
            Dispose(false);
        }

        private void FillArchProp(TChrono chrono, CArchProp dest)
        {
            throw new NotSupportedException("TV7: диапазоны архивов - issue 4");
        }

        private InSAT.OPC.OpcValue GetOpcValue_ArchRange(CItemProperties iAttr)
        {
            throw new NotSupportedException("TV7: диапазоны архивов - issue 4");
        }

        private InSAT.OPC.OpcValue GetOpcValue_Tunes(CItemProperties iAttr)
        {
            throw new NotSupportedException("TV7: настройки - issue 4");
        }

        private InSAT.OPC.OpcValue GetOpcValue_Value(CItemProperties iAttr)
        {
            throw new NotSupportedException("TV7: текущие значения - issue 4");
        }

        private InSAT.OPC.OpcValue GetOpcValue_Value_Archive(CItemProperties iAttr, byte[] buffer)
        {
            throw new NotSupportedException("TV7: архивы - issue 5");
        }

        public void FillModbusValueType(CItemProperties.Type type, CArchProp date, byte[] buffer, RefInt iAddr)
        {
            throw new NotSupportedException("TV7: архивы - issue 5");
        }

        public void FillModbusValueTypeAsync(CItemProperties.Async type, int startIdx, byte[] buffer, RefInt iAddr)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }

        public bool GetAsyncArchiveRecord(CItemProperties.Async type, byte[] buffer, int offset, CAsyncArchRec rec)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }

        private unsafe void CBD_UseBd(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }

        private unsafe void CBD_System(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }

        private unsafe void CBD_Pipe(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }

        private unsafe void CBD_Wi(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }

        private unsafe void CBD_ExtInp(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            throw new NotSupportedException("TV7: архивы событий - issue 5");
        }
    }
}
