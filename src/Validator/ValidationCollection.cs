using System.Collections.Generic;
using System.Linq;
using torbetra.Common.ControlModel;

namespace torbetra.Common.Validator
{
    // Ошибка проверки: незаполненное обязательное поле страницы
    public class CustomErrorInfo
    {
        public Page page;
        public BaseControl control;

        public override string ToString()
        {
            return string.Format("На странице «{0}» не заполнено обязательное поле «{1}»", page.Caption, control.Caption);
        }
    }

    public static class ValidationCollection
    {
        // Незаполненные обязательные поля страницы или, если страница не указана, всего отчёта
        public static List<CustomErrorInfo> GetError(string guid, Page page, bool SavingInProgress)
        {
            List<CustomErrorInfo> errors = new List<CustomErrorInfo>();
            Report report = ReportUtils.ReportPages.OfType<Report>().FirstOrDefault(r => r.guid == guid);
            if (report == null) return errors;
            foreach (Page current in page == null ? ReportUtils.ReportPages : new List<Page> { page })
            {
                ReportUtils.DoAction(current.Children, (x) =>
                {
                    if (x is SimpleEdit && x.IsMandatoryToFill && x.ParentPage == current && string.IsNullOrEmpty(x.Text))
                    {
                        errors.Add(new CustomErrorInfo { page = current, control = x });
                    }
                });
            }
            return errors;
        }
    }
}
