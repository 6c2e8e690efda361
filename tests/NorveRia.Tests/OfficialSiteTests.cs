using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using NorveRia;
using Xunit;

/// <summary>The stand-in official site (stubs/OfficialSite) on quarivik.example:443, from a copy of its folder.</summary>
public sealed class OfficialSiteFixture : IDisposable {
  static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/OfficialSite"));
  public readonly string Site = Path.Combine(Path.GetTempPath(), "quarivik-web-" + Guid.NewGuid().ToString("N"));
  public OfficialSiteFixture() {
    Directory.CreateDirectory(Site);
    foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "www"))) File.Copy(file, Path.Combine(Site, Path.GetFileName(file)));
    Start();
  }
  public void Start() { Run(Path.Combine(Stubs, "start.sh"), "\"" + Site + "\""); }
  public void Dispose() { Run("nginx", "-c \"" + Site + ".nginx.conf\" -s stop"); Thread.Sleep(300); }
  static void Run(string file, string arguments) { using (var run = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) run.WaitForExit(); }
  public void Write(string name, string text) { File.WriteAllText(Path.Combine(Site, name), text); }
}

public class OfficialSiteTests : IClassFixture<OfficialSiteFixture> {
  readonly OfficialSiteFixture site;
  public OfficialSiteTests(OfficialSiteFixture site) { this.site = site; }

  /// <summary>Shows a normal launcher window and waits until its server status line says something other than the start text.</summary>
  static void ShownLauncher(Action<Control[]> check) {
    using (var form = new LauncherForm(false)) {
      form.Show();
      Func<Control> status = () => LauncherWindowTests.All(form).First(c => c.Text.StartsWith("●  "));
      for (int i = 0; i < 300 && status().Text == "●  Estado por comprobar"; i++) { Application.DoEvents(); Thread.Sleep(50); }
      for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
      check(LauncherWindowTests.All(form));
    }
  }

  [Fact]
  public void HeadlinesKeepMarkedEntriesWithTitlesUpToThree() {
    site.Write("titulares.html",
      "<article class=\"otra\"><h2>Sin marca</h2></article>\n<article class=\"k-update-entry\"><h2> </h2></article>\n" +
      "<article class=\"k-update-entry\"><h2>Forja &amp; <b>acero</b></h2></article>\n<article class=\"k-update-entry\"><h2>Segunda</h2></article>\n" +
      "<article class=\"k-update-entry\"><h2>Tercera</h2></article>\n<article class=\"k-update-entry\"><h2>Cuarta</h2></article>\n");
    Assert.Equal(new[] { "Forja & acero", "Segunda", "Tercera" }, LauncherCommerce.ReadNotes());
  }

  [Fact]
  public void ServedStatusAndHeadlineAppearInTheWindow() {
    site.Write("titulares.html", "<article class=\"k-update-entry\"><h2>Parche de prueba</h2></article>\n");
    site.Write("estado-ajustes.txt", "\"state\": \"maintenance\", \"message\": \"Volvemos pronto\"");
    ShownLauncher(controls => {
      Assert.Contains(controls, c => c.Text == "●  Servidor en mantenimiento");
      Assert.Contains(controls, c => c.Text == "Parche de prueba");
    });
  }

  [Fact]
  public void UnreachableSiteShowsThatNothingCouldBeChecked() {
    site.Dispose();
    try {
      Assert.Throws<WebException>(() => LauncherCommerce.ReadNotes());
      ShownLauncher(controls => {
        Assert.Contains(controls, c => c.Text == "●  No se pudo comprobar el estado");
        Assert.Contains(controls, c => c.Text == "Actualizaciones del juego");
      });
    } finally { site.Start(); }
  }
}
