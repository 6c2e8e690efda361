/*
 * Checks a signed update channel for a newer launcher, downloads the installer it names and starts
 * it. A SelfUpdate instance holds the channel origin, a SHA-256 public-key pin and an RSA key.
 * Check fetches the latest-release envelope through Request, and Verify checks its signature and
 * fields. Download then fetches the installer by its hash, and StartInstaller checks the file
 * again before launching it with the folder that InstalledTarget returns. NoLinks is called around
 * each file-system step to refuse reparse points anywhere in a path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace NorveRia {
 /// <summary>
 /// Instances never change after construction, and every network call goes through Request, which
 /// keeps every URL under the origin.
 /// </summary>
 internal sealed class SelfUpdate {
  internal static readonly Version Current=Assembly.GetExecutingAssembly().GetName().Version;
  private readonly Uri origin;private readonly string pin,key;private readonly bool fixture;
  internal SelfUpdate(Uri origin,string pin,string key):this(origin,pin,key,false){}
  /// <summary>
  /// Plain HTTP is accepted only when fixture is true and the origin is a loopback host; any other
  /// non-https origin throws. Fixture mode also skips the certificate pin in Request.
  /// </summary>
  internal SelfUpdate(Uri origin,string pin,string key,bool fixture){
   if(origin.Scheme!="https"&&(!fixture||!origin.IsLoopback))throw new ArgumentException("HTTPS requerido.");
   this.origin=origin;this.pin=pin;this.key=key;this.fixture=fixture;
  }
  /// <summary>
  /// Hashes the whole file and returns 64 lowercase hex characters with no separators, so the
  /// result compares directly with a release's sha256, which must match ^[0-9a-f]{64}$.
  /// </summary>
  internal static string Digest(string path){using(FileStream f=File.OpenRead(path))using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Walks from the full path up through each parent to the root and throws if any existing
  /// component is a reparse point; components that do not exist yet are skipped.
  /// </summary>
  internal static void NoLinks(string path){for(string p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0))throw new IOException("No se permiten enlaces en la actualización del launcher.");}
  private HttpWebRequest Request(string relative){
   var u=new Uri(origin,relative);
   if(u.Host!=origin.Host||u.Scheme!=origin.Scheme||u.Port!=origin.Port||!u.AbsolutePath.StartsWith(origin.AbsolutePath,StringComparison.Ordinal))throw new IOException("Servidor de actualización inválido.");
   // Redirects are disabled and caching is off, so each response comes directly from the checked
   // origin.
   var r=(HttpWebRequest)WebRequest.Create(u);r.Timeout=12000;r.ReadWriteTimeout=30000;r.AllowAutoRedirect=false;r.UserAgent="NorveRia/"+Current;r.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
   // Accepts a certificate only if its key algorithm equals a fixed identifier, the current UTC
   // time is inside its validity period, and the SHA-256 of its public key equals pin in hex,
   // ignoring case; the errors argument is not consulted.
   if(!fixture)r.ServerCertificateValidationCallback=(sender,cert,chain,errors)=>{
    if(cert==null)return false;
    using(var certificate=new X509Certificate2(cert)){
     using(var sha=SHA256.Create())return certificate.GetKeyAlgorithm()=="1.2.840.113549.1.1.1"&&DateTime.UtcNow>=certificate.NotBefore.ToUniversalTime()&&DateTime.UtcNow<=certificate.NotAfter.ToUniversalTime()&&
      string.Equals(BitConverter.ToString(sha.ComputeHash(certificate.GetPublicKey())).Replace("-",""),pin,StringComparison.OrdinalIgnoreCase);
    }
   };
   return r;
  }
  /// <summary>
  /// Verifies the RSA SHA-256 signature over the raw base64-decoded payload bytes before it decodes
  /// those bytes as a release; bad base64 or JSON throws from the library calls.
  /// </summary>
  internal LauncherRelease Verify(string envelope){
   if(envelope==null||envelope.Length>65536)throw new IOException("Información del launcher demasiado grande.");
   var serializer=new JavaScriptSerializer();var e=serializer.Deserialize<Envelope>(envelope);if(e==null||e.payload==null||e.signature==null)throw new IOException("Información del launcher incompleta.");
   var bytes=Convert.FromBase64String(e.payload);var sig=Convert.FromBase64String(e.signature);using(var rsa=new RSACryptoServiceProvider())
    {rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),sig))throw new IOException("Firma del launcher inválida.");}
   // The strict UTF8Encoding throws on invalid byte sequences instead of substituting characters.
   var release=serializer.Deserialize<LauncherRelease>(new UTF8Encoding(false,true).GetString(bytes));Version v;
   // Size must be between 1 byte and 64 MiB, and the version must parse with a major version of at
   // least 1.
   if(release==null||release.schema!=1||release.product!="norveria-windows-x64"||!Version.TryParse(release.version,out v)||v.Major<1||release.size<1||release.size>67108864||release.sha256==null||!Regex.IsMatch(release.sha256,"^[0-9a-f]{64}$"))throw new IOException("Formato del launcher inválido.");
   return release;
  }
  /// <summary>
  /// Returns the release only when its version is greater than the running assembly's, and returns
  /// null when it is not newer or when the server answers 404; cancelling the token aborts the
  /// request.
  /// </summary>
  internal LauncherRelease Check(System.Threading.CancellationToken token){var request=Request("channels/launcher/latest.json");try{using(token.Register(request.Abort)){
   using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>65536)throw new IOException("Respuesta del launcher inválida.");
    // Reads in 4 KB chunks and throws once the total would pass 64 KB, because ContentLength is -1
    // when the server sends no length.
    using(var s=response.GetResponseStream())using(var m=new MemoryStream()){byte[] b=new byte[4096];int n;while((n=s.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();if(m.Length+n>65536)throw new IOException("Respuesta demasiado grande.");m.Write(b,0,n);}var release=Verify(Encoding.UTF8.GetString(m.ToArray()));return new Version(release.version)>Current?release:null;}}
   }}catch(WebException error){token.ThrowIfCancellationRequested();var response=error.Response as HttpWebResponse;if(response!=null){bool missing=response.StatusCode==HttpStatusCode.NotFound;response.Close();if(missing)return null;}throw;}
  }
  /// <summary>
  /// Reuses an existing setup whose size and digest already match; otherwise it downloads into a
  /// folder named after the hash and returns the final path.
  /// </summary>
  internal string Download(LauncherRelease m,System.Threading.CancellationToken token,Action<long,long> progress){
   token.ThrowIfCancellationRequested();
   if(m==null||m.sha256==null||!Regex.IsMatch(m.sha256,"^[0-9a-f]{64}$")||m.size<1||m.size>67108864)throw new IOException("Paquete inválido.");
   // The folder is checked again after it is created, because the first call skips components that
   // do not exist yet.
   string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Quarivik","LauncherUpdates",m.sha256);NoLinks(root);Directory.CreateDirectory(root);NoLinks(root);
   string setup=Path.Combine(root,"NorveRiaSetup.exe");NoLinks(setup);
   if(File.Exists(setup)&&new FileInfo(setup).Length==m.size&&Digest(setup)==m.sha256)return setup;
   // Data goes to a uniquely named .part file, and the finally block deletes that file if it is
   // still there on any exit.
   string part=Path.Combine(root,Guid.NewGuid().ToString("N")+".part");var request=Request("objects/"+m.sha256);try{using(token.Register(request.Abort)){
    using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength!=m.size)throw new IOException("Tamaño del instalador inválido.");
     // The declared length must equal m.size, the loop throws as soon as the running total passes
     // it, and a short stream throws after the flush.
     using(var stream=response.GetResponseStream())using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=new byte[65536];long total=0;int n;while((n=stream.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();total+=n;if(total>m.size)throw new IOException("Paquete demasiado grande.");output.Write(b,0,n);if(progress!=null)progress(total,m.size);}output.Flush(true);if(total!=m.size)throw new IOException("Descarga del launcher incompleta.");}}}
    // Only a file whose digest matches replaces setup; an old copy is deleted first because
    // File.Move fails when the target exists.
    token.ThrowIfCancellationRequested();if(Digest(part)!=m.sha256)throw new IOException("La verificación del instalador falló.");NoLinks(setup);if(File.Exists(setup))File.Delete(setup);File.Move(part,setup);return setup;
   }catch{token.ThrowIfCancellationRequested();throw;}finally{if(File.Exists(part))File.Delete(part);}
  }
  /// <summary>
  /// Returns the running executable's folder only if the marker beside it names the expected
  /// product, its location resolves to that folder ignoring case, and the executable has the
  /// expected name; a missing marker or key throws.
  /// </summary>
  internal static string InstalledTarget(){var exe=Assembly.GetExecutingAssembly().Location;var target=Path.GetDirectoryName(exe);var marker=Path.Combine(target,".quarivik-launcher-install.json");NoLinks(marker);
   var value=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(marker));
   if((string)value["product"]!="quarivik-launcher-v1"||!string.Equals(Path.GetFullPath((string)value["location"]),target,StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetFileName(exe),"NorveRia.exe",StringComparison.OrdinalIgnoreCase))throw new IOException("Instala esta versión del launcher con su Setup antes de usar la actualización integrada.");
   return target;
  }
  internal static void StartInstaller(string setup,LauncherRelease m,string target){
   // Checks size and digest again just before launch, because the file has stayed on disk since
   // Download.
   NoLinks(setup);if(new FileInfo(setup).Length!=m.size||Digest(setup)!=m.sha256)throw new IOException("El instalador cambió después de descargarse.");
   // Passes the install folder, this process id and the digest of the running executable as
   // arguments, and starts the process with no shell or window and without waiting for it.
   string exe=Assembly.GetExecutingAssembly().Location;var start=new ProcessStartInfo(setup,"--update-launcher \""+target+"\" "+Process.GetCurrentProcess().Id+" "+Digest(exe));start.UseShellExecute=false;start.CreateNoWindow=true;start.WorkingDirectory=Path.GetDirectoryName(setup);Process.Start(start);
  }
 }
}
