using System.Drawing;
using System.Windows.Forms;

namespace torbetra.Common.View.Dialog
{
    public class HelpForm : Form
    {
        public HelpForm()
        {
            Text = "Справка";
            Size = new Size(600, 450);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(8), Text = string.Join("\n", new[] {
                "Файл: новый отчёт по модели формы, открыть и сохранить отчёт (.xtdd),",
                "сохранить и загрузить раздел (текущую страницу), таблицы страницы в CSV и из CSV,",
                "прикрепить файл (список файлов - над страницей; правая кнопка: открыть, сохранить, удалить).",
                "",
                "Отчёт: проверка обязательных полей, протокол контроля в PDF,",
                "экспорт в PDF, RTF и Excel, печать.",
                "",
                "Пакет: подписанный пакет отчёта, добавление подписи, подписанный архив нескольких отчётов,",
                "шифрование пакета, преобразование пакета в отчёт, отправка отчёта и документов.",
                "",
                "550-П: загрузка сообщения банка и сохранение уведомления о принятии или непринятии.",
                "",
                "Сервис: обновление форм с сервера, настройки сети (прокси), данные организации (ИНН, КПП)." }) });
            Button ok = new Button { Text = "Закрыть", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
