using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using torbetra.Utils;

namespace torbetra.Common.View.Dialog
{
    // Выбор модели формы из папки Models
    public class SelectModelFormDialog : Form
    {
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, MultiSelect = false };

        public SelectModelFormDialog()
        {
            Text = "Новый отчёт: выбор формы";
            Size = new Size(700, 400);
            StartPosition = FormStartPosition.CenterParent;
            list.Columns.Add("Форма", 450);
            list.Columns.Add("Версия", 100);
            string path = AppGlobal.Instance.Config.ModelsPath;
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path, "*.xml"))
                {
                    using (XmlReader reader = XmlReader.Create(file))
                    {
                        reader.MoveToContent();
                        ListViewItem item = new ListViewItem(new[] { reader.GetAttribute("Caption"), reader.GetAttribute("ModelVersionNumber") ?? "" });
                        item.Tag = file;
                        list.Items.Add(item);
                    }
                }
            }
            if (list.Items.Count == 0) list.Items.Add("В папке " + path + " нет моделей форм");
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(list);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            list.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
            FormClosing += (s, e) =>
            {
                if (DialogResult == DialogResult.OK && SelectedModelFullPath == null) e.Cancel = true;
            };
        }

        ListViewItem Selected
        {
            get { return list.SelectedItems.Count == 1 ? list.SelectedItems[0] : null; }
        }

        public string SelectedModelFullPath
        {
            get { return Selected == null ? null : Selected.Tag as string; }
        }

        public string SelectedModelVersionNumber
        {
            get { return Selected == null ? null : Selected.SubItems[1].Text; }
        }
    }
}
