using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using L2Launcher.Stubs;
using Xunit;

// Lang.Code, o BaseDir do launcher e as janelas são de todos os testes
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2Launcher.Tests
{
    /// <summary>
    /// Pasta servida pelo stand-in do servidor numa porta livre; os arquivos dela em arquivos/
    /// ficam numa pasta própria (Name), que o launcher cria no seu BaseDir.
    /// </summary>
    sealed class ServedFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "l2srv-" + Guid.NewGuid().ToString("N"));
        public readonly string Name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Url;
        readonly UpdateServer server;

        public ServedFolder()
        {
            Directory.CreateDirectory(Path.Combine(Root, "arquivos"));
            int port = Support.FreePort();
            server = new UpdateServer(Root, port);
            Url = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Onde o launcher põe os arquivos desta pasta.</summary>
        public string Local
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name); }
        }

        /// <summary>Grava um arquivo na pasta servida (caminho relativo com '/').</summary>
        public string Put(string relative, string text)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Um arquivo da atualização, em arquivos/Name/.</summary>
        public string PutFile(string relative, string text)
        {
            return Put("arquivos/" + Name + "/" + relative, text);
        }

        /// <summary>Configuração apontada para este servidor, com o jogo em Local.</summary>
        public Config Config()
        {
            Config c = new Config();
            c.Server = Url;
            c.FilesUrl = Url + "arquivos/";
            c.Game = Name + "/system/l2.exe";
            c.Id = "Teste";
            return c;
        }

        /// <summary>
        /// Configuração cujo servidor é a pasta arquivos/ daqui, com o manifesto dado no lugar do
        /// que o stand-in calcula (os arquivos dele ficam em arquivos/arquivos/).
        /// </summary>
        public Config ConfigWithManifest(string manifest)
        {
            Put("arquivos/manifest", manifest);
            Config c = Config();
            c.Server = Url + "arquivos/";
            c.FilesUrl = c.Server + "arquivos/";
            return c;
        }

        public void Dispose()
        {
            server.Dispose();
            foreach (string dir in new[] { Root, Local })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    static class Support
    {
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Pasta temporária do próprio teste.</summary>
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "l2t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Grava um script de shell com permissão de execução.</summary>
        public static string Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                         .Invoke(target, args);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>Processa as mensagens das janelas até done() valer (ou o tempo acabar).</summary>
        public static bool PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
