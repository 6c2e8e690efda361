using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NorveRia;
using Xunit;

public class LauncherWindowTests {
  internal static Control[] All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray(); }

  [Fact]
  public void PreviewStartCapturesTheWindowAndCloses() {
    string exe = typeof(LauncherForm).Assembly.Location, png = Path.Combine(Path.GetTempPath(), "preview-" + Process.GetCurrentProcess().Id + ".png");
    using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --preview --page coins --capture \"" + png + "\"") { UseShellExecute = false })) {
      Assert.True(run.WaitForExit(60000));
      Assert.Equal(0, run.ExitCode);
    }
    Assert.True(new FileInfo(png).Length > 0);
  }

  [Theory]
  [InlineData("founders", "Fundadores", "Fundadores de Quarivik")]
  [InlineData("home", "Inicio", "ÚLTIMA ACTUALIZACIÓN")]
  [InlineData("coins", "Coins", "Quarivik Coins")]
  [InlineData("news", "Noticias", "Últimas actualizaciones")]
  [InlineData("maintenance", "Inicio", "Volveremos pronto.")]
  public void EachPageShowsItsTabAndContent(string page, string tab, string text) {
    using (var form = new LauncherForm(true)) {
      form.ShowPreviewPage(page);
      form.Show(); Application.DoEvents();
      Assert.Equal(new[] { tab }, All(form).OfType<SectionTab>().Where(t => t.Selected).Select(t => t.Text));
      Assert.Contains(All(form), c => c.Text == text && c.Visible);
      if (page == "maintenance") Assert.Contains(All(form), c => c.Text == "●  Servidor en mantenimiento");
    }
  }

  [Fact]
  public void StoreButtonOpensItsOfficialLink() {
    string opened = Path.Combine(Path.GetTempPath(), "abierto-" + Process.GetCurrentProcess().Id + ".txt"), browser = opened + ".sh";
    File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + opened + "\n");
    Process.Start("chmod", "+x " + browser).WaitForExit();
    Environment.SetEnvironmentVariable("BROWSER", browser);
    using (var form = new LauncherForm(true)) {
      form.Show(); Application.DoEvents();
      All(form).OfType<FounderLinkButton>().First().PerformClick();
    }
    for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(100);
    Assert.Equal(OfficialLinks.Founders[0], File.ReadAllText(opened).Trim());
  }

  [Fact]
  public void SurveyGivesItsResultAfterTenAnswers() {
    using (var form = new VocationSurveyForm(1f)) {
      form.Show();
      var next = All(form).OfType<GoldButton>().Single();
      for (int question = 0; question < 10; question++) {
        All(form).OfType<RadioButton>().First().Checked = true;
        next.PerformClick();
      }
      Assert.Contains(All(form), c => c.Text == "TU AFINIDAD · 10 RESPUESTAS");
      Assert.Contains(All(form), c => c.Text == "Tu mayor afinidad: Druida");
      Assert.Contains(All(form), c => c.Text == "30 %");
      form.Close();
      Assert.False(form.IsDisposed);
    }
  }
}
