/*
 * Starts the launcher. Main reads the configuration, sets the interface language from it and takes
 * a named mutex so only one instance runs per configured name. It then tunes the HTTP client
 * defaults and runs one of two windows chosen by the layout. Config builds its values in two
 * passes: first the INI embedded in the executable, which sets every field and fills Values, then
 * an optional external INI beside the executable, which may change only the server, files, game
 * and close-on-play settings. Lang picks interface strings from the code Main sets, and Prefs
 * keeps small strings in the current user's registry under a subkey per launcher Id.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace L2Launcher
{
    /// <summary>
    /// Entry point. The mutex created here is held for the whole message loop, and a restarted copy
    /// can take it over when started with RestartArg.
    /// </summary>
    static class Program
    {
        // ---------------------------------------------------------------
        // Argumentos entre o launcher novo e o que ele acaba de substituir
        // ---------------------------------------------------------------
        /// <summary>
        /// Argumento que o launcher recém-atualizado passa ao abrir: em vez de
        /// recusar por já haver uma instância, ele espera o processo antigo
        /// liberar o mutex.
        /// </summary>
        public const string RestartArg = "--reiniciar";

        /// <summary>Nome do executável atual.</summary>
        public static string ExeName
        {
            // Only the file name, with the directory stripped from the running executable's full
            // path.
            get { return Path.GetFileName(Application.ExecutablePath); }
        }

        public static readonly string Version =
            typeof(Program).Assembly.GetName().Version.ToString(2);

        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must come before any form is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Config config;
            // Any failure, whether a missing embedded resource or an unreadable external file,
            // ends the process before the mutex is taken. The message is in Portuguese only
            // because Lang.Code is not set yet.
            try
            {
                config = Config.Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Configuração do launcher inválida: " + ex.Message, "Launcher",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Set before the first Lang.T call, so every later dialog and form uses the configured
            // language.
            Lang.Code = config.Language;

            bool created;
            // The name comes from the Id derived from the launcher name, so launchers with
            // different names can run side by side. "Local\" limits the name to the user session.
            // When created is true, this thread owns the mutex from the start.
            Mutex single = new Mutex(true, @"Local\" + config.Id + ".Launcher", out created);
            if (!created)
            {
                // The restart flag counts only as the first argument.
                bool restart = args.Length > 0 && args[0] == RestartArg;
                // A restarted copy waits up to 15000 ms for the old process to release or abandon
                // the mutex, then continues into the normal startup.
                if (restart && Acquire(single, 15000))
                {
                    // o processo velho ainda não saiu; espera ele fechar
                }
                else
                {
                    // A normal second launch gets the already-running message. A restarted copy
                    // whose wait timed out exits silently.
                    if (!restart)
                        MessageBox.Show(Lang.T("O launcher " + config.Name + " já está aberto.", "The " + config.Name + " launcher is already running."),
                            config.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // The OR adds TLS 1.2 and keeps the protocols already enabled. On runtimes that cannot
            // set it, the exception is swallowed and the defaults stay.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
            // Allows up to 8 simultaneous connections per host for the process.
            ServicePointManager.DefaultConnectionLimit = 8;
            // Requests with a body are sent at once, without waiting for a 100-continue reply from
            // the server.
            ServicePointManager.Expect100Continue = false;

            // o layout decide QUAL janela o processo abre
            if (config.Layout == "painel")
                Application.Run(new PanelForm(config));
            else
                Application.Run(new LauncherForm(config));

            // mantém o mutex vivo até aqui
            GC.KeepAlive(single);
        }

        /// <summary>
        /// WaitOne returns false on timeout. AbandonedMutexException means the previous owner ended
        /// without releasing the mutex; ownership still passes to this thread, so that case counts
        /// as success.
        /// </summary>
        static bool Acquire(Mutex mutex, int timeout)
        {
            try { return mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { return true; }
        }
    }

    /// <summary>
    /// Idioma da interface do launcher.
    /// </summary>
    static class Lang
    {
        /// <summary>pt, en, es ou ru.</summary>
        public static string Code = "pt";

        /// <summary>
        /// Atalho binário para as telas com só duas línguas: português quando
        /// o código é pt, inglês em qualquer outro caso.
        /// </summary>
        /// <param name="pt">Texto em português.</param>
        /// <param name="en">Texto em inglês.</param>
        /// <returns>O texto da língua atual.</returns>
        public static string T(string pt, string en)
        {
            // Every code except "pt", including es and ru, gets the English text.
            return Code == "pt" ? pt : en;
        }

        /// <summary>
        /// As quatro línguas da interface. Um código desconhecido cai em inglês.
        /// </summary>
        /// <param name="pt">Texto em português.</param>
        /// <param name="en">Texto em inglês.</param>
        /// <param name="es">Texto em espanhol.</param>
        /// <param name="ru">Texto em russo.</param>
        /// <returns>O texto da língua atual.</returns>
        public static string T(string pt, string en, string es, string ru)
        {
            switch (Code)
            {
                case "pt": return pt;
                case "es": return es;
                case "ru": return ru;
                default: return en;
            }
        }

        /// <summary>
        /// Trims and lowercases, then maps known spellings to a code. Anything unrecognized,
        /// including null or empty, becomes "pt". Example: "  Español " becomes "español", which
        /// maps to "es".
        /// </summary>
        public static string Normalize(string v)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            if (v == "en" || v == "english" || v == "ingles" || v == "inglês") return "en";
            if (v == "es" || v == "espanol" || v == "español" || v == "spanish" || v == "espanhol") return "es";
            if (v == "ru" || v == "russian" || v == "russo") return "ru";
            return "pt";
        }
    }

    /// <summary>
    /// Each launcher Id gets its own subkey under the current user's hive. Every failure is
    /// swallowed, so callers must handle a missing value.
    /// </summary>
    static class Prefs
    {
        const string Root = @"Software\L2Launcher\";

        /// <summary>
        /// Returns null when the subkey or the value is missing, when the value is not a string, or
        /// on any registry error.
        /// </summary>
        public static string Get(string id, string name)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Root + id))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// CreateSubKey opens the subkey or creates it. A failed write is ignored, so the value
        /// simply does not persist.
        /// </summary>
        public static void Set(string id, string name, string value)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Root + id))
                    k.SetValue(name, value);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Field initializers are the defaults used when the embedded INI leaves a key out.
    /// </summary>
    class Config
    {
        public string Name = "Launcher";
        public string Tagline = "LINEAGE II   •   INTERLUDE";
        public string ThemeName = "dourado";
        public string Language = "pt";
        public string Layout = "";
        public string Server = "http://127.0.0.1:8090/";
        public string FilesUrl = "";
        public string Game = @"system\l2.exe";
        public string Arguments = "";
        public bool CloseOnPlay = true;
        public string ExternalIni = "";
        public string Site = "";
        public string Discord = "";
        public string Donate = "";
        /// <summary>Endereço de cadastro (opcional).</summary>
        public string Register = "";
        /// <summary>
        /// ID derivado do nome: distingue dois launchers na mesma máquina
        /// (mutex único, registro próprio).
        /// </summary>
        public string Id;
        /// <summary>
        /// When not null, these pairs take precedence over the embedded ones in Get.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Remote;

        /// <summary>
        /// The executable's directory; the external INI path is resolved against it.
        /// </summary>
        public readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Every pair from the embedded INI, with keys lowercased and compared case-insensitively,
        /// so Get can reach keys that have no field.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, string> Values =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Valor para a língua atual (chave_idioma) com fallback para a chave
        /// simples; as chaves remotas têm prioridade sobre as embutidas.
        /// </summary>
        public string Get(string key, string def)
        {
            // Lookup order for Code "en" and key "titulo": the remote map is tried first with
            // "titulo_en" and then "titulo", then Values the same way, and def last. A plain
            // remote key therefore beats a localized embedded key. Remote is copied into a local
            // so both remote lookups use the same dictionary.
            string v, localized = key + "_" + Lang.Code;
            System.Collections.Generic.Dictionary<string, string> remote = Remote;
            if (remote != null)
                if (remote.TryGetValue(localized, out v) || remote.TryGetValue(key, out v)) return v;
            if (Values.TryGetValue(localized, out v) || Values.TryGetValue(key, out v)) return v;
            return def;
        }

        /// <summary>Chaves de um INI remoto.</summary>
        public static System.Collections.Generic.Dictionary<string, string> ParsePairs(string text)
        {
            // Uses the same line rules as Apply but keeps the key's original case and sets no
            // fields. Later duplicates overwrite earlier ones, and Trim drops the '\r' of CRLF
            // files.
            System.Collections.Generic.Dictionary<string, string> map =
                new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                // eq > 0 skips lines with no '=' and lines with an empty key. The value keeps any
                // further '=' characters.
                if (eq > 0) map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return map;
        }

        public bool ShowServer
        {
            // True only when the embedded INI names an external INI.
            get { return ExternalIni.Length > 0; }
        }

        public static Config Load()
        {
            Config c = new Config();

            // The resource name must be exactly "config.ini". A null stream means it was not
            // embedded, and LauncherException aborts startup.
            using (Stream s = typeof(Config).Assembly.GetManifestResourceStream("config.ini"))
            {
                if (s == null) throw new LauncherException("o config.ini não foi embutido no executável. Compile pelo build.bat.");
                // The whole resource is buffered so ReadText can decode all the bytes at once and
                // fall back on the whole text.
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                c.Apply(ReadText(ms.ToArray()), true);
            }

            // If the external file exists, its values override the embedded ones. Otherwise a
            // template is written there from the current values so it can be edited, and a failed
            // write, such as in a read-only folder, is ignored.
            if (c.ExternalIni.Length > 0)
            {
                string path = Path.Combine(c.BaseDir, c.ExternalIni);
                if (File.Exists(path))
                {
                    c.Apply(ReadText(File.ReadAllBytes(path)), false);
                }
                else
                {
                    try { File.WriteAllText(path, c.ExternalIniText(), new System.Text.UTF8Encoding(false)); }
                    catch (Exception) { }
                }
            }

            c.Server = NormalizeUrl(c.Server);
            c.FilesUrl = c.FilesUrl.Length > 0 ? NormalizeUrl(c.FilesUrl) : c.Server + "arquivos/";
            // Derived from Name after both passes; the external INI cannot change Name, so the Id
            // depends only on the embedded build.
            c.Id = MakeId(c.Name);
            return c;
        }

        /// <summary>
        /// Keys are lowercased before matching, so "Servidor" and "SERVIDOR" behave the same. The
        /// embedded flag also decides whether the pair is copied into Values.
        /// </summary>
        void Apply(string text, bool embedded)
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;

                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();
                // Only embedded pairs are kept raw; external values reach the object only through
                // the fields below.
                if (embedded) Values[key] = value;

                switch (key)
                {
                    // An empty servidor or jogo keeps the previous value. An empty arquivos resets
                    // FilesUrl to "", which makes Load derive it from the server.
                    case "servidor": if (value.Length > 0) Server = value; break;
                    case "arquivos": FilesUrl = value; break;
                    case "jogo": if (value.Length > 0) Game = value; break;
                    case "argumentos": Arguments = value; break;
                    // Any value IsNo does not recognize, including an empty one, leaves
                    // CloseOnPlay true.
                    case "fechar_ao_jogar": CloseOnPlay = !IsNo(value); break;

                    // aparência só existe no build embutido: o INI externo troca
                    // servidor e arquivos, nunca a identidade do jogo
                    case "nome": if (embedded && value.Length > 0) Name = value; break;
                    case "subtitulo": if (embedded) Tagline = value; break;
                    case "tema": if (embedded) ThemeName = value; break;
                    case "idioma": if (embedded) Language = Lang.Normalize(value); break;
                    case "layout": if (embedded) Layout = value.ToLowerInvariant(); break;
                    case "ini_externo": if (embedded) ExternalIni = value; break;
                    case "site": if (embedded) Site = value; break;
                    case "discord": if (embedded) Discord = value; break;
                    // Both spellings are listed because keys are lowercased but accents are kept.
                    case "doacoes":
                    case "doações":
                        if (embedded) Donate = value;
                        break;
                    case "cadastro": if (embedded) Register = value; break;
                }
            }
        }

        /// <summary>
        /// Covers only servidor, jogo, argumentos and fechar_ao_jogar, with CRLF line endings. Load
        /// calls it before URL normalization, so the server is written as the embedded INI gave it.
        /// </summary>
        string ExternalIniText()
        {
            return string.Join("\r\n", new string[] {
                "; ============================================",
                ";  " + Name + " - configuracao do launcher",
                "; ============================================",
                "",
                "; Endereco do servidor de atualizacao (IP ou dominio + porta do L2JPrimeServer)",
                "servidor=" + Server,
                "",
                "; Executavel do jogo, relativo a pasta onde esta o launcher",
                "jogo=" + Game,
                "",
                "; Parametros extras para o jogo (opcional)",
                "argumentos=" + Arguments,
                "",
                "; Fechar o launcher quando o jogo abrir (sim/nao)",
                "fechar_ao_jogar=" + (CloseOnPlay ? "sim" : "nao"),
                ""
            });
        }

        /// <summary>
        /// UTF-8 com fallback para Windows-1252
        /// caso alguém salve o INI em ANSI no Bloco de notas.
        /// </summary>
        static string ReadText(byte[] raw)
        {
            string text;
            // The second constructor argument makes the decoder throw on invalid bytes; that
            // exception derives from ArgumentException and switches decoding to code page 1252.
            try { text = new System.Text.UTF8Encoding(false, true).GetString(raw); }
            catch (ArgumentException) { text = System.Text.Encoding.GetEncoding(1252).GetString(raw); }
            // Removes a leading byte-order mark so it does not stick to the first key.
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        static bool IsNo(string v)
        {
            // Case-insensitive. Values come from Apply already trimmed.
            v = v.ToLowerInvariant();
            return v == "nao" || v == "não" || v == "n" || v == "0" || v == "false" || v == "no";
        }

        static string NormalizeUrl(string s)
        {
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = "http://" + s;
            if (!s.EndsWith("/")) s += "/";
            return s;
        }

        /// <summary>
        /// Keeps only letters and digits, so "My Server!" gives "MyServer". A name with neither
        /// gives "Launcher".
        /// </summary>
        static string MakeId(string name)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (char ch in name)
            {
                if (char.IsLetterOrDigit(ch)) b.Append(ch);
            }
            return b.Length > 0 ? b.ToString() : "Launcher";
        }
    }
}
