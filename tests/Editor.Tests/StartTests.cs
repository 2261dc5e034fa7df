using torbetra.Common.Mediator;
using torbetra.Common.View;
using Xunit;

// Windows Forms и libgdiplus под Mono не рассчитаны на параллельные тесты
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Editor.Tests
{
    public class StartTests
    {
        // Окно и посредник, соединённые как в Main, готовы к новому отчёту
        [Fact]
        public void WindowAndMediatorStartReadyForNewReport()
        {
            using (EditorView view = new EditorView())
            {
                EditorMediator mediator = new EditorMediator(view, null, "");
                Assert.Null(mediator.Report);
                Assert.False(view.SaveButton.Enabled);
                Assert.False(view.ValidateButton.Enabled);
                Assert.False(view.LoadTableOTKAZButton.Enabled);
                Assert.Equal(view.title, view.Text);
            }
        }
    }
}
