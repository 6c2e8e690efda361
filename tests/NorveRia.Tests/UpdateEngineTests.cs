/*
 * Runs UpdateEngine against the shared HTTPS fixture server through whole install cycles. The
 * cycles cover fetching a signed game release, listing the files still needed, installing,
 * repairing, resuming a cancelled download and recovering from an interrupted apply. The Install
 * helper fixes the order the tests rely on: set Progress, call Recover to roll back any unfinished
 * transaction, compute Missing, and pass that list to Install. Each test publishes to its own
 * channel and installs into a fresh temp game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NorveRia;
using Xunit;

public class UpdateEngineTests : IClassFixture<UpdateServerFixture> {
  readonly UpdateServerFixture server;
  public UpdateEngineTests(UpdateServerFixture server) { this.server = server; }
  static string NewGame() { return Path.Combine(Path.GetTempPath(), "quarivik-game-" + Guid.NewGuid().ToString("N")); }
  static void Install(UpdateEngine engine, VerifiedRelease release, Action<TransferProgress> progress = null, CancellationToken token = default(CancellationToken)) {
    // Progress is assigned on every call, so a null argument clears a callback left by an earlier
    // run on the same engine.
    engine.Progress = progress; engine.Recover(); engine.Install(release, engine.Missing(release, false, token), token);
  }
  static string Read(UpdateEngine engine, string path) { return File.ReadAllText(Path.Combine(engine.GameRoot, path)); }

  [Fact]
  public void NothingPublishedIsReportedAsNoRelease() {
    Assert.Throws<NoReleaseException>(() => server.Engine("vacio", NewGame()).Fetch(CancellationToken.None));
  }

  [Fact]
  public void FirstInstallThenPlayStartsTheGameFromItsFolder() {
    server.Publish("primera", "1.0.0", "Quarivik_Data/mapa.txt", UpdateServerFixture.Text("mapa"));
    var engine = server.Engine("primera", NewGame());
    var release = engine.Fetch(CancellationToken.None);
    // Two files are missing: the entry executable that Publish adds to every release, and the map
    // file.
    Assert.Equal(2, engine.Missing(release, false, CancellationToken.None).Count);
    // Assert.Throws requires exactly Exception, not a subclass, when playing a release that is not
    // installed.
    Assert.Throws<Exception>(() => engine.Play(release));
    Install(engine, release);
    Assert.Equal("mapa", Read(engine, "Quarivik_Data/mapa.txt"));
    Assert.Empty(engine.Missing(release, false, CancellationToken.None));
    Assert.Equal(release.PayloadHash, engine.Installed().PayloadHash);
    using (var game = engine.Play(release)) {
      Assert.Equal(engine.GameRoot, game.StartInfo.WorkingDirectory);
      // The game must still be running after 1.5 seconds, showing that Play started it; the test
      // then kills it.
      Assert.False(game.WaitForExit(1500));
      game.Kill();
    }
  }

  [Fact]
  public void UpdateReplacesAddsAndRemoves() {
    server.Publish("cambio", "1.0.0", "datos/a.txt", UpdateServerFixture.Text("a1"), "datos/viejo.txt", UpdateServerFixture.Text("viejo"));
    var engine = server.Engine("cambio", NewGame());
    Install(engine, engine.Fetch(CancellationToken.None));
    server.Publish("cambio", "2.0.0", "datos/a.txt", UpdateServerFixture.Text("a2"), "datos/nuevo.txt", UpdateServerFixture.Text("nuevo"));
    var release = engine.Fetch(CancellationToken.None);
    // Only the changed and the new file need downloading: Quarivik.exe is the same in both
    // versions, and viejo.txt is dropped without a download.
    Assert.Equal(new[] { "datos/a.txt", "datos/nuevo.txt" }, engine.Missing(release, false, CancellationToken.None).Select(f => f.path).OrderBy(p => p));
    Install(engine, release);
    Assert.Equal("a2", Read(engine, "datos/a.txt"));
    Assert.Equal("nuevo", Read(engine, "datos/nuevo.txt"));
    Assert.False(File.Exists(Path.Combine(engine.GameRoot, "datos/viejo.txt")));
    Assert.Equal("2.0.0", engine.Installed().Manifest.version);
  }

  [Fact]
  public void CancelledLargeDownloadResumesFromSavedRanges() {
    // 100 MiB of seeded random data, so the content and its hash are the same on every run.
    var world = UpdateServerFixture.Bytes(100 * 1024 * 1024, 1);
    server.Publish("grande", "1.0.0", "mundo.pak", world);
    var engine = server.Engine("grande", NewGame());
    var release = engine.Fetch(CancellationToken.None);
    using (var cancel = new CancellationTokenSource()) {
      // Cancels once progress reports at least 70 MiB done, and the install must end with
      // OperationCanceledException or a subclass.
      Assert.ThrowsAny<OperationCanceledException>(() => Install(engine, release, p => { if (p.Done >= 70L * 1024 * 1024) cancel.Cancel(); }, cancel.Token));
    }
    Assert.Null(engine.Installed());
    long received = 0;
    Install(engine, release, p => received = Math.Max(received, p.NetworkBytes));
    // The resumed run must fetch at least one byte and at most 84 MiB (100 minus 16), so at least
    // 16 MiB kept from the first attempt was reused.
    Assert.InRange(received, 1, world.Length - 16 * 1024 * 1024);
    Assert.Equal(UpdateEngine.Sha(world), UpdateEngine.FileHash(Path.Combine(engine.GameRoot, "mundo.pak")));
  }

  [Fact]
  public void RepairFetchesAChangedFileAgain() {
    server.Publish("reparar", "1.0.0", "datos/a.txt", UpdateServerFixture.Text("bueno"));
    var engine = server.Engine("reparar", NewGame());
    var release = engine.Fetch(CancellationToken.None);
    Install(engine, release);
    File.WriteAllText(Path.Combine(engine.GameRoot, "datos/a.txt"), "malo!");
    // With true, Missing reports a file whose content on disk no longer matches the release, even
    // though the install itself completed.
    var missing = engine.Missing(release, true, CancellationToken.None);
    Assert.Equal(new[] { "datos/a.txt" }, missing.Select(f => f.path));
    engine.Install(release, missing, CancellationToken.None);
    Assert.Equal("bueno", Read(engine, "datos/a.txt"));
  }

  [Fact]
  public void InterruptedApplyIsRolledBackAtTheNextCheck() {
    server.Publish("recuperar", "1.0.0", "a.txt", UpdateServerFixture.Text("uno"), "b.txt", UpdateServerFixture.Text("uno"));
    var engine = server.Engine("recuperar", NewGame());
    Install(engine, engine.Fetch(CancellationToken.None));
    server.Publish("recuperar", "2.0.0", "a.txt", UpdateServerFixture.Text("dos"), "b.txt", UpdateServerFixture.Text("dos"));
    string copy = NewGame();
    // Copies the folder as it stands after the first file was applied: a crash at that point.
    Install(engine, engine.Fetch(CancellationToken.None), p => { if (p.Text == "Instalando…" && p.Done == 1) Copy(engine.GameRoot, copy); });
    var interrupted = server.Engine("recuperar", copy);
    // The copy still holds the transaction journal, so it is a folder where the apply stopped
    // midway.
    Assert.True(File.Exists(Path.Combine(copy, ".quarivik/transaction.json")));
    // An installation with an open transaction cannot be played.
    Assert.Throws<Exception>(() => interrupted.Play(interrupted.Installed()));
    // Recover removes the journal and restores both files and the installed manifest to version
    // 1.0.0.
    interrupted.Recover();
    Assert.False(File.Exists(Path.Combine(copy, ".quarivik/transaction.json")));
    Assert.Equal("uno", File.ReadAllText(Path.Combine(copy, "a.txt")));
    Assert.Equal("uno", File.ReadAllText(Path.Combine(copy, "b.txt")));
    Assert.Equal("1.0.0", interrupted.Installed().Manifest.version);
  }
  static void Copy(string from, string to) {
    // Each target is built by swapping the source prefix, which keeps relative paths; File.Copy
    // does not overwrite, so the target folder must start empty.
    foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) { var target = to + file.Substring(from.Length); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target); }
  }

  [Fact]
  public void ServerWithoutRangesFallsBackToOneStream() {
    var world = UpdateServerFixture.Bytes(65 * 1024 * 1024, 2);
    server.Publish("sinrangos", "1.0.0", "mundo.pak", world);
    // With ranges false, the engine uses the fixture port set up without range support, so the 65
    // MiB file must arrive as one stream.
    var engine = server.Engine("sinrangos", NewGame(), false);
    Install(engine, engine.Fetch(CancellationToken.None));
    Assert.Equal(UpdateEngine.Sha(world), UpdateEngine.FileHash(Path.Combine(engine.GameRoot, "mundo.pak")));
  }

  [Fact]
  public void ObjectLargerThanSignedIsRefusedAndNothingIsApplied() {
    server.Publish("tamano", "1.0.0", "a.txt", UpdateServerFixture.Text("corto"));
    var engine = server.Engine("tamano", NewGame());
    var release = engine.Fetch(CancellationToken.None);
    // Overwrites the server object, which is named by its signed SHA-256, with content longer than
    // the signed size.
    File.WriteAllText(Path.Combine(server.Site, "tamano/objects", release.Manifest.files.Single(f => f.path == "a.txt").sha256), "mucho más largo");
    Assert.ThrowsAny<Exception>(() => Install(engine, release));
    // The refusal must leave neither an installed record nor the file in the game folder.
    Assert.Null(engine.Installed());
    Assert.False(File.Exists(Path.Combine(engine.GameRoot, "a.txt")));
  }

  [Fact]
  public void VerifyRefusesBadSignaturesAndEscapingPaths() {
    var engine = server.Engine("verificar", NewGame());
    string release = "{\"schema\":1,\"version\":\"1.0.0\",\"publishedUtc\":\"2026-01-01T00:00:00Z\",\"entryPoint\":\"Quarivik.exe\",\"files\":[{\"path\":\"Quarivik.exe\",\"size\":1,\"sha256\":\"" + new string('a', 64) + "\"}]}";
    Assert.Equal("1.0.0", engine.Verify(UpdateServerFixture.Envelope(release)).Manifest.version);
    string envelope = UpdateServerFixture.Envelope(release);
    // Overwriting the first eight base64 characters of the payload breaks the signature, as in
    // SelfUpdateTests.
    string forged = envelope.Replace(envelope.Substring(12, 8), "AAAAAAAA");
    Assert.Equal("La firma de la actualización no es válida.", Assert.ThrowsAny<Exception>(() => engine.Verify(forged)).Message);
    // Each bad path is inserted as an extra first entry of files in an otherwise valid, signed
    // release: parent traversal, an absolute path, backslashes, a path into a .quarivik folder and
    // a reserved device name.
    foreach (var path in new[] { "../fuera.txt", "/etc/passwd", "a\\\\b.txt", "datos/.quarivik/x", "NUL.txt" })
      Assert.ThrowsAny<Exception>(() => engine.Verify(UpdateServerFixture.Envelope(release.Replace("\"files\":[", "\"files\":[{\"path\":\"" + path + "\",\"size\":1,\"sha256\":\"" + new string('b', 64) + "\"},"))));
  }

  [Fact]
  public void AForeignFolderIsRefused() {
    server.Publish("ajena", "1.0.0");
    string folder = NewGame(); Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "mio.txt"), "x");
    var engine = server.Engine("ajena", folder);
    // A non-empty folder with no install record is refused with the message asking for an empty
    // folder or an existing installation.
    Assert.Equal("Selecciona una carpeta vacía o una instalación de Quarivik.", Assert.ThrowsAny<Exception>(() => Install(engine, engine.Fetch(CancellationToken.None))).Message);
  }
}
