/*
 * Entry point: creates the editor window, hands it with the optional first argument to an
 * EditorMediator, and runs the message loop until the window closes.
 */
using System;
using System.Windows.Forms;
using torbetra.Common.View;

namespace torbetra.Common.Mediator
{
    public static class EditorApp
    {
        public static EditorView MainView;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            MainView = new EditorView();
            new EditorMediator(MainView, null, args.Length > 0 ? args[0] : "");
            Application.Run(MainView);
        }
    }
}
