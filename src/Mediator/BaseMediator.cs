/*
 * Base for objects that join a tree-list view with a report: keeps the view given at construction
 * and a settable report, and leaves handling of each control read during loading to subclasses.
 */
using torbetra.Common.ControlModel;
using torbetra.Common.View;

namespace torbetra.Common.Mediator
{
    public abstract class BaseMediator
    {
        protected BaseMediator(ITreeListWindow view)
        {
            View = view;
        }

        public ITreeListWindow View { get; private set; }

        public Report Report { get; set; }

        // Вызывается сериализатором для каждого прочитанного элемента
        public abstract void PostProcessingControlAdd(BaseControl control);
    }
}
