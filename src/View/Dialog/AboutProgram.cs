using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace torbetra.Common.View.Dialog
{
    public class AboutProgram : Form
    {
        public AboutProgram()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string product = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            Text = "О программе";
            Size = new Size(400, 180);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Text = string.Format("{0}\nВерсия {1}", product, assembly.GetName().Version) });
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
