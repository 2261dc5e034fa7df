using System;
using DevExpress.XtraPrinting;

namespace torbetra.Common.Mediator
{
    public enum ExportEnum
    {
        Pdf,
        Rtf,
        Excel
    }

    public class Printing
    {
        readonly EditorMediator mediator;

        public Printing(EditorMediator mediator)
        {
            this.mediator = mediator;
        }

        public void Export(ExportEnum type, string ext)
        {
            throw new NotImplementedException();
        }

        public void Print()
        {
            throw new NotImplementedException();
        }

        public void ExportXtddToExcel()
        {
            throw new NotImplementedException();
        }
    }

    // Простой текст для печати
    public class TextLink : Link
    {
        public TextLink(string text, string fontName, float size)
        {
        }
    }
}
