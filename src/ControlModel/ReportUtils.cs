/*
 * Tree helpers over the control model. DoAction walks a list depth-first, visiting each control
 * before its children, and the other helpers build on it: collecting pages or controls of given
 * types, finding a control by name with a cache, and finding a control's top page through
 * ParentPage links, which must be set before that is used.
 */
using System;
using System.Collections.Generic;

namespace torbetra.Common.ControlModel
{
    public static class ReportUtils
    {
        // Страницы открытого отчёта: сам отчёт, затем все страницы в порядке дерева
        public static List<Page> ReportPages = new List<Page>();

        public static List<Page> GetAllPages(Report report)
        {
            List<Page> pages = new List<Page>();
            // The report itself is included, so it comes first in the list.
            DoAction(new List<BaseControl> { report }, (x) =>
            {
                if (x is Page) pages.Add(x as Page);
            });
            return pages;
        }

        // Отчёт (верхняя страница), которому принадлежит элемент
        public static Page ReportOf(BaseControl control)
        {
            // ParentPage links must already be set; a page without one is its own top.
            Page top = control as Page ?? control.ParentPage;
            while (top.ParentPage != null) top = top.ParentPage;
            return top;
        }

        // Элемент отчёта по имени; найденные запоминаются в словаре всех объектов
        public static BaseControl GetControlByName(Report report, string name)
        {
            object found;
            // A cached entry is reused only if it belongs to this report; otherwise the tree is
            // searched, the first match in walk order wins, and it replaces the cache entry.
            if (!Utils.Utils.dctWorkbook.TryGetValue(name, out found) || ReportOf((BaseControl)found) != report)
            {
                BaseControl control = null;
                DoAction(report.Children, (x) =>
                {
                    if (control == null && x.Name == name) control = x;
                });
                // An unknown name returns null and leaves the cache unchanged.
                if (control == null) return null;
                Utils.Utils.dctWorkbook[name] = found = control;
            }
            return found as BaseControl;
        }

        public static void GetControls(List<BaseControl> list, ref List<BaseControl> result, List<Type> types)
        {
            // Copied to a local because a lambda cannot use a ref parameter.
            List<BaseControl> found = result;
            DoAction(list, (x) =>
            {
                // Exact runtime type only: GridPage does not match a request for Page.
                if (types.Contains(x.GetType())) found.Add(x);
            });
        }

        public static void DoAction(List<BaseControl> list, Action<BaseControl> action)
        {
            foreach (BaseControl control in list)
            {
                // The action runs before the children are walked.
                action(control);
                DoAction(control.Children, action);
            }
        }
    }
}
