/*
 * Window that uploads a report package to the server. Built with data, it sends those bytes under
 * a generated name; the parameterless constructor starts with nothing to send and adds a button to
 * pick a file, whose bytes and name then replace the current ones. Send posts the bytes with a web
 * client made by AnketFormUpdaterFromWeb to SubmitUrl followed by the escaped package name, then
 * shows the reply decoded as UTF-8 or the error message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using torbetra.Common.Properties;
using torbetra.Utils;

namespace torbetra.DocumentsSubmitter.Views
{
    // Отправка пакета на сервер: POST на адрес приёма из настроек (SubmitUrl + имя пакета),
    // ответ сервера показывается в окне
    public class SessionForm : Form
    {
        byte[] data;
        readonly TextBox name = new TextBox { Dock = DockStyle.Top };
        readonly TextBox answer = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, FlowDirection = FlowDirection.RightToLeft };
        readonly Button send = new Button { Text = "Отправить", AutoSize = true };

        // Пакет выбирает пользователь
        public SessionForm() : this(null)
        {
            // Added after Send, so in the right-to-left flow it sits to the left of it.
            Button choose = new Button { Text = "Выбрать пакет...", AutoSize = true };
            choose.Click += Choose;
            buttons.Controls.Add(choose);
        }

        // Отправляются данные отчёта
        public SessionForm(byte[] data)
        {
            this.data = data;
            Text = "Отправка пакета на сервер";
            Size = new Size(500, 300);
            StartPosition = FormStartPosition.CenterScreen;
            // The name carries the current date and time to the second; the user may edit it
            // before sending.
            if (data != null) name.Text = String.Format("Отчёт_{0:yyyyMMdd_HHmmss}.xtdd", DateTime.Now);
            send.Enabled = data != null;
            send.Click += Send;
            buttons.Controls.Add(send);
            // The last added control docks first: buttons take the bottom, the label the top, the
            // name box below it, and the answer fills what is left.
            Controls.Add(answer);
            Controls.Add(name);
            Controls.Add(new Label { Text = "Имя пакета:", Dock = DockStyle.Top, Height = 20 });
            Controls.Add(buttons);
        }

        void Choose(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = "Выбор пакета для отправки";
            fd.Filter = "Пакеты (*.zip;*.xtdd)|*.zip;*.xtdd|Все файлы (*.*)|*.*";
            if (fd.ShowDialog() == DialogResult.OK)
            {
                data = File.ReadAllBytes(fd.FileName);
                name.Text = Path.GetFileName(fd.FileName);
                send.Enabled = true;
                // The previous reply is cleared because it belongs to another package.
                answer.Text = "";
            }
        }

        void Send(object sender, EventArgs e)
        {
            try
            {
                using (WebClient client = AnketFormUpdaterFromWeb.CreateWebClient())
                {
                    // The name is escaped and appended to SubmitUrl as is, so the setting must end
                    // where the name belongs.
                    byte[] reply = client.UploadData(Settings.Default.SubmitUrl + Uri.EscapeDataString(name.Text), data);
                    // The reply is assumed to be UTF-8 text.
                    answer.Text = "Ответ сервера: " + Encoding.UTF8.GetString(reply);
                }
            }
            catch (Exception ex)
            {
                answer.Text = "Ошибка отправки: " + ex.Message;
            }
        }
    }
}
