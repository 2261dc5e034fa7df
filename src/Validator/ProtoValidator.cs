using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using torbetra.Common.ControlModel;
using torbetra.Common.Mediator;

namespace torbetra.Common.Validator
{
    public static class ProtoValidator
    {
        // Протокол контроля: значения отчёта по плоскому списку элементов, затем блок контроля
        public static string ProcessReport(List<BaseControl> controls)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(String.Format("Протокол контроля отчёта «{0}»", controls[0].ParentPage.Caption));
            foreach (BaseControl bc in controls)
            {
                Printing.AppendControl(text, bc);
            }
            text.AppendLine().AppendLine("Блок контроля");
            List<BaseControl> failed = controls.Where(x => x is SimpleEdit && x.IsMandatoryToFill && x.ParentPage != null && x.Text == "").ToList();
            foreach (BaseControl bc in failed)
            {
                text.AppendLine(new CustomErrorInfo { page = bc.ParentPage, control = bc }.ToString());
            }
            if (failed.Count == 0)
            {
                text.AppendLine("Ошибок контроля не обнаружено");
            }
            return text.ToString();
        }
    }
}
