using System.Windows.Forms;

namespace torbetra.DocumentsSubmitter.Views
{
    public class SessionForm : Form
    {
        public SessionForm()
        {
        }

        public SessionForm(byte[] data)
        {
        }
    }
}
