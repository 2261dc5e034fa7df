using System.Drawing;
using System.IO;

namespace torbetra.Common.Properties
{
    // Встроенные ресурсы программы
    public static class Resources
    {
        static Stream Open(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("torbetra.Common.Properties." + name);
        }

        static string ReadText(string name)
        {
            using (StreamReader reader = new StreamReader(Open(name)))
            {
                return reader.ReadToEnd();
            }
        }

        public static Image attach20
        {
            get { return Image.FromStream(Open("attach20.png")); }
        }

        public static string data_types
        {
            get { return ReadText("data_types.xsd"); }
        }

        public static string FSFM550P
        {
            get { return ReadText("FSFM550P.xsd"); }
        }
    }
}
