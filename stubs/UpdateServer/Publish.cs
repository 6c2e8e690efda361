/*
 * Stand-in publisher for the update server, which cannot be had. It does what the publisher does
 * for the launcher's channels, into a site folder that nginx serves (see start.sh):
 *   mono Publish.exe game <site> <game folder> <version> <entry point>
 *   mono Publish.exe launcher <site> <NorveRiaSetup.exe>
 * Every file is stored as objects/<sha256>; the release JSON is signed with RSA SHA-256 (PKCS#1
 * v1.5) by signing-key.xml, and the envelope {"payload", "signature"} is written to
 * channels/stable/latest.json or channels/launcher/latest.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Publisher {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  public static int Main(string[] args) {
    if (args.Length == 5 && args[0] == "game") Game(args[1], args[2], args[3], args[4]);
    else if (args.Length == 3 && args[0] == "launcher") Launcher(args[1], args[2]);
    else { Console.Error.WriteLine("Uso: Publish.exe game <sitio> <carpeta> <versión> <ejecutable> | launcher <sitio> <NorveRiaSetup.exe>"); return 2; }
    return 0;
  }

  public static void Game(string site, string folder, string version, string entryPoint) {
    folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
    var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal).Select(path => new Dictionary<string, object> {
      { "path", path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') }, { "size", new FileInfo(path).Length }, { "sha256", Store(site, path) } }).ToArray();
    Sign(site, "stable", new Dictionary<string, object> { { "schema", 1 }, { "version", version }, { "publishedUtc", DateTime.UtcNow.ToString("o") }, { "entryPoint", entryPoint }, { "files", files } });
  }

  public static void Launcher(string site, string setup) {
    Sign(site, "launcher", new Dictionary<string, object> { { "schema", 1 }, { "product", "norveria-windows-x64" }, { "version", AssemblyName.GetAssemblyName(setup).Version.ToString() },
      { "sha256", Store(site, setup) }, { "size", new FileInfo(setup).Length } });
  }

  static string Store(string site, string file) {
    string hash;
    using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    string target = Path.Combine(site, "objects", hash);
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    if (!File.Exists(target)) { File.Copy(file, target + ".new", true); File.Move(target + ".new", target); }
    return hash;
  }

  static void Sign(string site, string channel, object release) {
    byte[] payload = new UTF8Encoding(false).GetBytes(Json.Serialize(release)), signature;
    using (var rsa = new RSACryptoServiceProvider()) {
      rsa.PersistKeyInCsp = false;
      rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signing-key.xml")));
      signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
    }
    string target = Path.Combine(site, "channels", channel, "latest.json");
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    File.WriteAllText(target + ".new", Json.Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
    if (File.Exists(target)) File.Delete(target);
    File.Move(target + ".new", target);
  }
}
