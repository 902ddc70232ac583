using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace L2Launcher.Tests
{
    public class ConfigTests
    {
        static readonly string ExternalIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");

        static Config LoadWith(byte[] external)
        {
            File.WriteAllBytes(ExternalIni, external);
            try { return Config.Load(); }
            finally { File.Delete(ExternalIni); }
        }

        [Fact]
        public void Start_reads_the_embedded_ini_and_takes_only_server_keys_from_the_external_one()
        {
            Config c = LoadWith(Encoding.UTF8.GetBytes(
                "servidor=127.0.0.1:9\r\njogo=x\\l2.exe\r\nargumentos=-x\r\nfechar_ao_jogar=nao\r\n" +
                "nome=Outro\r\ntema=azul\r\nidioma=en\r\nlayout=painel\r\nsite=evil.test\r\n"));
            Assert.Equal("http://127.0.0.1:9/", c.Server);
            Assert.Equal("http://127.0.0.1:9/arquivos/", c.FilesUrl);
            Assert.Equal("x\\l2.exe", c.Game);
            Assert.Equal("-x", c.Arguments);
            Assert.False(c.CloseOnPlay);
            Assert.Equal("Lineage Prime", c.Name);
            Assert.Equal("dourado", c.ThemeName);
            Assert.Equal("pt", c.Language);
            Assert.Equal("", c.Layout);
            Assert.Equal("www.example.com", c.Site);
            Assert.Equal("LineagePrime", c.Id);

            // sem o INI externo, o launcher o escreve com os valores embutidos
            c = Config.Load();
            try
            {
                string written = File.ReadAllText(ExternalIni);
                Assert.Contains("servidor=127.0.0.1:8090", written);
                Assert.Contains("fechar_ao_jogar=sim", written);
                Assert.Equal("http://127.0.0.1:8090/", c.Server);
            }
            finally { File.Delete(ExternalIni); }
        }

        [Fact]
        public void External_ini_saved_as_ansi_is_read_as_windows_1252()
        {
            Config c = LoadWith(Encoding.GetEncoding(1252).GetBytes("argumentos=-nome=Ação\r\n"));
            Assert.Equal("-nome=Ação", c.Arguments);
        }

        [Fact]
        public void Get_prefers_remote_keys_then_the_language_variant_then_the_plain_key()
        {
            Config c = new Config();
            c.Values["site"] = "embutido";
            c.Values["site_en"] = "embedded";
            try
            {
                Lang.Code = "en";
                Assert.Equal("embedded", c.Get("site", "padrao"));
                Lang.Code = "pt";
                Assert.Equal("embutido", c.Get("site", "padrao"));
                Assert.Equal("padrao", c.Get("discord", "padrao"));

                c.Remote = Config.ParsePairs("; comentario\r\n[secao]\r\n# outro\r\n SITE = remoto \r\nsem_igual\r\n=vazio\r\n");
                Assert.Equal("remoto", c.Get("site", "padrao"));
                Assert.Single(c.Remote);
            }
            finally { Lang.Code = "pt"; }
        }

        [Fact]
        public void Theme_names_pick_their_palette_and_unknown_names_fall_back_to_gold()
        {
            Assert.Equal(Color.FromArgb(84, 164, 255), Theme.For(" Blue ").Accent);
            Assert.Equal(Theme.For("azul").Accent, Theme.For("blue").Accent);
            Assert.Equal(Color.FromArgb(0xff, 0xb7, 0x51), Theme.For("BLADE").Accent);
            Assert.Equal(Color.FromArgb(218, 178, 98), Theme.For("dourado").Accent);
            Assert.Equal(Color.FromArgb(218, 178, 98), Theme.For("verde").Accent);
            Assert.Equal(Color.FromArgb(218, 178, 98), Theme.For(null).Accent);
        }

        [Fact]
        public void Language_names_normalize_and_texts_follow_the_code()
        {
            Assert.Equal("en", Lang.Normalize(" English "));
            Assert.Equal("es", Lang.Normalize("Español"));
            Assert.Equal("ru", Lang.Normalize("russo"));
            Assert.Equal("pt", Lang.Normalize("klingon"));
            try
            {
                Lang.Code = "ru";
                Assert.Equal("ru", Lang.T("pt", "en", "es", "ru"));
                Assert.Equal("en", Lang.T("pt", "en"));
                Lang.Code = "es";
                Assert.Equal("es", Lang.T("pt", "en", "es", "ru"));
                Lang.Code = "de";
                Assert.Equal("en", Lang.T("pt", "en", "es", "ru"));
            }
            finally { Lang.Code = "pt"; }
        }
    }
}
