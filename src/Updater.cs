/*
 * Keeps a local game folder in step with an update server and reports each step through the UI
 * object. Run fetches a news text and a tab-separated manifest, checks every listed file against
 * its size and MD5, downloads the mismatched ones and reports overall and per-file progress.
 * Verification uses a LocalCache keyed by path, length and last-write ticks, so unchanged files
 * skip rehashing unless fullCheck is set. Each download goes to a ".l2jtmp" file beside its
 * target, is checked, then moved into place; the running executable gets its own validated swap.
 * The Cancel flag is polled from loops and callbacks and surfaces as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace L2Launcher
{
    internal class Updater
    {
        /// <summary>
        /// ParseManifest rejects any manifest whose text does not start with this prefix;
        /// afterwards the header line, like every line starting with '#', is skipped as a comment.
        /// </summary>
        public const string ManifestHeader = "# LanleVel manifest";

        private readonly Config cfg;
        private readonly bool fullCheck;
        private readonly UiState ui;
        /// <summary>
        /// Null until Run creates it, so Verify, IsUpToDate and DownloadAll only work when called
        /// from within Run.
        /// </summary>
        private LocalCache cache;

        /// <summary>
        /// Set only by Install after the running executable was replaced; OldExe then holds the
        /// path the previous executable was renamed to.
        /// </summary>
        public bool SelfUpdated;
        public string OldExe;

        /// <summary>
        /// Incremented once per file installed by DownloadAll; Run picks its final message by
        /// whether this is still zero.
        /// </summary>
        public int UpdatedCount;

        /// <summary>
        /// When true, status lines carry the file index and path and the download detail shows
        /// totals only; otherwise the status shows counts and the detail leads with the path.
        /// </summary>
        public bool Compact;

        /// <summary>
        /// Declared volatile so a write from another thread is seen by CheckCancel; cancellation
        /// takes effect only where CheckCancel is called, between files and between read chunks.
        /// </summary>
        public volatile bool Cancel;

        private void CheckCancel()
        {
            if (Cancel)
            {
                throw new OperationCanceledException();
            }
        }

        public static string PermissionMessage
        {
            get
            {
                return Lang.T("Sem permissão para gravar na pasta do jogo. Execute o launcher como administrador ou mova o jogo para fora de \"Arquivos de Programas\".",
                              "No permission to write to the game folder. Run the launcher as administrator or move the game out of \"Program Files\".");
            }
        }

        public Updater(Config cfg, bool fullCheck, UiState ui)
        {
            this.cfg = cfg;
            this.fullCheck = fullCheck;
            this.ui = ui;
        }

        /// <summary>
        /// Order is news, manifest, verify, download; any failure fetching or parsing the manifest
        /// propagates to the caller before the cache is opened.
        /// </summary>
        public void Run()
        {
            ui.Status(Lang.T("Conectando ao servidor de atualização...", "Connecting to the update server...",
                             "Conectando al servidor de actualización...", "Подключение к серверу обновлений..."), Tone.Normal);
            ui.Detail(cfg.ShowServer ? cfg.Server : "");
            ui.Progress(0, 0);

            string noticeFailed = Lang.T("Não foi possível carregar as notícias.", "Could not load the news.");
            try
            {
                ui.News(DownloadText(cfg.Server + "noticias", 10000));
            }
            catch (WebException e)
            {
                ui.News(noticeFailed);
                // Connection, name-resolution and timeout failures are rethrown because the
                // manifest comes from the same server; other news failures only replace the news
                // text.
                if (e.Status == WebExceptionStatus.ConnectFailure
                    || e.Status == WebExceptionStatus.NameResolutionFailure
                    || e.Status == WebExceptionStatus.Timeout)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                ui.News(noticeFailed);
            }

            // The manifest gets 120 s against 10 s for the news, and its text must pass
            // ParseManifest's header check.
            List<RemoteFile> manifest = ParseManifest(DownloadText(cfg.Server + "manifest", 120000));

            cache = new LocalCache(CacheFile());
            try
            {
                List<RemoteFile> pending = Verify(manifest);
                if (pending.Count > 0)
                {
                    DownloadAll(pending);
                }
            }
            finally
            {
                // Saving in finally keeps hashes computed before a cancel or download failure, so
                // the next run can skip rehashing those files.
                cache.Save();
            }

            ui.Progress(1, 1);
            if (UpdatedCount == 0)
            {
                ui.Status(Lang.T("Tudo atualizado! Pronto para jogar.", "Everything is up to date! Ready to play.",
                                 "¡Todo actualizado! Listo para jugar.", "Всё обновлено! Можно играть."), Tone.Ok);
            }
            else
            {
                ui.Status(string.Format(Lang.T("Atualização concluída: {0} arquivo(s) atualizado(s).", "Update complete: {0} file(s) updated.",
                                               "Actualización completa: {0} archivo(s) actualizado(s).", "Обновление завершено: файлов обновлено: {0}."), UpdatedCount), Tone.Ok);
            }
            ui.Detail(string.Format(Lang.T("{0} arquivo(s) conferido(s) com o servidor.", "{0} file(s) checked against the server.",
                                           "{0} archivo(s) verificado(s) con el servidor.", "Проверено файлов: {0}."), manifest.Count));
        }

        /// <summary>
        /// The overall ratio is measured in declared bytes: done advances by each file's manifest
        /// size whether it was hashed, read from cache or rejected on size. Example: sizes 100 and
        /// 300 give an overall bar of 0.25 after the first file.
        /// </summary>
        private List<RemoteFile> Verify(List<RemoteFile> files)
        {
            List<RemoteFile> pending = new List<RemoteFile>();
            long total = 0;
            foreach (RemoteFile f in files)
            {
                total += f.Size;
            }

            long done = 0;
            for (int i = 0; i < files.Count; i++)
            {
                RemoteFile f = files[i];
                CheckCancel();
                if (Compact)
                {
                    ui.Status(string.Format(Lang.T("Verificando ({0}/{1}): {2}", "Checking ({0}/{1}): {2}",
                                                   "Verificando ({0}/{1}): {2}", "Проверка ({0}/{1}): {2}"), i + 1, files.Count, f.Path), Tone.Normal);
                }
                else
                {
                    ui.Status(string.Format(Lang.T("Verificando arquivos... {0} de {1}", "Checking files... {0} of {1}"), i + 1, files.Count), Tone.Normal);
                }
                ui.Detail(f.Path);

                if (!IsUpToDate(f, done, total))
                {
                    pending.Add(f);
                }
                done += f.Size;
                ui.Progress(1, Ratio(done, total));
            }
            return pending;
        }

        /// <summary>
        /// A missing file or a length different from the manifest size fails at once without
        /// hashing. Only equal-length files are hashed or looked up in the cache; fullCheck skips
        /// the lookup but still refreshes the entry. The final comparison works because both sides
        /// are lowercase hex.
        /// </summary>
        private bool IsUpToDate(RemoteFile f, long doneBefore, long total)
        {
            FileInfo info = new FileInfo(LocalPath(f.Path));
            if (!info.Exists || info.Length != f.Size)
            {
                return false;
            }

            long ticks = info.LastWriteTimeUtc.Ticks;
            string hashed = fullCheck ? null : cache.Get(f.Path, info.Length, ticks);
            if (hashed == null)
            {
                // The callback adds to the captured counter. The first progress value is per file
                // and the second is overall.
                long hashedSoFar = 0;
                hashed = HashFile(info.FullName, delegate(int n)
                {
                    CheckCancel();
                    hashedSoFar += n;
                    ui.Progress(Ratio(hashedSoFar, f.Size), Ratio(doneBefore + hashedSoFar, total));
                });
                // The computed hash is stored even when it does not match, so a later run reaches
                // the same mismatch from the cache without rereading the file.
                cache.Put(f.Path, info.Length, ticks, hashed);
            }
            return hashed == f.Md5;
        }

        /// <summary>
        /// Here total covers only the pending files, so the overall bar measures download bytes
        /// rather than the whole manifest. The speed shown is an average since the first download
        /// began, not an instantaneous rate.
        /// </summary>
        private void DownloadAll(List<RemoteFile> pending)
        {
            long total = 0;
            foreach (RemoteFile f in pending)
            {
                total += f.Size;
            }

            long done = 0;
            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 0; i < pending.Count; i++)
            {
                RemoteFile f = pending[i];
                CheckCancel();
                if (Compact)
                {
                    ui.Status(string.Format(Lang.T("Baixando ({0}/{1}): {2}", "Downloading ({0}/{1}): {2}",
                                                   "Descargando ({0}/{1}): {2}", "Загрузка ({0}/{1}): {2}"), i + 1, pending.Count, f.Path), Tone.Normal);
                }
                else
                {
                    ui.Status(string.Format(Lang.T("Baixando atualizações... {0} de {1}", "Downloading updates... {0} of {1}"), i + 1, pending.Count), Tone.Normal);
                }

                // Copied into a per-iteration local so the callback adds this file's bytes to the
                // total reached before it, even though done changes after the call.
                long doneBefore = done;
                Download(f, delegate(long got)
                {
                    long totalGot = doneBefore + got;
                    // The 1 ms floor keeps the division defined when the first chunk arrives
                    // immediately.
                    double elapsed = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    ui.Progress(Ratio(got, f.Size), Ratio(totalGot, total));
                    if (Compact)
                    {
                        ui.Detail(string.Format(Lang.T("{0} de {1}   •   {2}/s", "{0} of {1}   •   {2}/s", "{0} de {1}   •   {2}/s", "{0} из {1}   •   {2}/с"),
                                                FormatSize(totalGot), FormatSize(total), FormatSize((long)(totalGot / elapsed))));
                    }
                    else
                    {
                        ui.Detail(string.Format(Lang.T("{0}   •   {1} de {2}   •   {3}/s", "{0}   •   {1} of {2}   •   {3}/s"),
                                                f.Path, FormatSize(totalGot), FormatSize(total), FormatSize((long)(totalGot / elapsed))));
                    }
                });
                done += f.Size;

                // The file is read again after installing so the cache holds the new file's real
                // length and write time with the manifest MD5, letting the next run trust it
                // without hashing.
                FileInfo info = new FileInfo(LocalPath(f.Path));
                cache.Put(f.Path, info.Length, info.LastWriteTimeUtc.Ticks, f.Md5);
                UpdatedCount++;
            }
        }

        /// <summary>
        /// Up to three attempts. A WebException or IOException, including the size or hash mismatch
        /// thrown by DownloadTo, deletes the temp file and sleeps 1 s, 2 s, then 3 s. Cancellation
        /// deletes the temp file and rethrows at once; other exceptions leave immediately.
        /// </summary>
        private void Download(RemoteFile f, Action<long> progress)
        {
            string target = LocalPath(f.Path);
            string tmp = target + ".l2jtmp";

            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    DownloadTo(f, tmp, progress);
                    Install(f, tmp, target);
                    return;
                }
                catch (WebException e)
                {
                    last = e;
                }
                catch (IOException e)
                {
                    last = e;
                }
                catch (OperationCanceledException)
                {
                    TryDelete(tmp);
                    throw;
                }
                TryDelete(tmp);
                Thread.Sleep(1000 * attempt);
            }
            // last is set here because the loop only ends without returning after three caught
            // failures.
            throw new LauncherException(Lang.T("Falha ao baixar ", "Failed to download ") + f.Path + ": " + last.Message);
        }

        /// <summary>
        /// The temp file is created or overwritten, then hashed as it is written, so no second read
        /// is needed. The ?v= query gives each content version its own URL, and the request itself
        /// asks for no caching.
        /// </summary>
        private void DownloadTo(RemoteFile f, string tmp, Action<long> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(tmp));

            HttpWebRequest req = CreateRequest(cfg.FilesUrl + EscapePath(f.Path) + "?v=" + f.Md5, 30000);
            long written = 0;
            string md5;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream input = resp.GetResponseStream())
            using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (MD5 md5Check = MD5.Create())
            {
                byte[] buffer = new byte[65536];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    CheckCancel();
                    output.Write(buffer, 0, n);
                    md5Check.TransformBlock(buffer, 0, n, null, 0);
                    written += n;
                    progress(written);
                }
                // A zero-length final block completes the MD5 over the bytes already fed to
                // TransformBlock.
                md5Check.TransformFinalBlock(buffer, 0, 0);
                md5 = Hex(md5Check.Hash);
            }

            // Checked after all streams are closed, so the IOException leaves a complete temp file
            // for Download to delete before retrying.
            if (written != f.Size || md5 != f.Md5)
            {
                throw new IOException(Lang.T("o arquivo chegou incompleto ou mudou no servidor durante o download", "the file arrived incomplete or changed on the server during the download"));
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are turned into a LauncherException
        /// telling the user to close the game; anything else, such as a LauncherException from
        /// SelfUpdate.Validate, passes through unchanged.
        /// </summary>
        private void Install(RemoteFile f, string tmp, string target)
        {
            try
            {
                // The comparison ignores case because Windows paths do; relative forms are
                // resolved first so both sides are absolute.
                bool isSelf = string.Equals(Path.GetFullPath(target),
                                            Path.GetFullPath(Application.ExecutablePath),
                                            StringComparison.OrdinalIgnoreCase);
                if (isSelf)
                {
                    // O .exe do launcher auto-atualiza-se. Trocado às cegas, um download aprovado em
                    // md5 mas que o Windows passar a recusar deixaria o próprio launcher inutilizável.
                    try
                    {
                        SelfUpdate.Validate(tmp);
                    }
                    catch (LauncherException)
                    {
                        TryDelete(tmp);
                        throw;
                    }
                    // If a previous ".old" cannot be deleted, a name with the current tick count
                    // is used instead, so the rename below does not collide with it.
                    string old = target + ".old";
                    if (File.Exists(old))
                    {
                        try
                        {
                            File.Delete(old);
                        }
                        catch (Exception)
                        {
                            old = target + "." + DateTime.Now.Ticks + ".old";
                        }
                    }
                    // The current executable is renamed aside rather than deleted; if moving the
                    // new file in fails, it is moved back so a working executable stays at the
                    // original path.
                    File.Move(target, old);
                    try
                    {
                        File.Move(tmp, target);
                    }
                    catch (Exception)
                    {
                        File.Move(old, target);
                        throw;
                    }
                    OldExe = old;
                    SelfUpdated = true;
                }
                else
                {
                    if (File.Exists(target))
                    {
                        // Attributes are reset first because File.Delete fails on a read-only
                        // file.
                        File.SetAttributes(target, FileAttributes.Normal);
                        File.Delete(target);
                    }
                    File.Move(tmp, target);
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException) && !(e is UnauthorizedAccessException))
                {
                    throw;
                }
                TryDelete(tmp);
                throw new LauncherException(Lang.T("Não foi possível substituir " + f.Path + ". Feche o jogo e clique em Verificar; se continuar, execute o launcher como administrador.",
                                                   "Could not replace " + f.Path + ". Close the game and click Check Files; if it keeps happening, run the launcher as administrator."));
            }
        }

        /// <summary>
        /// The cache is named after cfg.Id and placed in the folder of the game executable,
        /// cfg.Game resolved against BaseDir; if that path cannot be resolved, BaseDir is used.
        /// Example: BaseDir C:\L2 and Game system\l2.exe give C:\L2\system\&lt;Id&gt;.cache.
        /// Migration errors are ignored and the path beside the game is still returned.
        /// </summary>
        private string CacheFile()
        {
            string file = cfg.Id + ".cache";
            string inBaseDir = Path.Combine(cfg.BaseDir, file);
            string besideGame;
            try
            {
                besideGame = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(Path.Combine(cfg.BaseDir, cfg.Game))),
                    file);
            }
            catch (Exception)
            {
                return inBaseDir;
            }
            if (string.Equals(besideGame, inBaseDir, StringComparison.OrdinalIgnoreCase))
            {
                return besideGame;
            }
            // Cache deixado na base por uma versão antiga é movido para junto do jogo ou apagado.
            try
            {
                if (File.Exists(inBaseDir))
                {
                    if (File.Exists(besideGame))
                    {
                        File.Delete(inBaseDir);
                    }
                    else if (Directory.Exists(Path.GetDirectoryName(besideGame)))
                    {
                        File.Move(inBaseDir, besideGame);
                    }
                }
            }
            catch (Exception)
            {
            }
            return besideGame;
        }

        /// <summary>
        /// Manifest paths use '/', which is converted to the platform separator; IsSafePath has
        /// already rejected drive letters, backslashes and "." or ".." segments, so the result is a
        /// relative path joined under BaseDir.
        /// </summary>
        private string LocalPath(string relative)
        {
            return Path.Combine(cfg.BaseDir, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Each data line is md5, size and path separated by tabs; extra columns are ignored and
        /// any line failing a check is skipped silently, so a malformed line drops one file rather
        /// than the update. The hash is lowercased to match Hex.
        /// </summary>
        private static List<RemoteFile> ParseManifest(string text)
        {
            if (!text.StartsWith(ManifestHeader))
            {
                throw new LauncherException(Lang.T("O endereço configurado não é um servidor de atualização válido.", "The configured address is not a valid update server."));
            }

            List<RemoteFile> result = new List<RemoteFile>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] cols = line.Split('\t');
                long size;
                if (cols.Length >= 3 && cols[0].Length == 32 && long.TryParse(cols[1], out size) && IsSafePath(cols[2]))
                {
                    result.Add(new RemoteFile(cols[2], size, cols[0].ToLowerInvariant()));
                }
            }
            return result;
        }

        /// <summary>
        /// Splitting on '/' yields empty parts for a leading, trailing or doubled slash, so "/a",
        /// "a/" and "a//b" are all rejected, as is any segment with a character invalid in file
        /// names.
        /// </summary>
        private static bool IsSafePath(string p)
        {
            if (p.Length == 0 || p.IndexOf(':') >= 0 || p.IndexOf('\\') >= 0)
            {
                return false;
            }
            foreach (string part in p.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each segment is escaped on its own so the '/' separators survive: "system/my file.dat"
        /// becomes "system/my%20file.dat".
        /// </summary>
        private static string EscapePath(string p)
        {
            string[] parts = p.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// The body is decoded as UTF-8 and read whole; timeout is in milliseconds and is passed to
        /// CreateRequest.
        /// </summary>
        internal static string DownloadText(string url, int timeout)
        {
            HttpWebRequest req = CreateRequest(url, timeout);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Timeout bounds the wait for the response, while ReadWriteTimeout bounds each stream read
        /// and is never below 60 s: 10000 gives 60000, 120000 stays 120000.
        /// </summary>
        private static HttpWebRequest CreateRequest(string url, int timeout)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeout;
            req.ReadWriteTimeout = Math.Max(timeout, 60000);
            req.UserAgent = "L2Launcher/" + Program.Version;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return req;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the hash run while another process has the file open for
        /// writing; progress receives each chunk's byte count, at most 1 MiB, not a running total.
        /// </summary>
        private static string HashFile(string path, Action<int> progress)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            using (MD5 md5 = MD5.Create())
            {
                byte[] buffer = new byte[1 << 20];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, n, null, 0);
                    progress(n);
                }
                md5.TransformFinalBlock(buffer, 0, 0);
                return Hex(md5.Hash);
            }
        }

        /// <summary>
        /// BitConverter gives "0A-FF"; removing dashes and lowercasing yields "0aff", the form
        /// ParseManifest stores.
        /// </summary>
        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // tmp que não some não faz mal nenhum — é sobrescrito no próximo download
            }
        }

        /// <summary>
        /// A zero total counts as complete, so an empty manifest or empty pending list shows full
        /// bars instead of dividing by zero.
        /// </summary>
        private static double Ratio(long part, long total)
        {
            return total > 0 ? (double)part / total : 1;
        }

        /// <summary>
        /// Divides by 1024 until below 1024 or the unit is TB, with one decimal below 10 and none
        /// above, using the current culture's format. Examples: 1023 gives "1023 B", 1536 gives
        /// "1.5 KB", 5000000 gives "4.8 MB", and 1048575 gives "1024 KB" because its value stays
        /// just under 1024.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = -1;
            do
            {
                v /= 1024;
                u++;
            }
            while (v >= 1024 && u < units.Length - 1);
            return v.ToString(v < 10 ? "0.0" : "0") + " " + units[u];
        }
    }
}
