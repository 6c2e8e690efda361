/*
 * Starts the HTTPS update server for a test class through a start script, publishes releases into
 * its site folder, and stops nginx when xUnit disposes the fixture. Tests reach it through Base,
 * Engine and Publish. Envelope signs any release text with the test signing key so that
 * verification failures can be provoked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorveRia;
using Xunit;

/// <summary>The stand-in update server (stubs/UpdateServer) on a loopback port for the tests.</summary>
public sealed class UpdateServerFixture : IDisposable {
  public readonly string Site = Path.Combine(Path.GetTempPath(), "quarivik-site-" + Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Derived from the process id so concurrent runs differ: pid 12345 gives 32345, and the range is
  /// 20000 to 39999.
  /// </summary>
  public readonly int Port = 20000 + Process.GetCurrentProcess().Id % 20000;
  /// <summary>
  /// Five folder levels above the test output directory.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
  public UpdateServerFixture() { Run(Path.Combine(Root, "stubs/UpdateServer/start.sh"), "\"" + Site + "\" " + Port); }
  public void Dispose() { Run("nginx", "-c \"" + Site + ".nginx.conf\" -s stop"); }
  /// <summary>
  /// Waits with no timeout for the script or the nginx command to finish.
  /// </summary>
  static void Run(string file, string arguments) { using (var run = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) run.WaitForExit(); }

  /// <summary>
  /// ranges false selects Port+1, which the tests use as the server without HTTP range support.
  /// </summary>
  public Uri Base(string channel, bool ranges = true) { return new Uri("https://localhost:" + (ranges ? Port : Port + 1) + "/" + channel + "/"); }
  public UpdateEngine Engine(string channel, string gameRoot, bool ranges = true) {
    var config = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ClientConfig>(LauncherForm.ResourceText("Quarivik.Config.json"));
    return new UpdateEngine(gameRoot, Base(channel, ranges), config.tlsPublicKeySha256, LauncherForm.ResourceText("Quarivik.SigningPublic.xml"), false);
  }
  /// <summary>Publishes a game folder with the stand-in game and the given files (path, content).</summary>
  public void Publish(string channel, string version, params object[] files) {
    // Each channel and version gets its own source folder beside Site, so a new version starts
    // from an empty folder instead of the old files.
    string folder = Path.Combine(Site + "-games", channel + "-" + version);
    Directory.CreateDirectory(folder);
    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quarivik.exe"), Path.Combine(folder, "Quarivik.exe"), true);
    // files alternates a relative path string and its byte[] content, so its length must be even.
    for (int i = 0; i < files.Length; i += 2) { string path = Path.Combine(folder, (string)files[i]); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, (byte[])files[i + 1]); }
    Publisher.Game(Path.Combine(Site, channel), folder, version, "Quarivik.exe");
  }
  /// <summary>Signs any release text as the stand-in does, for the error paths.</summary>
  public static string Envelope(string release) {
    byte[] payload = Encoding.UTF8.GetBytes(release);
    using (var rsa = new RSACryptoServiceProvider()) {
      // With PersistKeyInCsp false, the private key is not kept in the machine's key container
      // after disposal.
      rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signing-key.xml")));
      // The UTF-8 bytes are signed with RSA PKCS#1 SHA-256, and both payload and signature go into
      // the JSON envelope as base64.
      return "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) + "\"}";
    }
  }
  /// <summary>
  /// The same size and seed give the same bytes, so hashes stay stable between runs.
  /// </summary>
  public static byte[] Bytes(int size, int seed) { var data = new byte[size]; new Random(seed).NextBytes(data); return data; }
  public static byte[] Text(string text) { return Encoding.UTF8.GetBytes(text); }
}
