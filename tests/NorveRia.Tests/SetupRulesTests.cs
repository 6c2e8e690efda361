/*
 * Checks the installer's folder rules by calling InstallerEngine directly, without starting
 * processes. The tests cover path normalization and containment, the ownership marker an install
 * writes, refusal of folders that already hold other files, and rollback when writing a file
 * fails. Test folders come from SetupTests.NewFolder, and Marker joins a folder with
 * InstallerEngine.Marker.
 */
using System;
using System.IO;
using System.Linq;
using Quarivik.Setup;
using Xunit;

public class SetupRulesTests {
  /// <summary>
  /// The game's default folder under local application data; Normalize must refuse both a folder
  /// inside it and its parent.
  /// </summary>
  static readonly string Game = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarivik", "Game");
  static string Marker(string folder) { return Path.Combine(folder, InstallerEngine.Marker); }

  [Fact]
  public void NormalizeRefusesWhatIsNotAnOwnLocalFolder() {
    // Refused inputs are blank or null, relative, the root, a short top-level folder, a path with
    // a colon, a folder inside the game folder and the game folder's parent.
    foreach (var path in new[] { "", "  ", null, "relativa/carpeta", "/", "/ab", "/tmp/a:b", Path.Combine(Game, "Launcher"), Path.GetDirectoryName(Game) })
      Assert.Throws<InvalidDataException>(() => InstallerEngine.Normalize(path));
    // A trailing separator is trimmed from the normalized result.
    Assert.Equal("/tmp/quarivik-a", InstallerEngine.Normalize("/tmp/quarivik-a/"));
    // Inside compares whole path segments, so the shared text prefix of quarivik-a2 and quarivik-a
    // does not count, and a trailing slash on the parent is accepted.
    Assert.False(InstallerEngine.Inside("/tmp/quarivik-a2", "/tmp/quarivik-a"));
    Assert.True(InstallerEngine.Inside("/tmp/quarivik-a/b", "/tmp/quarivik-a/"));
  }

  [Fact]
  public void OwnedRequiresAMatchingRecord() {
    string folder = SetupTests.NewFolder(); Directory.CreateDirectory(folder);
    // A missing marker gives InvalidDataException, while unparseable JSON may fail with any
    // exception type.
    Assert.Throws<InvalidDataException>(() => InstallerEngine.Owned(folder));
    File.WriteAllText(Marker(folder), "{no es json");
    Assert.ThrowsAny<Exception>(() => InstallerEngine.Owned(folder));
    // A record must name the expected product, and its location must equal the folder holding it;
    // a mismatch in either is refused.
    File.WriteAllText(Marker(folder), "{\"product\":\"otro\",\"location\":\"" + folder + "\"}");
    Assert.Throws<InvalidDataException>(() => InstallerEngine.Owned(folder));
    File.WriteAllText(Marker(folder), "{\"product\":\"quarivik-launcher-v1\",\"location\":\"/tmp/otra\"}");
    Assert.Throws<InvalidDataException>(() => InstallerEngine.Owned(folder));
    File.WriteAllText(Marker(folder), "{\"product\":\"quarivik-launcher-v1\",\"location\":\"" + folder + "\"}");
    Assert.Equal(folder, InstallerEngine.Owned(folder).location);
  }

  [Fact]
  public void InstallRefusesAForeignFolderAndKeepsShortcutsOnReinstall() {
    string foreign = SetupTests.NewFolder(); Directory.CreateDirectory(foreign); File.WriteAllText(Path.Combine(foreign, "otro.txt"), "x");
    // A folder with a file and no marker is refused and, per the next assertion, left as it was.
    Assert.Throws<InvalidDataException>(() => InstallerEngine.Install(foreign, new EmbeddedPayload(), null));
    Assert.Equal(new[] { "otro.txt" }, Directory.GetFileSystemEntries(foreign).Select(Path.GetFileName));
    string folder = SetupTests.NewFolder();
    InstallerEngine.Install(folder, new EmbeddedPayload(), null);
    // The edit depends on the serializer writing the empty list as "shortcuts":[] with no spaces;
    // otherwise nothing is replaced and the assertions fail.
    File.WriteAllText(Marker(folder), File.ReadAllText(Marker(folder)).Replace("\"shortcuts\":[]", "\"shortcuts\":[\"/tmp/Quarivik.lnk\"]"));
    // Reinstalling keeps the existing record's shortcuts, both in the returned record and in the
    // rewritten marker.
    Assert.Equal(new[] { "/tmp/Quarivik.lnk" }, InstallerEngine.Install(folder, new EmbeddedPayload(), null).shortcuts);
    Assert.Equal(new[] { "/tmp/Quarivik.lnk" }, InstallerEngine.Owned(folder).shortcuts);
  }

  [Fact]
  public void AFaultAfterTheFirstFileRollsBack() {
    string folder = SetupTests.NewFolder();
    // The third argument is called with each file name during install; throwing on the first call
    // must leave the folder present but empty.
    Assert.Throws<IOException>(() => InstallerEngine.Install(folder, new EmbeddedPayload(), name => { throw new IOException("falla " + name); }));
    Assert.Empty(Directory.GetFileSystemEntries(folder));
    InstallerEngine.Install(folder, new EmbeddedPayload(), null);
    string before = File.ReadAllText(Marker(folder));
    // A failure on the uninstaller during a reinstall must restore the previous marker text and
    // keep all three installed entries.
    Assert.Throws<IOException>(() => InstallerEngine.Install(folder, new EmbeddedPayload(), name => { if (name == InstallerEngine.Uninstaller) throw new IOException("falla"); }));
    Assert.Equal(before, File.ReadAllText(Marker(folder)));
    Assert.Equal(3, Directory.GetFileSystemEntries(folder).Length);
  }
}
