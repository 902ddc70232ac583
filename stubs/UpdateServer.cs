// Stand-in do servidor de atualização do launcher (o servidor real não faz parte deste
// repositório). Serve uma pasta por HTTP em 127.0.0.1:
//   GET noticias          -> arquivo noticias da pasta (texto UTF-8)
//   GET launcher.ini      -> arquivo launcher.ini da pasta (INI remoto do painel)
//   GET manifest          -> cabeçalho do manifesto + "md5<TAB>tamanho<TAB>caminho" de cada
//                            arquivo em arquivos/, calculado a cada pedido
//   GET arquivos/<path>   -> bytes do arquivo (query ignorada, nada fora de arquivos/)
//   qualquer outra coisa  -> 404
// Uso: mono UpdateServer.exe <pasta> [porta]   (porta padrão 8090)
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace L2Launcher.Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        // a mesma primeira linha que o Updater exige no manifesto
        const string ManifestHeader = "# LanleVel manifest";

        readonly string root;
        readonly HttpListener listener = new HttpListener();

        public UpdateServer(string folder, int port)
        {
            root = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: UpdateServer.exe <pasta> [porta]");
                Environment.Exit(2);
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 8090;
            new UpdateServer(args[0], port);
            Console.WriteLine("Servindo " + args[0] + " em http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }      // listener fechado
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            try
            {
                string[] parts = ctx.Request.Url.AbsolutePath.TrimStart('/').Split('/');
                for (int i = 0; i < parts.Length; i++) parts[i] = Uri.UnescapeDataString(parts[i]);

                byte[] body = null;
                if (parts.Length == 1 && (parts[0] == "noticias" || parts[0] == "launcher.ini"))
                    body = ReadIfExists(Path.Combine(root, parts[0]));
                else if (parts.Length == 1 && parts[0] == "manifest")
                    body = Encoding.UTF8.GetBytes(Manifest());
                else if (parts.Length > 1 && parts[0] == "arquivos" && Array.TrueForAll(parts, IsPlainSegment))
                    body = ReadIfExists(Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));

                if (body == null)
                {
                    ctx.Response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("404");
                }
                else if (parts[0] != "arquivos")
                {
                    ctx.Response.ContentType = "text/plain; charset=utf-8";
                }
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception) { }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        // nada de "..", "." ou separadores dentro de um segmento: só o que está em arquivos/
        static bool IsPlainSegment(string s)
        {
            return s.Length > 0 && s != "." && s != ".." && s.IndexOf('/') < 0 && s.IndexOf('\\') < 0;
        }

        static byte[] ReadIfExists(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        string Manifest()
        {
            StringBuilder b = new StringBuilder(ManifestHeader).Append('\n');
            string files = Path.Combine(root, "arquivos");
            if (!Directory.Exists(files)) return b.ToString();
            string[] all = Directory.GetFiles(files, "*", SearchOption.AllDirectories);
            Array.Sort(all, StringComparer.Ordinal);
            using (MD5 md5 = MD5.Create())
            {
                foreach (string file in all)
                {
                    byte[] data = File.ReadAllBytes(file);
                    string hex = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                    string rel = file.Substring(files.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    b.Append(hex).Append('\t').Append(data.Length).Append('\t').Append(rel).Append('\n');
                }
            }
            return b.ToString();
        }
    }
}
