// Заменитель удалённого сервера (портала), которого здесь нет: на 127.0.0.1 отдаёт список и файлы
// моделей форм из папки models и сохраняет присланные POST-запросом пакеты в папку packets под их
// именем из адреса. Запуск: mono PortalServer.exe порт папка
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PortalServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = Listen(int.Parse(args[0]));
            Console.WriteLine("Сервер: http://127.0.0.1:{0}/models/ и /packets/, папка {1}", args[0], Path.GetFullPath(args[1]));
            Serve(listener, args[1]);
        }

        public static HttpListener Listen(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            return listener;
        }

        public static void Serve(HttpListener listener, string folder)
        {
            string models = Path.Combine(folder, "models");
            string packets = Path.Combine(folder, "packets");
            Directory.CreateDirectory(packets);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                Console.WriteLine("{0} {1}", request.HttpMethod, request.RawUrl);
                string name = Uri.UnescapeDataString(request.Url.Segments.Last());
                byte[] answer;
                if (request.HttpMethod == "POST")
                {
                    string path = Path.Combine(packets, name);
                    using (FileStream file = File.Create(path))
                        request.InputStream.CopyTo(file);
                    answer = Encoding.UTF8.GetBytes(String.Format("Пакет {0} принят: {1} байт", name, new FileInfo(path).Length));
                }
                else if (request.Url.AbsolutePath.EndsWith("/"))
                    answer = Encoding.UTF8.GetBytes(String.Join("\n", Directory.GetFiles(models).Select(Path.GetFileName)));
                else if (File.Exists(Path.Combine(models, name)))
                    answer = File.ReadAllBytes(Path.Combine(models, name));
                else
                {
                    context.Response.StatusCode = 404;
                    answer = Encoding.UTF8.GetBytes("Нет файла " + name);
                }
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
