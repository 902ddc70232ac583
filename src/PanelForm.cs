using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace L2Launcher {
    /*
     * A janela compacta do layout=painel: moldura do sistema, logo (ou nome e subtítulo), links,
     * linhas de status e detalhe, barras do arquivo e do total, JOGAR e VERIFICAR ARQUIVOS; sem
     * notícias. Textos e links passam por cfg.Get, então valem as variantes chave_xx e o
     * launcher.ini do servidor, lido para cfg.Remote antes de cada atualização.
     */
    class PanelForm : Form {
        const int W = 520;
        const int H = 270;
        const int HeaderH = 70;

        readonly Config cfg;
        readonly Theme theme;
        readonly UiState ui = new UiState();
        readonly float scale;
        readonly System.Drawing.Image logo;

        Thread worker;
        Label lblName;
        Label lblTagline;
        Label lblStatus;
        Label lblDetail;
        PrimeBar barFile;
        PrimeBar barTotal;
        PrimeButton btnPlay;
        PrimeButton btnCheck;
        // site, discord, doações, cadastro, da esquerda para a direita
        readonly Label[] links = new Label[4];

        public PanelForm(Config cfg) {
            this.cfg = cfg;
            theme = Theme.For(cfg.ThemeName);
            logo = LauncherForm.LoadImage("logo");

            AutoScaleMode = AutoScaleMode.None;
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = theme.Bg;
            ForeColor = theme.Text;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(S(W), S(H));
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* fica o ícone padrão */ }

            lblName = MakeLabel(20, 10, W - 40, 36, new Font("Palatino Linotype", 20f, FontStyle.Bold), theme.Accent);
            lblTagline = MakeLabel(22, 46, W - 44, 18, new Font("Segoe UI", 8f), theme.Muted);
            lblName.Visible = lblTagline.Visible = logo == null;     // o logo já traz a marca

            for (int i = 0; i < links.Length; i++) {
                var l = MakeLabel(0, HeaderH + 6, 0, 22, new Font("Segoe UI Semibold", 8.5f), theme.Muted);
                l.TextAlign = ContentAlignment.MiddleCenter;
                l.Cursor = Cursors.Hand;
                l.MouseEnter += (s, e) => l.ForeColor = theme.Accent;
                l.MouseLeave += (s, e) => l.ForeColor = theme.Muted;
                l.Click += (s, e) => LauncherForm.OpenUrl((string)l.Tag);
                links[i] = l;
            }

            lblStatus = MakeLabel(24, 112, W - 48, 22, new Font("Segoe UI Semibold", 10.5f), theme.Text);
            lblDetail = MakeLabel(24, 136, W - 48, 18, new Font("Segoe UI", 8.5f), theme.Muted);
            barFile = new PrimeBar(theme); barFile.SetBounds(S(24), S(162), S(W - 48), Math.Max(3, S(5))); Controls.Add(barFile);
            barTotal = new PrimeBar(theme); barTotal.SetBounds(S(24), S(173), S(W - 48), S(12)); Controls.Add(barTotal);

            btnPlay = new PrimeButton(theme, true);
            btnPlay.Text = Lang.T("JOGAR", "PLAY", "JUGAR", "ИГРАТЬ");
            btnPlay.Font = new Font("Segoe UI Semibold", 13f);
            btnPlay.SetBounds(S(24), S(204), S(290), S(48));
            btnPlay.Enabled = false;
            btnPlay.Click += (s, e) => Play();
            Controls.Add(btnPlay);

            btnCheck = new PrimeButton(theme, false);
            btnCheck.Text = Lang.T("VERIFICAR ARQUIVOS", "CHECK FILES", "VERIFICAR ARCHIVOS", "ПРОВЕРИТЬ ФАЙЛЫ");
            btnCheck.Font = new Font("Segoe UI Semibold", 8.5f);
            btnCheck.SetBounds(S(326), S(204), S(W - 350), S(48));
            btnCheck.Enabled = false;
            btnCheck.Click += (s, e) => StartCheck(true);
            Controls.Add(btnCheck);

            ShowTexts();

            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) => RefreshUi();
            timer.Start();
        }

        int S(int v) {
            return (int)Math.Round(v * scale);
        }

        Label MakeLabel(int x, int y, int w, int h, Font font, Color color) {
            var l = new Label();
            l.SetBounds(S(x), S(y), S(w), S(h));
            l.Font = font;
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.AutoEllipsis = true;
            l.UseMnemonic = false;
            Controls.Add(l);
            return l;
        }

        /// <summary>Nome, subtítulo e links como cfg.Get os dá agora (embutido, chave_xx ou remoto).</summary>
        void ShowTexts() {
            string name = cfg.Get("nome", cfg.Name);
            Text = name;
            lblName.Text = name;
            lblTagline.Text = cfg.Get("subtitulo", cfg.Tagline);

            string[] urls = { cfg.Get("site", cfg.Site), cfg.Get("discord", cfg.Discord),
                              cfg.Get("doacoes", cfg.Donate), cfg.Get("cadastro", cfg.Register) };
            string[] texts = { Lang.T("SITE", "WEBSITE", "SITIO WEB", "САЙТ"), "DISCORD",
                               Lang.T("DOAÇÕES", "DONATE", "DONACIONES", "ПОЖЕРТВОВАНИЯ"),
                               Lang.T("CADASTRO", "REGISTER", "REGISTRO", "РЕГИСТРАЦИЯ") };
            // link sem endereço fica de fora e não deixa buraco
            int left = S(16);
            for (int i = 0; i < links.Length; i++) {
                links[i].Visible = !string.IsNullOrEmpty(urls[i]);
                if (!links[i].Visible) continue;
                links[i].Text = texts[i];
                links[i].Tag = urls[i];
                int w = TextRenderer.MeasureText(texts[i], links[i].Font).Width + S(14);
                links[i].SetBounds(left, links[i].Top, w, links[i].Height);
                left += w;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            var headerRect = new Rectangle(0, 0, ClientSize.Width, S(HeaderH));
            using (var hb = new LinearGradientBrush(headerRect, theme.HeaderTop, theme.Bg, 90f))
                g.FillRectangle(hb, headerRect);
            using (var pen = new Pen(theme.Line)) {
                g.DrawLine(pen, 0, S(HeaderH), ClientSize.Width, S(HeaderH));
                g.DrawLine(pen, S(24), S(102), ClientSize.Width - S(24), S(102));
            }
            if (logo != null) {
                int lh = S(56), lw = logo.Width * lh / logo.Height;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(logo, new Rectangle(S(20), (S(HeaderH) - lh) / 2, lw, lh));
            }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            LauncherForm.CleanupOldLaunchers(cfg.BaseDir);
            StartCheck(false);
        }

        // ------------------------------------------------------------------
        void StartCheck(bool full) {
            if (worker != null && worker.IsAlive) return;
            btnPlay.Enabled = false;
            btnCheck.Enabled = false;
            worker = new Thread(() => RunUpdater(full)) { IsBackground = true };
            worker.Start();
        }

        void RunUpdater(bool full) {
            // launcher.ini do servidor antes de cada atualização; se falhar, fica o Remote que havia
            try {
                cfg.Remote = Config.ParsePairs(Updater.DownloadText(cfg.Server + "launcher.ini", 10000));
                BeginInvoke((MethodInvoker)ShowTexts);
            } catch (Exception) { }

            Updater up = new Updater(cfg, full, ui);
            up.Compact = true;
            bool ok = false;
            try { up.Run(); ok = true; }
            catch (LauncherException lx) { Fail(lx.Message, ""); }
            catch (WebException wx) {
                Fail(Lang.T("Não foi possível conectar ao servidor de atualização.", "Could not connect to the update server.",
                            "No se pudo conectar al servidor de actualización.", "Не удалось подключиться к серверу обновлений."),
                     cfg.ShowServer ? wx.Message : Lang.T("Verifique sua internet ou tente novamente em alguns minutos.",
                            "Check your internet connection or try again in a few minutes.",
                            "Compruebe su conexión a internet o inténtelo de nuevo en unos minutos.",
                            "Проверьте подключение к интернету или повторите попытку через несколько минут."));
            }
            catch (UriFormatException) {
                Fail(Lang.T("Endereço do servidor inválido na configuração do launcher.", "Invalid server address in the launcher configuration.",
                            "Dirección del servidor no válida en la configuración del launcher.", "Неверный адрес сервера в настройках лаунчера."),
                     cfg.ShowServer ? cfg.Server : "");
            }
            catch (UnauthorizedAccessException uex) { Fail(Updater.PermissionMessage, uex.Message); }
            catch (Exception ex) { Fail(Lang.T("Erro: ", "Error: ", "Error: ", "Ошибка: ") + ex.Message, ""); }
            try { BeginInvoke((MethodInvoker)(() => OnUpdaterDone(up, ok))); } catch (InvalidOperationException) { }
        }

        void Fail(string status, string detail) {
            ui.Status(status, Tone.Error);
            ui.Detail(detail);
        }

        void OnUpdaterDone(Updater up, bool ok) {
            if (up.SelfUpdated && SelfUpdate.Restart(up.OldExe)) { Close(); return; }
            btnPlay.Enabled = true;
            btnCheck.Enabled = true;
            if (ok && !File.Exists(LauncherForm.GamePath(cfg)))
                Fail(Lang.T("Atualizado, mas não encontrei " + cfg.Game + ".", "Updated, but " + cfg.Game + " was not found.",
                            "Actualizado, pero no se encontró " + cfg.Game + ".", "Обновлено, но " + cfg.Game + " не найден."),
                     Lang.T("Coloque o " + Program.ExeName + " na pasta principal do jogo (onde fica a pasta system).",
                            "Put " + Program.ExeName + " in the game's main folder (the one with the system folder).",
                            "Coloque " + Program.ExeName + " en la carpeta principal del juego (la que tiene la carpeta system).",
                            "Поместите " + Program.ExeName + " в главную папку игры (где находится папка system)."));
        }

        void Play() {
            string path = LauncherForm.GamePath(cfg);
            if (!File.Exists(path)) {
                MessageBox.Show(this, Lang.T(
                    "Não encontrei o jogo em:\n" + path + "\n\nColoque o " + Program.ExeName + " na pasta principal do jogo (onde fica a pasta \"system\").",
                    "Game not found at:\n" + path + "\n\nPut " + Program.ExeName + " in the game's main folder (the one with the \"system\" folder).",
                    "No se encontró el juego en:\n" + path + "\n\nColoque " + Program.ExeName + " en la carpeta principal del juego (la que tiene la carpeta \"system\").",
                    "Игра не найдена:\n" + path + "\n\nПоместите " + Program.ExeName + " в главную папку игры (где находится папка \"system\")."),
                    cfg.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                Process.Start(new ProcessStartInfo(path, cfg.Arguments) {
                    WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(this, Lang.T("Não foi possível abrir o jogo:\n", "Could not start the game:\n",
                                             "No se pudo iniciar el juego:\n", "Не удалось запустить игру:\n") + ex.Message,
                                cfg.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (cfg.CloseOnPlay) Close();
        }

        void RefreshUi() {
            UiSnapshot snap = ui.Take();
            if (snap == null) return;
            lblStatus.Text = snap.Status;
            lblStatus.ForeColor = snap.Tone == Tone.Ok ? theme.Ok
                                : snap.Tone == Tone.Error ? theme.Error : theme.Text;
            lblDetail.Text = snap.Detail;
            barFile.Value = snap.FileProgress;
            barTotal.Value = snap.TotalProgress;
        }
    }
}
