/*
 * Runs a copy of the launcher under mono against a local update server and checks how it treats
 * the L2Launcher.exe that server publishes. Start builds an app folder under the served root,
 * writes launcher.ini pointing at the server URL, plants leftover files, publishes the given bytes
 * and starts the process, keeping it in the static field first. Each test then polls with
 * Support.PumpUntil and, in finally, kills every process whose command line holds that copy's
 * path. Running reports whether any live process command line matches a pattern, which is how a
 * restarted instance is detected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace L2Launcher.Tests
{
    public class SelfUpdateTests
    {
        /// <summary>
        /// The launcher built next to the test assembly; it is only copied and read, never run from
        /// here.
        /// </summary>
        static readonly string Launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2Launcher.exe");

        static bool Running(string pattern)
        {
            // pgrep -f matches against whole command lines and exits with 0 only when some process
            // matched; the pattern is quoted so a path with spaces stays one argument.
            Process p = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + pattern + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            p.WaitForExit();
            return p.ExitCode == 0;
        }

        /// <summary>
        /// Static, so only the latest Start's process is visible; tests sharing it rely on the
        /// assembly-wide ban on parallel tests.
        /// </summary>
        static Process first;

        /// <summary>
        /// Abre uma cópia do launcher numa pasta própria, com o INI externo apontando para srv,
        /// que serve "served" como o novo L2Launcher.exe.
        /// </summary>
        static string Start(ServedFolder srv, byte[] served, params string[] leftovers)
        {
            string app = Path.Combine(srv.Root, "app");
            Directory.CreateDirectory(app);
            string exe = Path.Combine(app, "L2Launcher.exe");
            File.Copy(Launcher, exe);
            File.WriteAllText(Path.Combine(app, "launcher.ini"), "servidor=" + srv.Url + "\r\n");
            foreach (string name in leftovers) File.WriteAllText(Path.Combine(app, name), "sobra de uma troca anterior");
            // The served folder's arquivos/ is where the server looks for files, so this becomes
            // the new launcher offered by the server.
            File.WriteAllBytes(Path.Combine(srv.Root, "arquivos", "L2Launcher.exe"), served);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = app, UseShellExecute = false };
            // MONO_IOMAP=all turns on Mono's mapping of Windows-style path case and separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            first = Process.Start(info);
            return exe;
        }

        static void Stop(string exe)
        {
            // pkill -f matches the copy's path anywhere in a command line, so it also ends a
            // restarted instance started with extra arguments.
            Process.Start("pkill", "-f \"" + exe + "\"").WaitForExit();
        }

        [Fact]
        public void Launcher_replaces_itself_restarts_and_removes_old_copies()
        {
            using (ServedFolder srv = new ServedFolder())
            {
                // Same program with four bytes appended, so its content differs from the running
                // copy and must be fetched.
                byte[] novo = File.ReadAllBytes(Launcher).Concat(new byte[] { 1, 2, 3, 4 }).ToArray();
                // A leftover .old from an earlier swap; success requires it to be gone as well.
                string exe = Start(srv, novo, "L2Launcher.exe.123.old");
                try
                {
                    Assert.True(Support.PumpUntil(() => first.HasExited && Directory.GetFiles(Path.GetDirectoryName(exe), "*.old").Length == 0, 60));
                    Assert.Equal(novo, File.ReadAllBytes(exe));
                    // The restarted copy is recognised by its path followed by Program.RestartArg
                    // on its command line.
                    Assert.True(Running(exe + " " + Program.RestartArg));
                }
                finally { Stop(exe); }
            }
        }

        [Fact]
        public void Launcher_that_is_not_this_one_is_refused_and_the_running_one_kept()
        {
            using (ServedFolder srv = new ServedFolder())
            {
                // baixado antes do .exe: o cache salvo ao fim da atualização mostra que ela acabou
                srv.Put("arquivos/A.txt", "a");
                // A different program served as the launcher, which the update must refuse.
                string exe = Start(srv, File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe")));
                try
                {
                    string cache = Path.Combine(Path.GetDirectoryName(exe), "system", "LineagePrime.cache");
                    // The cache file only appears once the whole update has ended, so it marks the
                    // point where the checks below are meaningful.
                    Assert.True(Support.PumpUntil(() => File.Exists(cache), 60));
                    Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(exe));
                    Assert.False(File.Exists(exe + ".l2jtmp"));
                    Assert.False(File.Exists(exe + ".old"));
                    // No restart means the refusal left the original process as the only one.
                    Assert.False(Running(exe + " " + Program.RestartArg));
                }
                finally { Stop(exe); }
            }
        }
    }
}
