/*
 * Runs the built setup as separate mono processes and through its Windows Forms window. The tests
 * check which files an install leaves, the uninstall registry entry, and that uninstalling removes
 * only the installer's own files. Mono is the shared helper other test classes also use to run an
 * executable and read its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Quarivik.Setup;
using Xunit;

public class SetupTests {
  /// <summary>
  /// Only builds a unique temp path; the folder is not created here.
  /// </summary>
  internal static string NewFolder() { return Path.Combine(Path.GetTempPath(), "quarivik-" + Guid.NewGuid().ToString("N")); }
  internal static int Mono(string exe, string arguments) {
    // Standard error is read to the end before WaitForExit, because an unread redirected pipe can
    // fill and block the child; the process must exit within 60 seconds.
    using (var run = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true })) {
      run.StandardError.ReadToEnd(); Assert.True(run.WaitForExit(60000)); return run.ExitCode;
    }
  }
  static string SetupExe { get { return typeof(InstallerEngine).Assembly.Location; } }
  /// <summary>
  /// Sorted ordinally so the result compares with Installed, which is in ordinal order ('.' before
  /// 'N' before 'U').
  /// </summary>
  static string[] Names(string folder) { return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray(); }
  static readonly string[] Installed = { ".quarivik-launcher-install.json", "NorveRia.exe", "UninstallNorveRia.exe" };

  [Fact]
  public void FixtureSwitchesInstallAndRemoveOnlyInsideInstallerTests() {
    string fixture = Path.Combine(Path.GetDirectoryName(SetupExe), "InstallerTests", Guid.NewGuid().ToString("N"));
    Assert.Equal(0, Mono(SetupExe, "--test-install-root \"" + fixture + "\""));
    Assert.Equal(Installed, Names(fixture));
    Assert.Equal(0, Mono(SetupExe, "--test-uninstall-root \"" + fixture + "\""));
    Assert.False(Directory.Exists(fixture));
    // The same switch aimed at a temp folder outside InstallerTests must be refused with exit code
    // 1.
    Assert.Equal(1, Mono(SetupExe, "--test-install-root \"" + NewFolder() + "\""));
  }

  [Fact]
  public void SetupWindowInstallsRegistersAndIsOfferedTheFolderAgain() {
    string folder = NewFolder();
    using (var window = new SetupWindow()) {
      window.Show();
      var controls = LauncherWindowTests.All(window);
      // The window must hold exactly one TextBox, the install folder, and one button captioned
      // Instalar.
      controls.OfType<TextBox>().Single().Text = folder;
      controls.OfType<Button>().Single(b => b.Text == "Instalar").PerformClick();
      Assert.Equal(Installed, Names(folder));
      Assert.True(controls.OfType<Button>().Single(b => b.Text == "Abrir launcher").Visible);
      Assert.Contains(controls, c => c.Text.StartsWith("Launcher instalado.") || c.Text.StartsWith("Listo."));
    }
    // Installing registers an uninstall key under HKEY_CURRENT_USER whose InstallLocation is the
    // chosen folder, and PreviousOrDefault then offers that folder again.
    using (var key = Registry.CurrentUser.OpenSubKey(InstallerEngine.UninstallKey)) Assert.Equal(folder, key.GetValue("InstallLocation"));
    Assert.Equal(folder, InstallerEngine.PreviousOrDefault());
    // Uninstalling through the worker path also removes the registry key, so the test leaves no
    // entry behind.
    InstallerEngine.UninstallFromWorker(folder, true);
    Assert.Null(Registry.CurrentUser.OpenSubKey(InstallerEngine.UninstallKey));
  }

  [Fact]
  public void UninstallerCopiesItselfAndItsWorkerRemovesOnlyKnownFiles() {
    string folder = NewFolder();
    InstallerEngine.Install(folder, new EmbeddedPayload(), null);
    File.WriteAllText(Path.Combine(folder, "partida.sav"), "mía");
    Assert.Equal(0, Mono(Path.Combine(folder, "UninstallNorveRia.exe"), "--uninstall --quiet"));
    // Removal may finish after the uninstaller exits, so the test polls up to 300 times at 100 ms
    // for NorveRia.exe to vanish, then waits another 500 ms.
    for (int i = 0; i < 300 && File.Exists(Path.Combine(folder, "NorveRia.exe")); i++) Thread.Sleep(100);
    Thread.Sleep(500);
    // Only the user's file remains, so every installer file was removed and nothing else was.
    Assert.Equal(new[] { "partida.sav" }, Names(folder));
    File.Delete(Path.Combine(folder, "partida.sav"));
  }
}
