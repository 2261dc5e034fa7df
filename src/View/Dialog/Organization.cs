using System.Drawing;
using System.Windows.Forms;
using torbetra.Common.Properties;

namespace torbetra.Common.View.Dialog
{
    // Данные организации: ИНН и КПП, которые получает каждое новое уведомление
    public class Organization : Form
    {
        public Organization()
        {
            Text = "Данные организации";
            Size = new Size(360, 150);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            TextBox inn = new TextBox { Left = 100, Top = 12, Width = 230, Text = Settings.Default.INNOR };
            TextBox kpp = new TextBox { Left = 100, Top = 42, Width = 230, Text = Settings.Default.KPPOR };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 170, Top = 76 };
            Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = 255, Top = 76 };
            Controls.AddRange(new System.Windows.Forms.Control[] { new Label { Text = "ИНН", Left = 12, Top = 15, Width = 85 }, inn,
                new Label { Text = "КПП", Left = 12, Top = 45, Width = 85 }, kpp, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            ok.Click += (s, e) =>
            {
                Settings.Default.INNOR = inn.Text;
                Settings.Default.KPPOR = kpp.Text;
                Settings.Default.Save();
            };
        }
    }
}
