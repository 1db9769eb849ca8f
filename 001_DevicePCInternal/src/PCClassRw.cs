using System;
using InSAT.OPC;

namespace Device_PC_Internal
{
    public partial class PCClass
    {
        private OpcValue GetOpcValue_RwPass(CItemProperties iAttr)
        {
            throw new NotSupportedException("ПК: RwPass - issue 6");
        }

        private OpcValue GetOpcValue_RwKey(CItemProperties iAttr)
        {
            throw new NotSupportedException("ПК: RwKey - issue 6");
        }

        private string PrintSysError(uint error)
        {
            throw new NotSupportedException("ПК: ошибки - issue 6");
        }
    }
}
