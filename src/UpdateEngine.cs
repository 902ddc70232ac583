/*
 * Supporting types for the updater. RemoteFile describes one server file, and LocalCache stores
 * MD5 hashes in a tab-separated file keyed by path, size and timestamp so unchanged files can skip
 * hashing. SelfUpdate accepts a downloaded launcher executable only if its assembly name matches
 * and, when the running copy is signed, if its signature is trusted and has the same subject. It
 * also relaunches the executable with Program.RestartArg and can undo the rename of the old copy.
 * UiState lets a background worker post status under a lock while the interface polls Take for
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace L2Launcher
{
    /// <summary>
    /// Immutable record of one file entry: relative path, byte size and MD5 text.
    /// </summary>
    class RemoteFile
    {
        public readonly string Path;
        public readonly long Size;
        public readonly string Md5;

        public RemoteFile(string path, long size, string md5)
        {
            Path = path;
            Size = size;
            Md5 = md5;
        }
    }

    /// <summary>
    /// Arquivo que não mudou de tamanho nem de data não é re-hasheado,
    /// economizando a etapa "verificando".
    /// </summary>
    class LocalCache
    {
        /// <summary>
        /// Path of the cache file that the constructor reads and Save writes.
        /// </summary>
        readonly string file;
        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by Put and cleared only by a successful Save, so Save skips the write when nothing
        /// changed and retries later after a failure.
        /// </summary>
        bool dirty;

        class Entry
        {
            public long Size;
            public long Ticks;
            public string Md5;
        }

        /// <summary>
        /// Each line is path, size, ticks and md5 separated by tabs. Lines that do not have exactly
        /// four fields with numeric size and ticks are skipped, and a later duplicate path wins.
        /// Any read error empties the cache, so every file is hashed again.
        /// </summary>
        public LocalCache(string file)
        {
            this.file = file;
            try
            {
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string[] p = line.Split('\t');
                    long size, ticks;
                    if (p.Length == 4 && long.TryParse(p[1], out size) && long.TryParse(p[2], out ticks))
                        entries[p[0]] = new Entry { Size = size, Ticks = ticks, Md5 = p[3] };
                }
            }
            catch (Exception) { entries.Clear(); }
        }

        /// <summary>
        /// A hit needs both size and ticks to match. Null tells the caller to hash the file.
        /// </summary>
        public string Get(string path, long size, long ticks)
        {
            Entry e;
            return entries.TryGetValue(path, out e) && e.Size == size && e.Ticks == ticks ? e.Md5 : null;
        }

        /// <summary>
        /// Replaces any existing entry for the path, compared case-insensitively, and marks the
        /// cache for saving.
        /// </summary>
        public void Put(string path, long size, long ticks, string md5)
        {
            entries[path] = new Entry { Size = size, Ticks = ticks, Md5 = md5 };
            dirty = true;
        }

        public void Save()
        {
            if (!dirty) return;
            try
            {
                StringBuilder b = new StringBuilder();
                // Writes the same four tab-separated fields the constructor parses, one entry per
                // '\n'-terminated line.
                foreach (KeyValuePair<string, Entry> kv in entries)
                    b.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t')
                     .Append(kv.Value.Ticks).Append('\t').Append(kv.Value.Md5).Append('\n');
                // The target folder is created first in case it does not exist yet. Any failure is
                // swallowed and leaves dirty set.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, b.ToString(), new UTF8Encoding(false));
                dirty = false;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Carries a message ready to show to the user; Main displays ex.Message for any exception
    /// thrown while loading the configuration.
    /// </summary>
    class LauncherException : Exception
    {
        public LauncherException(string message) : base(message) { }
    }

    static class SelfUpdate
    {
        // ---------------------------------------------------------------
        // Troca do executável em execução
        // ---------------------------------------------------------------
        // O .exe baixado do servidor, antes de ser aceito, tem que ser deste
        // mesmo launcher (nome do assembly igual ao deste). Se o build em
        // execução for assinado, o novo tem ainda que ter assinatura válida
        // e do MESMO certificado; se não for assinado, a checagem de
        // assinatura é dispensada.
        public static void Validate(string newExe)
        {
            // Steps run in order: the file must be a .NET assembly, its name must match this
            // assembly's, and then signature checks apply only if the running copy is signed.
            string current = Application.ExecutablePath;
            AssemblyName name;
            // Non-.NET or unreadable files make GetAssemblyName throw, and that counts as a
            // rejection.
            try { name = AssemblyName.GetAssemblyName(newExe); }
            catch (Exception) { throw Rejected(); }

            if (!string.Equals(name.Name,
                typeof(SelfUpdate).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
                throw Rejected();

            // Null means the running executable has no signature, so the new file is accepted on
            // its name alone.
            string expected = Signer(current);
            if (expected == null) return;

            // Requires both a successful WinVerifyTrust check and the same certificate subject
            // text as the running copy.
            if (!IsTrusted(newExe) || !string.Equals(Signer(newExe), expected, StringComparison.Ordinal))
                throw Rejected();
        }

        static LauncherException Rejected()
        {
            return new LauncherException(Lang.T(
                "A nova versão do launcher recebida do servidor não é válida (assinatura ou nome diferente) e foi ignorada.",
                "The new launcher version received from the server is not valid (different signature or name) and was ignored."));
        }

        /// <summary>
        /// Returns the signing certificate's Subject, or null when the file has no Authenticode
        /// signature or cannot be read.
        /// </summary>
        static string Signer(string file)
        {
            try { return X509Certificate.CreateFromSignedFile(file).Subject; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Copies both structures into unmanaged memory because WinVerifyTrust takes pointers. Only
        /// a return value of 0 counts as trusted, and any exception counts as untrusted.
        /// </summary>
        static bool IsTrusted(string file)
        {
            IntPtr pFile = IntPtr.Zero, pData = IntPtr.Zero;
            try
            {
                WinTrustFileInfo info = new WinTrustFileInfo();
                info.cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
                info.pcwszFilePath = file;
                pFile = Marshal.AllocHGlobal(info.cbStruct);
                // The block was just allocated, so there is no old content to free.
                Marshal.StructureToPtr(info, pFile, false);

                WinTrustData data = new WinTrustData();
                data.cbStruct = Marshal.SizeOf(typeof(WinTrustData));
                data.dwUIChoice = 2;            // WTD_UI_NONE: é o launcher que informa, não a caixa nativa
                data.dwUnionChoice = 1;         // WTD_CHOICE_FILE
                // pFile must stay allocated until WinVerifyTrust returns; the finally block frees
                // it only after the call.
                data.pFile = pFile;
                pData = Marshal.AllocHGlobal(data.cbStruct);
                Marshal.StructureToPtr(data, pData, false);

                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                return WinVerifyTrust(IntPtr.Zero, ref action, pData) == 0;
            }
            catch (Exception) { return false; }
            finally
            {
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
                if (pFile != IntPtr.Zero)
                {
                    // DestroyStructure frees the unmanaged copy of the path string made for
                    // pcwszFilePath before the block itself is freed. WinTrustData holds only
                    // numbers and pointers, so FreeHGlobal is enough for pData.
                    Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(pFile);
                }
            }
        }

        /// <summary>
        /// Sequential layout mirroring the native WINTRUST_FILE_INFO; field order and sizes must
        /// match.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA; a wrong field order would shift dwUnionChoice and
        /// pFile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);

        /// <summary>Reabre o launcher (já com o arquivo novo) e reporta se deu certo.</summary>
        public static bool Restart(string oldExe)
        {
            // Launches the file now at the running executable's path, the new copy, with
            // RestartArg, so it waits for this process's mutex. Returns true once the process
            // starts; otherwise it puts the old copy back through Rollback.
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, Program.RestartArg);
                // With shell execution off, Process.Start returns the process or throws instead of
                // possibly returning null for a reused process.
                info.UseShellExecute = false;
                info.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                if (Process.Start(info) != null) return true;
            }
            catch (Exception) { }

            Rollback(oldExe);
            return false;
        }

        /// <summary>Desfaz a renomeação caso a nova cópia não tenha aberto.</summary>
        public static bool Rollback(string oldExe)
        {
            // Deletes whatever sits at the executable path, the new copy, and moves oldExe back
            // there. Returns false when oldExe is null or missing, or on any IO error.
            string exe = Application.ExecutablePath;
            try
            {
                if (oldExe == null || !File.Exists(oldExe)) return false;
                if (File.Exists(exe)) File.Delete(exe);
                File.Move(oldExe, exe);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// O que a tela mostra. Fica num objeto único porque o atualizador
    /// roda em background.
    /// </summary>
    class UiSnapshot
    {
        /// <summary>
        /// A consistent copy of UiState's fields taken under its lock, safe to read on the
        /// interface thread.
        /// </summary>
        public string Status;
        public string Detail;
        public string News;
        public double FileProgress, TotalProgress;
        public Tone Tone;
        public bool NewsChanged;
    }

    class UiState
    {
        /// <summary>
        /// Every field below is read and written only while holding this lock.
        /// </summary>
        readonly object sync = new object();
        string status = "", detail = "", news;
        double fileProgress, totalProgress;
        Tone tone;
        /// <summary>
        /// dirty marks any change. newsDirty marks only news changes, so the interface can skip
        /// rebuilding the news when it has not changed.
        /// </summary>
        bool dirty, newsDirty;

        public void Status(string text, Tone t)
        {
            lock (sync) { status = text; tone = t; dirty = true; }
        }

        public void Detail(string text)
        {
            lock (sync) { detail = text; dirty = true; }
        }

        public void Progress(double file, double total)
        {
            lock (sync) { fileProgress = file; totalProgress = total; dirty = true; }
        }

        /// <summary>Noticiário remoto, já lido pelo atualizador em background.</summary>
        public void News(string text)
        {
            lock (sync) { news = text; newsDirty = true; dirty = true; }
        }

        /// <summary>
        /// Returns null when nothing changed since the last call. Updates in between are merged
        /// into the latest values: Progress(0.2, 0.1) followed by Progress(0.5, 0.3) yields a
        /// snapshot of 0.5 and 0.3.
        /// </summary>
        public UiSnapshot Take()
        {
            lock (sync)
            {
                if (!dirty) return null;
                UiSnapshot s = new UiSnapshot { Status = status, Detail = detail, News = news,
                    FileProgress = fileProgress, TotalProgress = totalProgress, Tone = tone,
                    NewsChanged = newsDirty };
                dirty = false;
                newsDirty = false;
                return s;
            }
        }
    }
}
