using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace torbetra.Utils
{
    public static class Utils
    {
        // Словарь всех объектов открытого отчёта по имени
        public static Dictionary<string, object> dctWorkbook = new Dictionary<string, object>();
    }

    public static class ErrorHelper
    {
        public static void Show(Exception err)
        {
            MessageBox.Show(err.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public class Config
    {
        public static string GetAppPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        // Модели форм лежат в папке Models рядом с программой
        public string ModelsPath
        {
            get { return Path.Combine(GetAppPath(), "Models"); }
        }
    }

    public class AppGlobal
    {
        public static readonly AppGlobal Instance = new AppGlobal();

        public Config Config = new Config();
    }
}
