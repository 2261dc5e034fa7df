// Stand-in for the DevExpress printing system (DevExpress.XtraPrinting, DevExpress.XtraPrintingLinks).
using System;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace DevExpress.XtraPrinting
{
    public class PrintingSystem
    {
        public void ExportToPdf(string path)
        {
            throw new NotImplementedException();
        }
    }

    public abstract class Link
    {
    }
}

namespace DevExpress.XtraPrintingLinks
{
    using DevExpress.XtraPrinting;

    public class CompositeLink
    {
        public CompositeLink(PrintingSystem ps)
        {
            Links = new List<Link>();
        }

        public bool Landscape { get; set; }
        public PaperKind PaperKind { get; set; }
        public List<Link> Links { get; private set; }

        public void CreateDocument()
        {
        }
    }
}
