// Stand-in for the DevExpress split container (DevExpress.XtraEditors) over SplitContainer.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// Unlike DevExpress, this stub has no Panel2 value.
    /// </summary>
    public enum SplitFixedPanel
    {
        None,
        Panel1
    }

    public class SplitContainerControl : SplitContainer
    {
        public SplitContainerControl()
        {
            Orientation = Orientation.Horizontal;
            Panel1MinSize = 1;
        }

        public int SplitterPosition
        {
            get { return SplitterDistance; }
            set { SplitterDistance = value; }
        }

        public new SplitFixedPanel FixedPanel
        {
            get { return base.FixedPanel == System.Windows.Forms.FixedPanel.Panel1 ? SplitFixedPanel.Panel1 : SplitFixedPanel.None; }
            set { base.FixedPanel = value == SplitFixedPanel.Panel1 ? System.Windows.Forms.FixedPanel.Panel1 : System.Windows.Forms.FixedPanel.None; }
        }
    }
}
