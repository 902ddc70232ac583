/*
 * Exercises Updater in-process against a ServedFolder's local server, checking files on disk, the
 * UpdatedCount property and the UI snapshot after each run. Run creates a fresh UiState, runs the
 * updater synchronously and returns what the UI received, exposing the updater through an out
 * parameter. Some tests build their own manifest through ConfigWithManifest, whose files are
 * served from arquivos/arquivos/. Tests comparing message text first set the global Lang.Code to
 * Portuguese. FormatSize is checked under the invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace L2Launcher.Tests
{
    public class UpdaterTests
    {
        static UiSnapshot Run(Config cfg, bool full, out Updater up)
        {
            UiState ui = new UiState();
            up = new Updater(cfg, full, ui);
            up.Run();
            return ui.Take();
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes, 32 characters, the form used in the hand-written
        /// manifest lines below.
        /// </summary>
        static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void Update_downloads_what_is_missing_or_differs_then_reports_up_to_date()
        {
            Lang.Code = "pt";
            using (ServedFolder srv = new ServedFolder())
            {
                srv.Put("noticias", "# Novidades");
                srv.PutFile("a.txt", "novo a");
                srv.PutFile("sub dir/b.txt", "novo b");
                srv.PutFile("c.txt", "igual");
                // Local state: a.txt differs, c.txt matches and "sub dir/b.txt" is missing, so 2
                // of the 3 checked files must be downloaded.
                Directory.CreateDirectory(srv.Local);
                File.WriteAllText(Path.Combine(srv.Local, "a.txt"), "velho a");
                File.WriteAllText(Path.Combine(srv.Local, "c.txt"), "igual");
                Config cfg = srv.Config();
                Updater up;

                UiSnapshot snap = Run(cfg, false, out up);
                Assert.Equal(2, up.UpdatedCount);
                Assert.Equal("novo a", File.ReadAllText(Path.Combine(srv.Local, "a.txt")));
                Assert.Equal("novo b", File.ReadAllText(Path.Combine(srv.Local, "sub dir", "b.txt")));
                Assert.Equal("# Novidades", snap.News);
                Assert.Equal("Atualização concluída: 2 arquivo(s) atualizado(s).", snap.Status);
                Assert.Equal("3 arquivo(s) conferido(s) com o servidor.", snap.Detail);
                Assert.Equal(Tone.Ok, snap.Tone);
                // The cache lands in Local/system and is named after Config.Id, "Teste".
                Assert.True(File.Exists(Path.Combine(srv.Local, "system", "Teste.cache")));

                // With every file now matching, the second run downloads nothing.
                snap = Run(cfg, false, out up);
                Assert.Equal(0, up.UpdatedCount);
                Assert.Equal("Tudo atualizado! Pronto para jogar.", snap.Status);
            }
        }

        [Fact]
        public void Check_files_rehashes_what_the_cache_would_accept()
        {
            using (ServedFolder srv = new ServedFolder())
            {
                srv.PutFile("a.txt", "original");
                Config cfg = srv.Config();
                Updater up;
                Run(cfg, false, out up);
                string local = Path.Combine(srv.Local, "a.txt");
                DateTime stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(local, stamp);
                // This run stores the file's hash together with the 2020 timestamp set above.
                Run(cfg, false, out up);            // hash novo no cache, com esta data

                // "alterado" and "original" both have 8 characters, so size and date match the
                // cache entry and the quick run keeps the altered file; only the full run (true)
                // rehashes it and restores the original.
                File.WriteAllText(local, "alterado");   // mesmo tamanho, mesma data
                File.SetLastWriteTimeUtc(local, stamp);
                Run(cfg, false, out up);
                Assert.Equal(0, up.UpdatedCount);
                Run(cfg, true, out up);
                Assert.Equal(1, up.UpdatedCount);
                Assert.Equal("original", File.ReadAllText(local));
            }
        }

        [Fact]
        public void Address_that_is_no_update_server_is_refused_and_missing_news_are_tolerated()
        {
            Lang.Code = "pt";
            using (ServedFolder srv = new ServedFolder())
            {
                // An HTML page has no manifest header, so it is refused; no "noticias" file is
                // served, so the news pane gets the fallback text instead.
                Config cfg = srv.ConfigWithManifest("<html>outra coisa</html>");
                UiState ui = new UiState();
                LauncherException ex = Assert.Throws<LauncherException>(() => new Updater(cfg, false, ui).Run());
                Assert.Equal("O endereço configurado não é um servidor de atualização válido.", ex.Message);
                Assert.Equal("Não foi possível carregar as notícias.", ui.Take().News);
            }
        }

        [Fact]
        public void Unreachable_server_stops_at_the_news_request()
        {
            Config cfg = new Config();
            // A port that was free when probed has no listener, so the very first request fails
            // and the raw WebException surfaces.
            cfg.Server = "http://127.0.0.1:" + Support.FreePort() + "/";
            WebException ex = Assert.Throws<WebException>(() => new Updater(cfg, false, new UiState()).Run());
            Assert.Equal(WebExceptionStatus.ConnectFailure, ex.Status);
        }

        [Fact]
        public void Manifest_lines_that_are_malformed_or_leave_the_game_folder_are_dropped()
        {
            using (ServedFolder srv = new ServedFolder())
            {
                // Only this path stays inside the game folder; it is served under
                // arquivos/arquivos/ because ConfigWithManifest moves FilesUrl there.
                string ok = srv.Name + "/ok.txt";
                srv.Put("arquivos/arquivos/" + ok, "ok");
                string md5 = Md5("ok");
                // Only the first line, with its CRLF ending, is valid; the others use "..", a
                // leading '/', a backslash, a drive prefix, an empty segment, a 31-character hash,
                // a non-numeric size or no path, so 1 file is checked and 1 updated.
                Config cfg = srv.ConfigWithManifest(Updater.ManifestHeader + "\n" +
                    md5 + "\t2\t" + ok + "\r\n" +
                    md5 + "\t2\t../fora.txt\n" + md5 + "\t2\t" + srv.Name + "/../fora.txt\n" +
                    md5 + "\t2\t/fora.txt\n" + md5 + "\t2\t" + srv.Name + "\\fora.txt\n" + md5 + "\t2\tc:fora.txt\n" +
                    md5 + "\t2\t" + srv.Name + "//fora.txt\n" + md5.Substring(1) + "\t2\tcurto.txt\n" +
                    md5 + "\tdois\tnumero.txt\n" + md5 + "\t2\n");
                Updater up;
                UiSnapshot snap = Run(cfg, false, out up);
                Assert.Equal(1, up.UpdatedCount);
                Assert.Equal("1 arquivo(s) conferido(s) com o servidor.", snap.Detail);
                Assert.Equal("ok", File.ReadAllText(Path.Combine(srv.Local, "ok.txt")));
            }
        }

        [Fact]
        public void Download_that_never_matches_the_manifest_fails_after_three_tries()
        {
            using (ServedFolder srv = new ServedFolder())
            {
                string path = srv.Name + "/x.txt";
                srv.Put("arquivos/arquivos/" + path, "12345");
                // Manifest claims the MD5 of "54321" while "12345" is served; sizes agree at 5
                // bytes, so every download fails the hash check.
                Config cfg = srv.ConfigWithManifest(Updater.ManifestHeader + "\n" + Md5("54321") + "\t5\t" + path + "\n");
                DateTime start = DateTime.UtcNow;
                LauncherException ex = Assert.Throws<LauncherException>(() => new Updater(cfg, false, new UiState()).Run());
                Assert.StartsWith("Falha ao baixar " + path + ": ", ex.Message);
                // Half a second of slack below the summed pauses keeps the timing check from
                // flaking.
                Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(5.5));    // pausas de 1 + 2 + 3 s
                Assert.False(File.Exists(Path.Combine(srv.Local, "x.txt")));
                // A failed download leaves neither the target nor its .l2jtmp temporary file.
                Assert.False(File.Exists(Path.Combine(srv.Local, "x.txt.l2jtmp")));
            }
        }

        [Fact]
        public void File_that_cannot_be_replaced_gives_advice_without_retrying()
        {
            using (ServedFolder srv = new ServedFolder())
            {
                srv.PutFile("d.txt", "novo");
                // A directory in place of d.txt makes replacing the file impossible.
                Directory.CreateDirectory(Path.Combine(srv.Local, "d.txt"));
                DateTime start = DateTime.UtcNow;
                LauncherException ex = Assert.Throws<LauncherException>(() => new Updater(srv.Config(), false, new UiState()).Run());
                Assert.StartsWith("Não foi possível substituir " + srv.Name + "/d.txt.", ex.Message);
                // Finishing in under a second shows no retry pause was taken.
                Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(1));
                Assert.False(File.Exists(Path.Combine(srv.Local, "d.txt.l2jtmp")));
            }
        }

        [Fact]
        public void Sizes_are_shown_in_the_largest_unit_up_to_terabytes()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture fixes '.' as the decimal separator in the expected strings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("512 B", Updater.FormatSize(512));
                // 1536 / 1024 = 1.5, so KB with one decimal.
                Assert.Equal("1.5 KB", Updater.FormatSize(1536));
                Assert.Equal("10 MB", Updater.FormatSize(10485760));
                // 2^50 bytes is 1024 × 2^40, so it stays in TB as 1024 since no larger unit
                // exists.
                Assert.Equal("1024 TB", Updater.FormatSize(1L << 50));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }
    }
}
