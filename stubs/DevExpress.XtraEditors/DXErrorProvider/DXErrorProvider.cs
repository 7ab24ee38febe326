// Stand-in for DevExpress.XtraEditors.DXErrorProvider.DXErrorProvider over ErrorProvider: shows an error
// icon and text beside a control.
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.DXErrorProvider
{
    public class DXErrorProvider : ErrorProvider
    {
        public DXErrorProvider() { }

        public DXErrorProvider(IContainer container) : base(container) { }

        public DXErrorProvider(ContainerControl parentControl) : base(parentControl) { }
    }
}
