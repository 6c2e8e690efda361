/*
 * Tests the launcher's self-update path against the shared HTTPS update server: checking a channel
 * for a newer signed launcher release, downloading and re-checking it, reading the install record,
 * and having the setup executable replace a running launcher. Each test builds a fresh SelfUpdate
 * through Updater, which pins the TLS key hash and signing key read from the launcher's embedded
 * resources. The replacement tests first build an older installed copy with OldFixture. They then
 * run NorveRiaSetup.exe under mono with test switches and compare exit codes and file digests
 * before and after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Web.Script.Serialization;
using NorveRia;
using Quarivik.Setup;
using Xunit;

/// <summary>
/// xUnit creates one UpdateServerFixture for the whole class and passes it to the constructor, so
/// all tests share one server and stay independent by using distinct channel names.
/// </summary>
public class SelfUpdateTests : IClassFixture<UpdateServerFixture> {
  readonly UpdateServerFixture server;
  public SelfUpdateTests(UpdateServerFixture server) { this.server = server; }
  SelfUpdate Updater(string channel) {
    // The config and signing key come from the launcher's embedded resources, so the client under
    // test trusts the same keys the launcher carries.
    var config = new JavaScriptSerializer().Deserialize<ClientConfig>(LauncherForm.ResourceText("Quarivik.Config.json"));
    return new SelfUpdate(server.Base(channel), config.tlsPublicKeySha256, LauncherForm.ResourceText("Quarivik.SigningPublic.xml"));
  }
  static string Bin(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }
  /// <summary>
  /// Builds unsigned launcher release JSON by plain concatenation, so arguments must not contain
  /// quotes; the default hash is 64 lowercase 'a' characters, well-formed but matching no real
  /// file.
  /// </summary>
  static string Release(string product = "norveria-windows-x64", string version = "2.0.0", long size = 10, string sha = null) {
    return "{\"schema\":1,\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + (sha ?? new string('a', 64)) + "\"}";
  }

  [Fact]
  public void LauncherChannelOffersOnlyANewerRelease() {
    // An empty channel yields null rather than an exception, unlike UpdateEngine.Fetch, which
    // throws NoReleaseException.
    Assert.Null(Updater("launcher-vacio").Check(CancellationToken.None));
    Publisher.Launcher(Path.Combine(server.Site, "launcher-igual"), Bin("NorveRiaSetup.exe"));
    // The setup built alongside this launcher, once published, is expected not to be offered.
    Assert.Null(Updater("launcher-igual").Check(CancellationToken.None));
    Publisher.Launcher(Path.Combine(server.Site, "launcher-nuevo"), Bin("xunit.assert.dll"));
    var release = Updater("launcher-nuevo").Check(CancellationToken.None);
    Assert.True(new Version(release.version) > SelfUpdate.Current);
    string setup = Updater("launcher-nuevo").Download(release, CancellationToken.None, null);
    Assert.Equal(release.sha256, SelfUpdate.Digest(setup));
    // With the server object removed, the second Download can only succeed from the file already
    // on disk, and it must return the same path.
    File.Delete(Path.Combine(server.Site, "launcher-nuevo/objects", release.sha256));
    Assert.Equal(setup, Updater("launcher-nuevo").Download(release, CancellationToken.None, null));
    // After the local bytes change, Download must fail rather than return a file whose digest no
    // longer matches release.sha256, and the server has no object left to fetch.
    File.WriteAllText(setup, "cambiado");
    Assert.ThrowsAny<Exception>(() => Updater("launcher-nuevo").Download(release, CancellationToken.None, null));
  }

  [Fact]
  public void VerifyRefusesWhatIsNotASignedLauncherRelease() {
    var updater = Updater("launcher-vacio");
    Assert.Equal("2.0.0", updater.Verify(UpdateServerFixture.Envelope(Release())).version);
    string envelope = UpdateServerFixture.Envelope(Release());
    // The envelope begins with the 12-character text {"payload":", so characters 12 to 19 are the
    // first eight base64 characters of the payload; overwriting them changes the signed bytes and
    // must give IOException.
    Assert.Throws<IOException>(() => updater.Verify(envelope.Replace(envelope.Substring(12, 8), "AAAAAAAA")));
    // Each variant is correctly signed, so refusal comes from content rules: another product, size
    // 0, 67108865 bytes (64 MiB plus one), uppercase hex, a short hash, version 0.9 and a
    // non-numeric version.
    foreach (var release in new[] { Release(product: "otro"), Release(size: 0), Release(size: 67108865), Release(sha: new string('A', 64)), Release(sha: "abc"), Release(version: "0.9"), Release(version: "nueva") })
      Assert.Throws<IOException>(() => updater.Verify(UpdateServerFixture.Envelope(release)));
  }

  [Fact]
  public void InstalledTargetReadsTheRecordTheSetupWrites() {
    // The marker goes beside the SelfUpdate assembly, and the finally block deletes it so later
    // tests again find no record.
    string folder = Path.GetDirectoryName(typeof(SelfUpdate).Assembly.Location), marker = Path.Combine(folder, InstallerEngine.Marker);
    try {
      // With no marker present, InstalledTarget throws instead of returning a folder.
      Assert.ThrowsAny<Exception>(() => SelfUpdate.InstalledTarget());
      File.WriteAllText(marker, new JavaScriptSerializer().Serialize(new InstallRecord { location = folder }));
      Assert.Equal(folder, SelfUpdate.InstalledTarget());
    } finally { File.Delete(marker); }
  }

  /// <summary>Installs the fixture, then puts an older launcher (version 0.9, which runs for two seconds) in place of NorveRia.exe.</summary>
  static string OldFixture() {
    // A fresh GUID folder under InstallerTests beside the test binaries, the only place the
    // setup's test switches accept.
    string fixture = Path.Combine(Bin("InstallerTests"), Guid.NewGuid().ToString("N"));
    Assert.Equal(0, SetupTests.Mono(Bin("NorveRiaSetup.exe"), "--test-install-root \"" + fixture + "\""));
    var name = new AssemblyName("NorveRia") { Version = new Version(0, 9) };
    // With AssemblyBuilderAccess.Save and fixture as the directory, Save writes the assembly file
    // into the installed folder.
    var old = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, fixture);
    var program = old.DefineDynamicModule("NorveRia", "NorveRia.exe").DefineType("Program");
    var main = program.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
    // Main only sleeps 2000 ms and returns, so the old launcher stays alive long enough for the
    // setup to find it running.
    var il = main.GetILGenerator(); il.Emit(OpCodes.Ldc_I4, 2000); il.Emit(OpCodes.Call, typeof(Thread).GetMethod("Sleep", new[] { typeof(int) })); il.Emit(OpCodes.Ret);
    // The installed NorveRia.exe is deleted before Save writes the 0.9 assembly under the same
    // name.
    program.CreateType(); old.SetEntryPoint(main); File.Delete(Path.Combine(fixture, "NorveRia.exe")); old.Save("NorveRia.exe");
    return fixture;
  }

  [Fact]
  public void FixtureUpdateWaitsForItsLauncherThenInstallsAndRestartsIt() {
    string fixture = OldFixture(), old = InstallerEngine.Digest(Path.Combine(fixture, "NorveRia.exe"));
    using (var launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(fixture, "NorveRia.exe") + "\"") { UseShellExecute = false })) {
      // The setup must return 0, and the next assertion shows it returned only after the
      // two-second launcher had exited.
      Assert.Equal(0, SetupTests.Mono(Bin("NorveRiaSetup.exe"), "--test-update-launcher \"" + fixture + "\" " + launcher.Id + " " + old));
      Assert.True(launcher.HasExited);
    }
    Assert.Equal(InstallerEngine.Digest(Bin("NorveRia.exe")), InstallerEngine.Digest(Path.Combine(fixture, "NorveRia.exe")));
    // Polls up to 600 times at 100 ms, about 60 seconds, for Restart.png, which the test takes as
    // the sign that the updated launcher was started again.
    for (int i = 0; i < 600 && !File.Exists(Path.Combine(fixture, "Restart.png")); i++) Thread.Sleep(100);
    Assert.True(File.Exists(Path.Combine(fixture, "Restart.png")));
  }

  [Fact]
  public void UpdateTargetMustMatchTheRunningLauncherAndBeOlder() {
    string fixture = OldFixture(), old = InstallerEngine.Digest(Path.Combine(fixture, "NorveRia.exe"));
    // A running sleep process gives a live process id that is not the launcher.
    using (var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })) {
      // The setup must exit with 1 and leave that process running, and the installed launcher's
      // digest stays unchanged.
      Assert.Equal(1, SetupTests.Mono(Bin("NorveRiaSetup.exe"), "--test-update-launcher \"" + fixture + "\" " + other.Id + " " + old));
      Assert.False(other.HasExited); other.Kill();
    }
    Assert.Equal(old, InstallerEngine.Digest(Path.Combine(fixture, "NorveRia.exe")));
    Assert.Throws<IOException>(() => InstallerEngine.ValidateUpdateTarget(fixture, new string('0', 64)));
    Assert.Equal(fixture, InstallerEngine.ValidateUpdateTarget(fixture, InstallerEngine.Digest(Path.Combine(fixture, "NorveRia.exe"))));
    // Once the installed launcher is the current build rather than an older one, even its correct
    // digest is refused.
    File.Copy(Bin("NorveRia.exe"), Path.Combine(fixture, "NorveRia.exe"), true);
    Assert.Throws<IOException>(() => InstallerEngine.ValidateUpdateTarget(fixture, InstallerEngine.Digest(Path.Combine(fixture, "NorveRia.exe"))));
  }
}
