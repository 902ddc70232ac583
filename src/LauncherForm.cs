/*
 * Builds and runs the launcher's borderless main window, in one of two layouts picked once in the
 * constructor: a full artwork layout when the embedded artwork image exists, otherwise a classic
 * header, banner or news and footer layout. After the window is shown, a background thread runs
 * the Updater and reports through a shared UiState. A 50 ms UI timer copies the latest snapshot of
 * that state into the labels, bars and news box. When the updater finishes, control returns to the
 * UI thread, which re-enables Play and Check and checks that the game executable exists. Play
 * starts the game from its own folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace L2Launcher {
    /*
     * Borderless window (no OS chrome), themed header (logo + server name + tagline),
     * links row, a panel with the news pulled from the update server, and a footer
     * with progress bars and the Play button. Because the window is borderless we
     * handle dragging ourselves (left mouse button -> Native.DragWindow in OnMouseDown).
     */
    class LauncherForm : Form {
        /// <summary>
        /// Settings read throughout: window text, links, news visibility, base folder, game path,
        /// launch arguments and close-on-play.
        /// </summary>
        readonly Config cfg;
        readonly Theme theme;
        /// <summary>
        /// Shared between the updater thread, which writes progress into it, and the UI timer,
        /// which reads it back through Take(). This is the only channel between the two threads.
        /// </summary>
        readonly UiState ui = new UiState();

        // geometry (logical px; real size is scaled by the system DPI so text stays crisp on 4K)
        readonly int W;
        readonly int H;          // 470 for the classic panel, 610 for the artwork launcher
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, set once in the constructor. Every logical
        /// coordinate passes through S() so the layout grows with the display, e.g. 1.5 at 144 DPI.
        /// </summary>
        readonly float scale;

        /// <summary>
        /// Fonts built once here and reused on every paint and when links are measured, so OnPaint
        /// creates none of its own.
        /// </summary>
        readonly Font titleBold;
        readonly Font titleRegular;
        readonly Font taglineFont;
        readonly Font sectionFont;
        readonly Font newsFont;
        readonly Font newsTitleFont;
        readonly Font linkFont;

        /// <summary>
        /// Embedded images. Any of them is null when its resource is missing or fails to load, and
        /// each use checks for that; art being non-null alone selects the artwork layout, its size,
        /// dragging and painting.
        /// </summary>
        readonly System.Drawing.Image banner;
        readonly System.Drawing.Image logo;
        readonly System.Drawing.Image art;
        readonly System.Drawing.Image center;

        /// <summary>
        /// Background thread running the updater. StartCheck checks it so that only one check runs
        /// at a time.
        /// </summary>
        Thread worker;
        Label lblStatus;
        Label lblDetail;
        Label lblPercent;
        /// <summary>
        /// Created only by AddNewsBox, so it stays null in the artwork layout and in the classic
        /// layout with a banner; ShowNews returns early in those cases.
        /// </summary>
        RichTextBox news;
        PrimeBar barFile;
        PrimeBar barTotal;
        PrimeButton btnPlay;
        PrimeButton btnCheck;

        /// <summary>
        /// The layout choice comes first because W and H, which every control position depends on,
        /// follow from whether the artwork loaded: 960x610 with artwork, 760x470 without.
        /// </summary>
        public LauncherForm(Config cfg) {
            this.cfg = cfg;
            theme = Theme.For(cfg.ThemeName);
            banner = LoadImage("banner");
            logo = LoadImage("logo");
            art = LoadImage("fundo");
            center = LoadImage("centro");
            W = art != null ? 960 : 760;
            H = art != null ? 610 : 470;

            // Automatic form scaling is turned off because every size is scaled by hand through
            // S(); leaving both on would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            // Reads DPI from a temporary Graphics for this window, e.g. 120 DPI gives scale 1.25,
            // so the 760x470 classic window becomes 950x588 pixels.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;

            titleBold = new Font("Palatino Linotype", 22f, FontStyle.Bold);
            titleRegular = new Font("Palatino Linotype", 22f, FontStyle.Regular);
            taglineFont = new Font("Segoe UI", 8f);
            sectionFont = new Font("Segoe UI Semibold", 8.5f);
            newsFont = new Font("Segoe UI", 10f);
            newsTitleFont = new Font("Segoe UI Semibold", 11.5f);
            linkFont = new Font("Segoe UI Semibold", 8.5f);

            Text = cfg.Name;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = theme.Bg;
            ForeColor = theme.Text;
            Font = new Font("Segoe UI", 9f);
            // ClientSize must be set after scale is known, since S() multiplies by it.
            ClientSize = new Size(S(W), S(H));
            DoubleBuffered = true;
            // Falls back to the default form icon when the executable's icon cannot be read.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* keep the default icon */ }

            if (art != null) BuildArtUi();
            else BuildUi();

            // Polls the shared UI state every 50 ms on the UI thread, so the worker thread never
            // touches controls directly. The timer runs for the life of the form.
            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) => RefreshUi();
            timer.Start();
        }

        int S(int v) {
            // Rounds to the nearest pixel rather than truncating, e.g. at scale 1.25 S(46) gives
            // 57.5, which rounds to 58 (banker's rounding to even).
            return (int)Math.Round(v * scale);
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000;      // CS_DROPSHADOW
                cp.Style |= 0x20000;           // WS_MINIMIZEBOX (minimize from the taskbar)
                return cp;
            }
        }

        /// <summary>
        /// Each AddLink call moves right leftwards by the width of the link it placed. Links
        /// therefore run right to left: the register link is nearest the window buttons and the
        /// website link is furthest from them. Links whose URL is empty are skipped without leaving
        /// a gap.
        /// </summary>
        void AddLinks(ref int right, int y) {
            AddLink(Lang.T("CADASTRO", "REGISTER"), cfg.Register, ref right, y);
            AddLink(Lang.T("DOAÇÕES", "DONATE"), cfg.Donate, ref right, y);
            AddLink("DISCORD", cfg.Discord, ref right, y);
            AddLink(Lang.T("SITE", "WEBSITE"), cfg.Site, ref right, y);
        }
        void BuildArtUi() {
            // Close and minimize are clickable labels rather than real buttons, placed near the
            // right edge of the logical width.
            var close = HeaderButton("r", W - 44, theme.Error);
            close.Click += (s, e) => Close();
            var mini = HeaderButton("0", W - 80, theme.Accent);
            mini.Click += (s, e) => WindowState = FormWindowState.Minimized;

            // Unlike the other coordinates, right is already in scaled pixels, because AddLink
            // subtracts measured text widths from it directly.
            int right = S(W - 92);
            // links only if any are configured, right-aligned next to the window buttons
            AddLinks(ref right, 12);

            // play / update button on the nearly-empty bottom-right corner of the artwork
            btnPlay = new PrimeButton(theme, true); btnPlay.SeeThrough = true;
            btnPlay.Text = Lang.T("JOGAR", "PLAY");
            btnPlay.Font = new Font("Palatino Linotype", 17f, FontStyle.Bold);
            btnPlay.SetBounds(S(W - 244), S(508), S(220), S(56));
            // Play and Check start disabled. OnUpdaterDone re-enables them after the first check
            // completes, even if that check failed.
            btnPlay.Enabled = false;
            btnPlay.Click += (s, e) => Play();
            Controls.Add(btnPlay);

            btnCheck = new PrimeButton(theme, false); btnCheck.SeeThrough = true;
            btnCheck.Text = Lang.T("VERIFICAR ARQUIVOS", "CHECK FILES");
            btnCheck.Font = new Font("Segoe UI Semibold", 8.5f);
            btnCheck.SetBounds(S(W - 244), S(572), S(220), S(28));
            btnCheck.Enabled = false;
            btnCheck.Click += (s, e) => StartCheck(true);
            Controls.Add(btnCheck);

            // status + progress bars + percentage along the bottom strip (compact, so the animation stays visible above them)
            const int rx = 24;
            // With W = 960 this gives 668 logical px, so the bars end at x = 692, 24 px before the
            // button column at W - 244 = 716. The percentage label takes the last 90 px of that
            // width.
            int rw = W - 24 - 24 - 220 - 24;                                    // stop short of the button column, percentage on the right
            lblStatus = MakeLabel(rx, 506, rw - 90, 22, new Font("Segoe UI Semibold", 10.5f), theme.Text);
            lblDetail = MakeLabel(rx, 529, rw - 90, 18, new Font("Segoe UI", 8.5f), theme.Muted);
            lblPercent = MakeLabel(rx + rw - 90, 520, 90, 26, new Font("Palatino Linotype", 13f, FontStyle.Bold), theme.Accent);
            lblPercent.TextAlign = ContentAlignment.MiddleRight;
            lblPercent.Text = "0%";
            // Math.Max keeps the thin per-file bar at least 3 px tall even if scaling rounds it
            // lower.
            barFile = new PrimeBar(theme); barFile.SeeThrough = true; barFile.SetBounds(S(rx), S(554), S(rw), Math.Max(3, S(4))); Controls.Add(barFile);
            barTotal = new PrimeBar(theme); barTotal.SeeThrough = true; barTotal.SetBounds(S(rx), S(563), S(rw), S(10)); Controls.Add(barTotal);

            var foot = MakeLabel(rx, 584, rw, 16, new Font("Segoe UI", 7.5f), theme.Muted);
            // TrimEnd removes trailing backslashes so the folder shows without a separator at its
            // end.
            foot.Text = Lang.T("Pasta: ", "Folder: ") + cfg.BaseDir.TrimEnd('\\') + "     •     v" + Program.Version;

            // all labels drawn over the art, so their backgrounds stay transparent
            foreach (Control c in Controls)
                if (c is Label) c.BackColor = Color.Transparent;
        }

        // classic launcher layout: banner at the top, or the news pane in its place when there is no banner
        void BuildUi() {
            var close = HeaderButton("r", W - 46, theme.Error);
            close.Click += (s, e) => Close();
            var mini = HeaderButton("0", W - 84, theme.Accent);
            mini.Click += (s, e) => WindowState = FormWindowState.Minimized;

            // Same starting edge as the artwork layout, but the buttons here sit a couple of
            // pixels further left (W - 46 and W - 84).
            int right = S(W - 92);          // right edge reserved for the window buttons
            AddLinks(ref right, 12);

            // banner under the header
            if (banner != null) {
                var b = new BannerBox(banner, theme.Line);
                b.SetBounds(S(24), S(94), S(W - 48), S(220));
                Controls.Add(b);
            } else {
                // The news panel starts a little lower than the banner (108 instead of 94) so that
                // OnPaint's NEWS caption at y 88 fits above it. Both end at y 314.
                AddNewsBox(24, 108, W - 48, 206, theme.Panel);           // no banner: the news panel takes its place
            }

            // ---- footer strip -------------------------------------------
            const int fx = 24;
            lblStatus = MakeLabel(fx, 330, 520, 24, new Font("Segoe UI Semibold", 10.5f), theme.Text);
            lblDetail = MakeLabel(fx, 356, 520, 20, new Font("Segoe UI", 8.5f), theme.Muted);

            // Per-file bar stacked just above the taller overall bar, both 520 logical px wide,
            // leaving room for the button column at x 566.
            barFile = new PrimeBar(theme); barFile.SetBounds(S(fx), S(384), S(520), Math.Max(3, S(5))); Controls.Add(barFile);
            barTotal = new PrimeBar(theme); barTotal.SetBounds(S(fx), S(397), S(520), S(12)); Controls.Add(barTotal);

            // Play button is the main action - it never moves; "Check files" tucks under it for a re-verify
            btnPlay = new PrimeButton(theme, true);
            btnPlay.Text = Lang.T("JOGAR", "PLAY");
            btnPlay.Font = new Font("Segoe UI Semibold", 13f);
            btnPlay.SetBounds(S(566), S(330), S(170), S(50));
            btnPlay.Enabled = false;
            btnPlay.Click += (s, e) => Play();
            Controls.Add(btnPlay);

            btnCheck = new PrimeButton(theme, false);
            btnCheck.Text = Lang.T("VERIFICAR ARQUIVOS", "CHECK FILES");
            btnCheck.Font = new Font("Segoe UI Semibold", 8.5f);
            btnCheck.SetBounds(S(566), S(388), S(170), S(26));
            btnCheck.Enabled = false;
            btnCheck.Click += (s, e) => StartCheck(true);
            Controls.Add(btnCheck);

            var foot = MakeLabel(fx, 438, W - 48, 20, new Font("Segoe UI", 8f), theme.Muted);
            // The server address appears in the footer only when ExternalIni is non-empty.
            foot.Text = (cfg.ExternalIni.Length > 0 ? Lang.T("Servidor: ", "Server: ") + cfg.Server + "     •     " : "") +
                        Lang.T("Pasta: ", "Folder: ") + cfg.BaseDir.TrimEnd('\\') + "     •     v" + Program.Version;
        }

        /// <summary>
        /// Arguments are logical px. The panel draws a one-pixel theme border in its own Paint
        /// handler, and the padding keeps the docked text box inside that border.
        /// </summary>
        void AddNewsBox(int x, int y, int w, int h, Color back) {
            var box = new Panel();
            box.SetBounds(S(x), S(y), S(w), S(h));
            box.BackColor = back;
            box.Padding = new Padding(S(16), S(12), S(4), S(12));
            box.Paint += (s, e) => { using (Pen pen = new Pen(theme.Line))
                e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1); };

            news = new RichTextBox();
            news.Dock = DockStyle.Fill;
            news.BorderStyle = BorderStyle.None;
            news.ReadOnly = true;
            news.BackColor = back;
            news.ForeColor = theme.Text;
            news.Font = newsFont;
            news.ScrollBars = RichTextBoxScrollBars.Vertical;
            // With URL detection on, links in the news text become clickable and are routed
            // through OpenUrl like the header links.
            news.DetectUrls = true;
            news.TabStop = false;
            news.Cursor = Cursors.Default;
            news.LinkClicked += (s, e) => OpenUrl(e.LinkText);
            // The Native calls need the control's window handle, so they run from HandleCreated
            // and GotFocus rather than straight after construction.
            news.HandleCreated += (s, e) => Native.DarkScrollbars(news.Handle);
            news.GotFocus += (s, e) => Native.HideCaret(news.Handle);

            box.Controls.Add(news);
            Controls.Add(box);
        }

        /// <summary>
        /// Returns null, not an exception, both when the named resource is missing and when its
        /// bytes are not a valid image. Callers treat null as "feature off".
        /// </summary>
        internal static System.Drawing.Image LoadImage(string resource) {
            try {
                using (var s = typeof(LauncherForm).Assembly.GetManifestResourceStream(resource)) {
                    if (s == null) return null;
                    // The memory stream is not disposed because a GDI+ image created from a stream
                    // keeps reading that stream for its whole lifetime. Copying into memory lets
                    // the resource stream close at the end of the using block.
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return System.Drawing.Image.FromStream(ms);
                }
            } catch { return null; }
        }

        /// <summary>
        /// Takes logical px and adds the label to the form itself. AutoEllipsis trims text that is
        /// too long with "...", and UseMnemonic off makes '&amp;' in status text show literally
        /// instead of as an accelerator.
        /// </summary>
        Label MakeLabel(int x, int y, int w, int h, Font font, Color color) {
            var l = new Label();
            l.SetBounds(S(x), S(y), S(w), S(h));
            l.Font = font;
            l.ForeColor = color;
            l.BackColor = theme.Bg;
            l.AutoEllipsis = true;
            l.UseMnemonic = false;
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// The glyph is a character in a symbol font. Only its colour changes on hover, to the
        /// given colour, and goes back to the muted colour on leave.
        /// </summary>
        Label HeaderButton(string glyph, int x, Color hover) {
            var b = new Label();
            b.Text = glyph;
            b.Font = new Font("Marlett", 10f);
            b.ForeColor = theme.Muted;
            b.BackColor = Color.Transparent;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.SetBounds(S(x), S(10), S(34), S(28));
            b.Cursor = Cursors.Hand;
            b.MouseEnter += (s, e) => b.ForeColor = hover;
            b.MouseLeave += (s, e) => b.ForeColor = theme.Muted;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Width comes from the measured text plus S(14) of padding. For example, text 60 px wide
        /// at scale 1 with right = 668 places the label at x 594, 74 px wide, and leaves right at
        /// 594 for the next link.
        /// </summary>
        void AddLink(string text, string url, ref int right, int y) {
            if (string.IsNullOrEmpty(url)) return;
            var l = new Label();
            l.Text = text;
            l.Font = linkFont;
            l.ForeColor = theme.Muted;
            l.BackColor = Color.Transparent;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.UseMnemonic = false;
            l.Cursor = Cursors.Hand;
            int w = TextRenderer.MeasureText(text, linkFont).Width + S(14);
            right -= w;
            l.SetBounds(right, S(y), w, S(24));
            l.MouseEnter += (s, e) => l.ForeColor = theme.Accent;
            l.MouseLeave += (s, e) => l.ForeColor = theme.Muted;
            l.Click += (s, e) => OpenUrl(url);
            Controls.Add(l);
        }

        internal static void OpenUrl(string url) {
            // only an explicit http(s) scheme is opened as-is; anything else with a ":" (e.g. javascript:, file:, ms-...)
            // is refused, so untrusted launcher.ini / news content can't lead to auto-execution. Schemeless values get https://.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                if (url.Contains(":")) return;             // refuse other / invalid schemes
                url = "https://" + url;
            }
            // Process.Start on a URL string hands it to the shell to open. Any failure is ignored,
            // so a bad link never surfaces an error.
            try { Process.Start(url); } catch { /* no browser? never mind */ }
        }

        // rounded corners (Windows 11) - safely no-op elsewhere
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Called from OnHandleCreated so it also runs if the window handle is ever recreated.
            Native.RoundCorners(this.Handle);
        }
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            ShowNews(null);          // "loading" until the fetch lands (no-op when there is no news panel)
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Cleanup runs before the update check. Both return at once because each starts its
            // own background thread.
            CleanupOldLaunchers(cfg.BaseDir);
            // false requests the normal startup check; the Check Files button passes true.
            StartCheck(false);
        }
        // remove leftover "<launcher exe>*.old" files in the background once they are free to delete
        internal static void CleanupOldLaunchers(string dir) {
            // Matches names beginning with the launcher's executable name and ending in .old
            // inside the base folder.
            string pattern = Program.ExeName + "*.old";
            new Thread(() => {
                // keep retrying (~10 s) while the files are still locked
                for (int i = 0; i < 20; i++) {
                    bool stuck = false;
                    try {
                        foreach (string f in System.IO.Directory.GetFiles(dir, pattern)) {
                            try { System.IO.File.Delete(f); } catch { stuck = true; }
                        }
                    } catch { break; }
                    if (!stuck) break;
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();
        }
        protected override void OnMouseDown(MouseEventArgs e) {           // drag the window from the header (anywhere on the artwork layout)
            base.OnMouseDown(e);
            // Only mouse-downs on the form surface arrive here, not on child controls. In the
            // artwork layout any such point starts a drag; in the classic layout only the top
            // S(78) px header band does.
            if (e.Button == MouseButtons.Left && (art != null || e.Y < S(HeaderH))) Native.DragWindow(this.Handle);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Skipping the base erase avoids repainting the background colour before OnPaint
            // covers the whole client area with the backdrop, which would cause flicker.
            if (art != null) return;                                     // the cached backdrop already holds the background
            base.OnPaintBackground(e);
        }

        // artwork backdrop: the full-bleed image (cover-fit + mirrored edges for tiling artwork) under a soft
        // dark scrim for text legibility, with a central crest (or a small emblem at the top-left)
        // and a darker footer strip. Cached as a bitmap and rebuilt only when the size changes.
        const int ArtH = 440;      // artwork panel height (logical px), bottom edge handed over to the footer band
        /// <summary>
        /// Logical y of the bottom strip. The crest is centred vertically within the area above it.
        /// </summary>
        const int StripY = 494;    // top of the bottom strip
        System.Drawing.Bitmap backdrop;
        /// <summary>
        /// Built lazily on first paint and rebuilt whenever the client size no longer matches the
        /// cached bitmap's size. In the classic layout it is always null.
        /// </summary>
        public System.Drawing.Bitmap Backdrop {
            get {
                if (art == null) return null;
                if (backdrop == null || backdrop.Width != ClientSize.Width || backdrop.Height != ClientSize.Height) BuildBackdrop();
                return backdrop;
            }
        }

        /// <summary>
        /// Drawing order matters, because each layer paints over the one before: background colour,
        /// artwork, side and top or bottom fades, solid fill below the art, crest or logo, rules,
        /// strip, glow, then the outer border.
        /// </summary>
        void BuildBackdrop() {
            int w = ClientSize.Width, h = ClientSize.Height;
            // The previous bitmap is disposed before being replaced, so at most one cached
            // backdrop exists.
            if (backdrop != null) backdrop.Dispose();
            backdrop = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(backdrop)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(theme.Bg);

                int ah = S(ArtH);
                // the art is full-bleed (fills the window, nothing stretched); TileFlipXY keeps any source area
                // outside the image mirrored, so tiling art has no seams - whole artwork, only the crop varies
                using (var attrs = new ImageAttributes()) {
                    attrs.SetWrapMode(WrapMode.TileFlipXY);
                    // Crops the art to the aspect ratio of the S(440)-tall art band, so DrawImage
                    // scales it evenly instead of stretching it.
                    RectangleF src = CoverSource(art, w, ah);
                    g.DrawImage(art, new Rectangle(0, 0, w, ah), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
                }
                // darken both sides (text reads over it) and soften into the window background at the bottom
                FillFade(g, new Rectangle(0, 0, S(110), ah), Color.FromArgb(150, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 0);
                FillFade(g, new Rectangle(w - S(110), 0, S(110), ah), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(150, 0, 0, 0), 0);
                FillFade(g, new Rectangle(0, 0, w, S(130)), Color.FromArgb(215, theme.Bg), Color.FromArgb(0, theme.Bg), 90);
                FillFade(g, new Rectangle(0, S(210), w, ah - S(210)), Color.FromArgb(0, theme.Bg), theme.Bg, 90);
                // Starts one pixel above the art band's bottom edge to cover any partly blended
                // last row left by the fades.
                using (var solid = new SolidBrush(theme.Bg)) g.FillRectangle(solid, 0, ah - 1, w, h - ah + 1);

                // centered server crest with a gold caption under it;
                // without a crest a small emblem at the top-left stands in
                if (center != null) {
                    int ch = S(250);
                    // Keeps the crest's aspect ratio at a fixed S(250) height. At scale 1, cy =
                    // (494 - (250 + 34)) / 2 = 105, which centres crest plus caption above the
                    // strip.
                    int cw = center.Width * ch / center.Height;
                    int cx = w / 2, cy = (S(StripY) - (ch + S(34))) / 2;
                    using (var gp = new GraphicsPath()) {                         // soft dark pool behind the crest only -
                        gp.AddEllipse(cx - cw * 0.75f, cy - S(30), cw * 1.5f, ch + S(90)); // keeps the artwork readable past the crest's edges
                        using (var pb = new PathGradientBrush(gp)) {
                            pb.CenterColor = Color.FromArgb(120, 0, 0, 0);
                            pb.SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) };
                            g.FillPath(pb, gp);
                        }
                    }
                    g.DrawImage(center, new System.Drawing.Rectangle(cx - cw / 2, cy, cw, ch));

                    const string sub = "INTERLUDE   •   PVP SERVER";               // centered gold caption under the crest
                    using (var subFont = new Font("Palatino Linotype", 10.5f, FontStyle.Bold)) {
                        Size sz = TextRenderer.MeasureText(g, sub, subFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        // Caption sits S(8) below the crest. Each flanking rule is 80 px long and
                        // starts 10 px from the caption's edge, centred on the caption's midline.
                        int by = cy + ch + S(8);
                        TextRenderer.DrawText(g, sub, subFont, new Point(cx - sz.Width / 2, by),
                            theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        int rc = by + sz.Height / 2;                              // gold rules flanking the caption
                        GoldRule(g, cx - sz.Width / 2 - S(90), cx - sz.Width / 2 - S(10), rc, 200);
                        GoldRule(g, cx + sz.Width / 2 + S(10), cx + sz.Width / 2 + S(90), rc, 200);
                    }
                } else if (logo != null) {                                        // no crest: small emblem at the top-left instead
                    // Logo width keeps the image's aspect ratio at a fixed height of S(72) px.
                    int lh = S(72), lw = logo.Width * lh / logo.Height;
                    using (var gp = new GraphicsPath()) {
                        gp.AddEllipse(-S(30), -S(30), lw + S(110), lh + S(70));
                        using (var pb = new PathGradientBrush(gp)) {
                            pb.CenterColor = Color.FromArgb(140, 0, 0, 0);
                            pb.SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) };
                            g.FillPath(pb, gp);
                        }
                    }
                    g.DrawImage(logo, new Rectangle(S(22), S(14), lw, lh));
                }

                // gold rule under the links row
                GoldRule(g, w - S(430), w - S(20), S(42), 90);

                // ---- bottom strip ----
                // darker bed, a gold rule along its top edge, a soft gold glow at its right end
                // and a thin gold inlay beside the button column
                int sy = S(StripY);
                var strip = new Rectangle(0, sy, w, h - sy);
                // Fills the strip from y S(494) to the bottom with a vertical dark gradient,
                // covering the solid fill laid down earlier.
                FillFade(g, strip, Color.FromArgb(16, 14, 13), Color.FromArgb(12, 11, 10), 90);
                GoldRule(g, 0, w, sy, 160);
                // A one-pixel-wide vertical line at w - S(256), just left of the button column.
                // The blend makes it clear at both ends and 90 alpha accent at its middle. The
                // brush rectangle is one pixel larger than the fill at each end so that both ends
                // are fully faded.
                using (var inlay = new LinearGradientBrush(new Rectangle(0, sy + S(10) - 1, 1, h - sy - S(20) + 2),
                                        Color.FromArgb(0, theme.Accent), Color.FromArgb(0, theme.Accent), 90)) {
                    var inlayBlend = new ColorBlend();
                    inlayBlend.Colors = new[] { Color.FromArgb(0, theme.Accent), Color.FromArgb(90, theme.Accent), Color.FromArgb(0, theme.Accent) };
                    inlayBlend.Positions = new[] { 0f, 0.5f, 1f };
                    inlay.InterpolationColors = inlayBlend;
                    g.FillRectangle(inlay, w - S(256), sy + S(10), Math.Max(1, S(1)), h - sy - S(20));
                }
                // The glow ellipse starts S(10) above the strip and extends past the right edge,
                // so the clip stops it spreading over the artwork above. ResetClip is needed
                // before the border is drawn.
                g.SetClip(strip);                                            // keep the glow inside the strip
                using (var gp = new GraphicsPath()) {
                    gp.AddEllipse(new Rectangle(w - S(270), sy - S(10), S(272), S(136)));
                    using (var pb = new PathGradientBrush(gp)) {
                        pb.CenterColor = Color.FromArgb(55, theme.Accent);
                        pb.SurroundColors = new[] { Color.FromArgb(0, theme.Accent) };
                        g.FillPath(pb, gp);
                    }
                }
                g.ResetClip();

                using (var line = new Pen(theme.Line)) g.DrawRectangle(line, 0, 0, w - 1, h - 1);
            }
        }

        // source rectangle of `image` that exactly fills a width x height area (cover-fit, centered)
        internal static RectangleF CoverSource(System.Drawing.Image image, int width, int height) {
            // Compares width/height ratios. Example: a 1920x1080 image into 960x440 gives target
            // 2.18 and source 1.78. The image is too tall, so the crop height is 1920 / 2.18 =
            // 880, and the result is (0, 100, 1920, 880). A wider image is instead cropped at the
            // sides.
            float target = (float)width / height, src = (float)image.Width / image.Height;
            if (src > target) { float cw = image.Height * target; return new RectangleF((image.Width - cw) / 2f, 0, cw, image.Height); }
            float ch = image.Width / target; return new RectangleF(0, (image.Height - ch) / 2f, image.Width, ch);
        }

        static void FillFade(Graphics g, Rectangle r, Color from, Color to, float angle) {
            // Empty rectangles are skipped because LinearGradientBrush cannot be built on a
            // zero-sized rectangle.
            if (r.Width <= 0 || r.Height <= 0) return;
            // The brush rectangle is made one pixel larger than the area filled so that the
            // gradient's wrap-around at its own edge falls outside the filled area.
            var box = r; box.Inflate(1, 1);
            using (var b = new LinearGradientBrush(box, from, to, angle)) g.FillRectangle(b, r);
        }

        // soft fading gold rule (transparent -> gold -> transparent)
        void GoldRule(Graphics g, int x1, int x2, int y, int alpha) {
            // Spans shorter than 4 px are skipped. Otherwise the colour runs clear to full alpha
            // over the first 20 %, stays solid to 80 %, then fades out.
            if (x2 - x1 < 4) return;
            var rule = new Rectangle(x1, y, x2 - x1, Math.Max(1, S(1)));
            using (var b = new LinearGradientBrush(new Rectangle(x1 - 1, y, x2 - x1 + 2, 1), Color.Transparent, Color.Transparent, 0f)) {
                var blend = new ColorBlend();
                blend.Colors = new[] { Color.FromArgb(0, theme.Accent), Color.FromArgb(alpha, theme.Accent), Color.FromArgb(alpha, theme.Accent), Color.FromArgb(0, theme.Accent) };
                blend.Positions = new[] { 0f, 0.2f, 0.8f, 1f };
                b.InterpolationColors = blend;
                g.FillRectangle(b, rule);
            }
        }

        /// <summary>
        /// Height in logical px of the classic header band. It is also the drag zone in
        /// OnMouseDown.
        /// </summary>
        const int HeaderH = 78;

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            int cw = ClientSize.Width, ch = ClientSize.Height;

            // The artwork layout paints only the cached backdrop. The header, lines and brand text
            // below belong to the classic layout.
            if (art != null) { g.DrawImageUnscaled(Backdrop, 0, 0); return; }        // artwork backdrop (cached)

            // header gradient
            var headerRect = new Rectangle(0, 0, cw, S(HeaderH));
            using (var hb = new LinearGradientBrush(headerRect, theme.HeaderTop, theme.Bg, 90f))
                g.FillRectangle(hb, headerRect);

            using (var pen = new Pen(theme.Line)) {
                g.DrawLine(pen, 0, S(HeaderH), cw, S(HeaderH));
                // Separator above the footer text at y 428 in the classic layout.
                g.DrawLine(pen, S(24), S(428), cw - S(24), S(428));
                g.DrawRectangle(pen, 0, 0, cw - 1, ch - 1);
            }

            // section caption over the news panel (only shown when there is no banner)
            if (banner == null)
                TextRenderer.DrawText(g, Lang.T("NOTÍCIAS", "NEWS"), sectionFont, new Point(S(24), S(88)),
                    theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            if (logo != null) {
                int lh = S(64);
                int lw = logo.Width * lh / logo.Height;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(logo, new System.Drawing.Rectangle(S(20), (S(HeaderH) - lh) / 2, lw, lh));
                // With a logo, the server name and tagline are not drawn.
                return;   // logo carries the brand; links are painted as controls in portrait mode
            }

            // split the server name at its first space: first word in the accent colour, the rest regular
            string first = cfg.Name, rest = "";
            int sp = cfg.Name.IndexOf(' ');
            // sp > 0 means a leading space does not split the name. For example, "Alpha Beta
            // Gamma" draws "Alpha" bold in the accent colour and "Beta Gamma" S(8) px after it in
            // regular text.
            if (sp > 0) { first = cfg.Name.Substring(0, sp); rest = cfg.Name.Substring(sp + 1); }

            Point brand = new Point(S(24), S(10));
            var firstSize = TextRenderer.MeasureText(g, first, titleBold, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, first, titleBold, brand, theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (rest.Length > 0)
                TextRenderer.DrawText(g, rest, titleRegular, new Point(brand.X + firstSize.Width + S(8), brand.Y),
                    theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The tagline goes under the first word, offset by the first word's measured height,
            // so its position follows the title font.
            if (cfg.Tagline.Length > 0)
                TextRenderer.DrawText(g, cfg.Tagline, taglineFont,
                    new Point(brand.X + S(2), brand.Y + firstSize.Height + S(2)),
                    theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        // ------------------------------------------------------------------
        void StartCheck(bool full) {
            // A click while a check is already running is ignored instead of starting a second
            // updater.
            if (worker != null && worker.IsAlive) return;
            btnPlay.Enabled = false;
            btnCheck.Enabled = false;
            // Background thread, so the process can exit while an update is still running.
            worker = new Thread(() => RunUpdater(full)) { IsBackground = true };
            worker.Start();
        }

        void RunUpdater(bool full) {
            Updater up = new Updater(cfg, full, ui);
            bool ok = false;
            // Catch clauses run from specific to general, so each known failure gets its own
            // message before the generic Exception handler. ShowServer decides whether technical
            // detail such as the server address is shown.
            try { up.Run(); ok = true; }
            catch (LauncherException lx) { Fail(lx.Message, ""); }
            catch (WebException wx) { Fail(Lang.T("Não foi possível conectar ao servidor de atualização.", "Could not connect to the update server."), cfg.ShowServer ? wx.Message : Lang.T("Verifique sua internet ou tente novamente em alguns minutos.", "Check your internet connection or try again in a few minutes.")); }
            catch (UriFormatException) { Fail(Lang.T("Endereço do servidor inválido na configuração do launcher.", "Invalid server address in the launcher configuration."), cfg.ShowServer ? cfg.Server : ""); }
            catch (UnauthorizedAccessException uex) { Fail(Updater.PermissionMessage, uex.Message); }
            catch (Exception ex) { Fail(Lang.T("Erro: ", "Error: ") + ex.Message, ""); }
            // Hands completion back to the UI thread. If the form's handle is already gone (e.g.
            // closed during the update), BeginInvoke throws InvalidOperationException, which is
            // swallowed.
            try { BeginInvoke((MethodInvoker)(() => OnUpdaterDone(up, ok))); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Errors go through the shared UiState, not the labels, so this is callable from the
        /// worker thread. The next timer tick paints the message in the error colour.
        /// </summary>
        void Fail(string status, string detail) {
            ui.Status(status, Tone.Error);
            ui.Detail(detail);
        }

        void OnUpdaterDone(Updater up, bool ok) {
            // When the updater replaced the launcher and a restart succeeded, the form closes
            // right away without re-enabling anything.
            if (up.SelfUpdated && SelfUpdate.Restart(up.OldExe)) { Close(); return; }
            btnPlay.Enabled = true;
            btnCheck.Enabled = true;
            // Only after a successful update, a missing game file produces an error status. This
            // stays visible until something writes new state to ui.
            if (ok && !File.Exists(GamePath(cfg)))
                Fail(Lang.T("Atualizado, mas não encontrei " + cfg.Game + ".", "Updated, but " + cfg.Game + " was not found."),
                     Lang.T("Coloque o " + Program.ExeName + " na pasta principal do jogo (onde fica a pasta system).",
                            "Put " + Program.ExeName + " in the game's main folder (the one with the system folder)."));
        }

        internal static string GamePath(Config cfg) {
            // GetFullPath throws on malformed paths; in that case the raw configured game value is
            // returned.
            try { return Path.GetFullPath(Path.Combine(cfg.BaseDir, cfg.Game)); }
            catch { return cfg.Game; }
        }

        void Play() {
            string path = GamePath(cfg);
            // Checked again at click time because the file may have changed since the update
            // finished. The user gets a dialog instead of a status line.
            if (!File.Exists(path)) {
                MessageBox.Show(this, Lang.T(
                    "Não encontrei o jogo em:\n" + path + "\n\nColoque o " + Program.ExeName + " na pasta principal do jogo (onde fica a pasta \"system\").",
                    "Game not found at:\n" + path + "\n\nPut " + Program.ExeName + " in the game's main folder (the one with the \"system\" folder)."),
                    cfg.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                // The working directory is set to the game's own folder so that relative paths
                // used by the game resolve there, not in the launcher's folder.
                Process.Start(new ProcessStartInfo(path, cfg.Arguments) {
                    WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(this, Lang.T("Não foi possível abrir o jogo:\n", "Could not start the game:\n") + ex.Message, cfg.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (cfg.CloseOnPlay) Close();
        }

        // ------------------------------------------------------------------
        void RefreshUi() {
            // A null snapshot leaves every control as it is until the next tick.
            UiSnapshot snap = ui.Take();
            if (snap == null) return;
            lblStatus.Text = snap.Status;
            lblStatus.ForeColor = snap.Tone == Tone.Ok ? theme.Ok
                                : snap.Tone == Tone.Error ? theme.Error : theme.Text;
            lblDetail.Text = snap.Detail;
            barFile.Value = snap.FileProgress;
            barTotal.Value = snap.TotalProgress;
            // Clamps total progress to 0..1 and rounds down, e.g. 0.537 shows 53% and 1.2 shows
            // 100%. The label exists only in the artwork layout.
            if (lblPercent != null) lblPercent.Text = ((int)Math.Floor(Math.Max(0.0, Math.Min(1.0, snap.TotalProgress)) * 100)) + "%";
            // The news box is redrawn only when the snapshot says the news text changed, so the 50
            // ms ticks do not keep resetting its scroll position.
            if (snap.NewsChanged) ShowNews(snap.News);
        }

        /// <summary>
        /// null means the fetch is still in flight and whitespace means no news. Otherwise each
        /// line is styled: lines starting with '#' become accent titles with the hashes removed, "-
        /// " lines become indented bullets, and other lines are plain text.
        /// </summary>
        void ShowNews(string text) {
            if (news == null) return;
            news.Clear();
            if (text == null) { AppendNews(Lang.T("Carregando notícias...", "Loading news..."), newsFont, theme.Muted); return; }   // fetch in flight
            if (text.Trim().Length == 0) { AppendNews(Lang.T("Nenhuma notícia no momento.", "No news at the moment."), newsFont, theme.Muted); return; }

            // Line endings are normalised and trailing newlines dropped, and newlines are re-added
            // between lines only. "# Patch\n- Fixes\n" therefore becomes the title "Patch" and "
            // •  Fixes" with no empty last line.
            string[] lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                string line = lines[i], nl = (i < lines.Length - 1) ? "\n" : "";
                if (line.StartsWith("#")) {
                    AppendNews(line.TrimStart('#').Trim() + nl, newsTitleFont, theme.Accent);
                } else if (line.StartsWith("- ")) {
                    AppendNews("  •  " + line.Substring(2) + nl, newsFont, theme.Text);
                } else {
                    AppendNews(line + nl, newsFont, theme.Text);
                }
            }
            // Returns to the top after appending, since each append leaves the view at the end.
            news.SelectionStart = 0;
            news.ScrollToCaret();
        }

        void AppendNews(string s, Font font, Color color) {
            // Moves an empty selection to the end and sets its font and colour before appending,
            // so only the new text takes that style.
            news.SelectionStart = news.TextLength;
            news.SelectionLength = 0;
            news.SelectionFont = font;
            news.SelectionColor = color;
            news.AppendText(s);
        }
    }
}
