// Stand-in for the DevExpress tree list (DevExpress.XtraTreeList) over TreeView.
using System.Windows.Forms;

namespace DevExpress.XtraTreeList
{
    public class TreeList : TreeView
    {
        public void ClearNodes()
        {
            Nodes.Clear();
        }
    }
}
