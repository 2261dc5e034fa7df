// Stand-in for the DevExpress bar item (DevExpress.XtraBars): a menu item of Windows Forms
// with the DevExpress visibility switch.
using System.Windows.Forms;

namespace DevExpress.XtraBars
{
    public enum BarItemVisibility
    {
        Always,
        Never
    }

    public class BarButtonItem : ToolStripMenuItem
    {
        public BarButtonItem(string caption)
            : base(caption)
        {
        }

        public BarItemVisibility Visibility
        {
            get { return Available ? BarItemVisibility.Always : BarItemVisibility.Never; }
            set { Available = value == BarItemVisibility.Always; }
        }
    }
}
