using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace L2Launcher.Tests
{
    public class FormTests
    {
        [Fact]
        public void Launcher_window_shows_the_news_and_the_update_result()
        {
            Lang.Code = "pt";
            using (ServedFolder srv = new ServedFolder())
            {
                srv.Put("noticias", "# Título\n- item um\nveja https://example.com\n");
                srv.PutFile("a.txt", "conteudo");
                using (LauncherForm form = new LauncherForm(srv.Config()))
                {
                    form.Show();
                    Label status = Support.Field<Label>(form, "lblStatus");
                    Assert.True(Support.PumpUntil(() => status.Text.StartsWith("Atualização concluída"), 30), status.Text);
                    RichTextBox news = Support.Field<RichTextBox>(form, "news");
                    Assert.Equal("Título\n  •  item um\nveja https://example.com", news.Text);
                }
            }
        }
    }
}
