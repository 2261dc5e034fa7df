using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using torbetra.ElectroSignature;

namespace torbetra.Common.View.Dialog
{
    // Преобразование подписанного пакета обратно в отчёт .xtdd после проверки подписей
    public class ConvertPacket : Form
    {
        readonly TextBox info = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, TabStop = false, Text = "Выберите подписанный пакет (.zip)." };
        readonly Button save = new Button { Text = "Сохранить отчёт...", Dock = DockStyle.Right, Width = 140, Enabled = false };
        string name;
        byte[] data;

        public ConvertPacket()
        {
            Text = "Преобразование пакета в отчёт";
            Size = new Size(600, 220);
            StartPosition = FormStartPosition.CenterScreen;
            Button open = new Button { Text = "Выбрать пакет...", Dock = DockStyle.Right, Width = 140 };
            Button close = new Button { Text = "Закрыть", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.Add(open);
            buttons.Controls.Add(save);
            buttons.Controls.Add(close);
            Controls.Add(info);
            Controls.Add(buttons);
            CancelButton = close;
            open.Click += (s, e) => OpenPacket();
            save.Click += (s, e) => SaveReport();
        }

        void OpenPacket()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "(*.zip)|*.zip|Все файлы(*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            save.Enabled = false;
            try
            {
                string signers;
                data = Check(File.ReadAllBytes(dialog.FileName), out name, out signers);
                info.Text = String.Format("Пакет: {0}\r\nФайл: {1}\r\nПодписи верны. Подписали: {2}", dialog.FileName, name, signers);
                save.Enabled = true;
            }
            catch (Exception ex)
            {
                info.Text = String.Format("Пакет: {0}\r\nПакет не прошёл проверку и не может быть преобразован.", dialog.FileName);
                MessageBox.Show(this, String.Format("Пакет не прошёл проверку: {0}", ex.Message), "Преобразование пакета", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void SaveReport()
        {
            SaveFileDialog dialog = new SaveFileDialog { FileName = name, Filter = "Файлы отчета АНКЕТА (*.xtdd)|*.xtdd|Все файлы(*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllBytes(dialog.FileName, data);
            MessageBox.Show(this, String.Format("Отчёт сохранён в {0}", dialog.FileName), "Преобразование пакета", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        // Проверяет подписи пакета и возвращает подписанный файл, его имя и имена подписавших
        public static byte[] Check(byte[] packet, out string name, out string signers)
        {
            Dictionary<string, byte[]> entries = ElectroSignatureEngine.Unpack(packet);
            string signed = entries.Keys.FirstOrDefault(n => entries.ContainsKey(n + ".sig"));
            if (signed == null)
                throw new InvalidOperationException("в пакете нет подписанного файла.");
            SignedCms cms = new SignedCms(new ContentInfo(entries[signed]), true);
            cms.Decode(entries[signed + ".sig"]);
            cms.CheckSignature(true);
            name = signed;
            signers = String.Join(", ", cms.SignerInfos.Cast<SignerInfo>().Select(s => s.Certificate.GetNameInfo(X509NameType.SimpleName, false)));
            return entries[signed];
        }
    }
}
