using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace L2Launcher.Tests
{
    public class FormTests
    {
        [Fact]
        public void Launcher_window_updates_and_shows_the_news_with_headings_and_bullets()
        {
            Lang.Code = "pt";
            using (ServedFolder srv = new ServedFolder())
            {
                srv.Put("noticias", "# Título\r\n- item um\r\n-sem espaço\r\nveja https://example.com\r\n\r\n");
                srv.PutFile("system/l2.exe", "jogo");
                using (LauncherForm form = new LauncherForm(srv.Config()))
                {
                    form.Show();
                    Label status = Support.Field<Label>(form, "lblStatus");
                    Assert.True(Support.PumpUntil(() => status.Text.StartsWith("Atualização concluída: 1"), 30), status.Text);
                    RichTextBox news = Support.Field<RichTextBox>(form, "news");
                    Assert.Equal("Título\n  •  item um\n-sem espaço\nveja https://example.com", news.Text);
                    Assert.True(Support.Field<PrimeButton>(form, "btnPlay").Enabled);
                }
            }
        }

        [Fact]
        public void Launcher_window_tells_when_the_server_cannot_be_reached()
        {
            Lang.Code = "pt";
            Config cfg = new Config();
            cfg.Server = "http://127.0.0.1:" + Support.FreePort() + "/";
            using (LauncherForm form = new LauncherForm(cfg))
            {
                form.Show();
                Label status = Support.Field<Label>(form, "lblStatus"), detail = Support.Field<Label>(form, "lblDetail");
                Assert.True(Support.PumpUntil(() => status.Text == "Não foi possível conectar ao servidor de atualização.", 30), status.Text);
                Assert.Equal("Verifique sua internet ou tente novamente em alguns minutos.", detail.Text);
                Assert.True(Support.PumpUntil(() => Support.Field<PrimeButton>(form, "btnCheck").Enabled, 5));
            }
        }

        [Fact]
        public void Classic_layout_without_banner_has_the_news_panel_and_only_links_with_address()
        {
            Lang.Code = "pt";
            Config cfg = new Config();
            cfg.Site = "site.test";
            cfg.Register = "cadastro.test";
            using (LauncherForm form = new LauncherForm(cfg))
            {
                float scale = Support.Field<float>(form, "scale");
                Assert.Equal(new Size((int)Math.Round(760 * scale), (int)Math.Round(470 * scale)), form.ClientSize);
                Assert.Null(form.Backdrop);
                Assert.NotNull(Support.Field<RichTextBox>(form, "news"));
                List<string> texts = form.Controls.OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("SITE", texts);
                Assert.Contains("CADASTRO", texts);
                Assert.DoesNotContain("DISCORD", texts);
                Assert.DoesNotContain("DOAÇÕES", texts);
            }
        }

        [Fact]
        public void Play_starts_the_game_in_its_folder_with_its_arguments_and_closes_the_launcher()
        {
            string dir = Support.TempDir();
            try
            {
                string game = Support.Script(Path.Combine(dir, "system", "l2.exe"), "pwd > \"$0.out\"; echo \"$@\" >> \"$0.out\"");
                Config cfg = new Config();
                cfg.Game = game;
                cfg.Arguments = "-a b";
                LauncherForm form = new LauncherForm(cfg);
                Support.Call(form, "Play");
                Assert.True(Support.PumpUntil(() => File.Exists(game + ".out") && File.ReadAllLines(game + ".out").Length == 2, 10));
                Assert.Equal(new[] { Path.Combine(dir, "system"), "-a b" }, File.ReadAllLines(game + ".out"));
                Assert.True(Support.PumpUntil(() => form.IsDisposed, 5));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Links_open_http_as_given_add_https_to_bare_addresses_and_refuse_other_schemes()
        {
            // sob o Mono, Process.Start(url) executa o caminho de mesmo nome na pasta atual
            string dir = Support.TempDir(), cwd = Environment.CurrentDirectory, opened = Path.Combine(dir, "abertos");
            try
            {
                Support.Script(Path.Combine(dir, "http:", "a.test", "x"), "echo http-a >> " + opened);
                Support.Script(Path.Combine(dir, "https:", "b.test"), "echo https-b >> " + opened);
                Support.Script(Path.Combine(dir, "https:", "b.test:8080"), "echo porta >> " + opened);
                Support.Script(Path.Combine(dir, "https:", "javascript:alert(1)"), "echo js >> " + opened);
                Support.Script(Path.Combine(dir, "javascript:alert(1)"), "echo js >> " + opened);
                Environment.CurrentDirectory = dir;
                LauncherForm.OpenUrl("http://a.test/x");
                LauncherForm.OpenUrl("b.test");
                LauncherForm.OpenUrl("b.test:8080");
                LauncherForm.OpenUrl("javascript:alert(1)");
                Assert.True(Support.PumpUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 2, 10));
                Thread.Sleep(500);
                Assert.Equal(new[] { "http-a", "https-b" }, File.ReadAllLines(opened).OrderBy(s => s));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Panel_reads_the_server_ini_before_each_update_and_keeps_it_when_that_fails()
        {
            Lang.Code = "en";
            try
            {
                using (ServedFolder srv = new ServedFolder())
                {
                    string ini = srv.Put("launcher.ini", "subtitulo_en=Remote tagline\nsite=remote.test\n");
                    srv.PutFile("system/l2.exe", "jogo");
                    Config cfg = srv.Config();
                    cfg.Values["subtitulo"] = "Embedded";
                    using (PanelForm panel = new PanelForm(cfg))
                    {
                        Label tagline = Support.Field<Label>(panel, "lblTagline");
                        Label site = Support.Field<Label[]>(panel, "links")[0];
                        PrimeButton check = Support.Field<PrimeButton>(panel, "btnCheck");
                        Label status = Support.Field<Label>(panel, "lblStatus");
                        Assert.Equal("Embedded", tagline.Text);
                        Assert.False(site.Visible);

                        panel.Show();
                        Assert.True(Support.PumpUntil(() => check.Enabled && status.Text == "Update complete: 1 file(s) updated.", 30), status.Text);
                        Assert.Equal("Remote tagline", tagline.Text);
                        Assert.True(site.Visible);
                        Assert.Equal("remote.test", site.Tag);
                        Assert.Equal("CHECK FILES", check.Text);

                        File.Delete(ini);
                        Support.Call(panel, "StartCheck", true);
                        Assert.True(Support.PumpUntil(() => check.Enabled && status.Text.StartsWith("Everything"), 30));
                        Assert.Equal("Remote tagline", tagline.Text);
                    }
                }
            }
            finally { Lang.Code = "pt"; }
        }

        [Fact]
        public void Panel_names_the_file_it_is_downloading()
        {
            Lang.Code = "en";
            try
            {
                using (ServedFolder srv = new ServedFolder())
                {
                    // um md5 que nunca confere deixa o download nas tentativas por alguns segundos
                    string path = srv.Name + "/x.txt";
                    srv.Put("arquivos/arquivos/" + path, "12345");
                    Config cfg = srv.ConfigWithManifest(Updater.ManifestHeader + "\n" + new string('0', 32) + "\t5\t" + path + "\n");
                    using (PanelForm panel = new PanelForm(cfg))
                    {
                        panel.Show();
                        Label status = Support.Field<Label>(panel, "lblStatus");
                        Assert.True(Support.PumpUntil(() => status.Text == "Downloading (1/1): " + path, 10), status.Text);
                        Assert.True(Support.PumpUntil(() => status.Text.StartsWith("Failed to download " + path), 15), status.Text);
                    }
                }
            }
            finally { Lang.Code = "pt"; }
        }

        [Fact]
        public void Win32_helpers_do_nothing_where_win32_is_absent()
        {
            using (Form form = new Form())
            {
                IntPtr handle = form.Handle;
                Native.DragWindow(handle);
                Native.RoundCorners(handle);
                Native.DarkScrollbars(handle);
                Native.HideCaret(handle);
            }
        }
    }
}
