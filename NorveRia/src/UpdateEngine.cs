/*
 * Drives a full update cycle for one game folder: a signed release list is fetched and checked,
 * local files are compared with it, changed content is gathered as hash-named objects under the
 * state folder, and those objects are then swapped into the game tree under a journal that can be
 * rolled back. Fetch or Installed yields a VerifiedRelease, Missing turns it into the files to
 * obtain, and Install downloads, patches and applies them. Play starts the entry executable only
 * when the installed record matches. Parallel download workers share the transfer counters behind
 * transferGate, and every path into the tree passes GameFile or Internal, so it is checked for bad
 * names and links. Recover runs before a new install, and Play refuses to start while a journal is
 * pending, so a half-applied update is undone or confirmed first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace NorveRia
{
	/// <summary>
	/// One instance serves a single game folder, with its state kept beneath it; the constructor
	/// throws for any folder or endpoint it refuses, so no state is touched before those checks
	/// pass.
	/// </summary>
	public sealed class UpdateEngine
	{
		/// <summary>
		/// Both limits bound the deserializer against oversized or deeply nested JSON; the 25 MiB
		/// cap matches the size checks applied to the raw release text in Fetch and Verify.
		/// </summary>
		static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 25*1024*1024, RecursionLimit = 40 };
		/// <summary>
		/// Accepts only lowercase 64-digit hex, the form Sha and FileHash produce, so an uppercase
		/// hash in a release is rejected rather than compared case-insensitively.
		/// </summary>
		static readonly Regex HashPattern = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
		/// <summary>
		/// Matches reserved device names as a whole path part or followed by an extension, so both
		/// NUL and nul.txt are refused by SafeRelative.
		/// </summary>
		static readonly Regex Device = new Regex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
		/// <summary>
		/// Guards transferred, transferDone, transferTotal, networkBytes and lastReport, which
		/// parallel download workers update through ReportDownload.
		/// </summary>
		readonly object transferGate = new object();
		const int DownloadConnections = 4;
		/// <summary>
		/// Files of at least 64 MiB go through DownloadSegmented in 16 MiB ranges, with at most
		/// four connections at once. A 100 MiB file, for example, has 7 chunks: six of 16 MiB and a
		/// last one of 4 MiB.
		/// </summary>
		const long SegmentedThreshold = 64L * 1024 * 1024;
		const long SegmentSize = 16L * 1024 * 1024;
		/// <summary>
		/// Persisted as objects/&lt;hash&gt;.ranges.json beside the .part file; complete maps a
		/// chunk index written in invariant decimal to the SHA-256 of the bytes stored for that
		/// chunk, so a restart can keep finished chunks after rehashing them.
		/// </summary>
		sealed class SegmentMap { public int schema = 1; public long size, chunkSize; public Dictionary<string, string> complete = new Dictionary<string, string>(); }
		/// <summary>
		/// Raised by ValidateRange when the server answers a range request with the whole body;
		/// DownloadSegmented catches it and falls back to one sequential stream.
		/// </summary>
		sealed class RangeUnavailable : IOException { public RangeUnavailable() : base("El servidor no admite descargas por partes.") {} }
		/// <summary>
		/// Embedded block patch description, keyed by target hash: for each large target file, the
		/// installed base file it was computed against and, per chunk index, byte runs that can be
		/// copied from that base.
		/// </summary>
		sealed class BlockPatchSet { public int schema { get; set; } public string fromVersion { get; set; } public string toVersion { get; set; } public bool matchSourceFiles { get; set; } public Dictionary<string, BlockPatch> files { get; set; } }
		sealed class BlockPatch { public string path { get; set; } public string baseHash { get; set; } public long baseSize { get; set; } public Dictionary<string, PatchSegment> segments { get; set; } }
		/// <summary>
		/// Each copies entry is a triple of target offset within the chunk, offset in the base file
		/// and length; TryPatchSegment fills the gaps between runs from the server and checks the
		/// whole chunk against sha256.
		/// </summary>
		sealed class PatchSegment { public string sha256 { get; set; } public long[][] copies { get; set; } }
		sealed class XorPatchSet { public int schema { get; set; } public string fromVersion { get; set; } public string toVersion { get; set; } public string codec { get; set; } public XorPatch[] files { get; set; } }
		/// <summary>
		/// Each entry points at a deflated range of the embedded blob that, once inflated, is XORed
		/// byte by byte with the installed base file to rebuild the target.
		/// </summary>
		sealed class XorPatch { public string path { get; set; } public string baseSha256 { get; set; } public string targetSha256 { get; set; } public long baseSize { get; set; } public long targetSize { get; set; } public long patchOffset { get; set; } public long patchLength { get; set; } public string patchSha256 { get; set; } }
		/// <summary>
		/// blob is the whole embedded binary held in memory; files is keyed by target hash, the
		/// same key DownloadAll uses to deduplicate.
		/// </summary>
		sealed class XorPatchBundle { public byte[] blob; public Dictionary<string, XorPatch> files; }
		public readonly string GameRoot;
		/// <summary>
		/// StateRoot lies inside GameRoot, so objects and the game tree share one volume, which
		/// File.Move and hard links from objects into the tree require.
		/// </summary>
		public readonly string StateRoot;
		readonly Uri baseUri;
		readonly string pin;
		readonly string publicXml;
		readonly bool localTest;
		/// <summary>
		/// Invoked on whichever thread reports, including parallel download workers; from
		/// ReportDownload it runs while transferGate is held.
		/// </summary>
		public Action<TransferProgress> Progress;
		Dictionary<string,long> transferred;
		/// <summary>
		/// transferDone sums per-object progress without counting a byte twice; networkBytes counts
		/// bytes actually received, which differs when chunks are rebuilt locally or resumed;
		/// lastReport is a Stopwatch timestamp used to throttle reports.
		/// </summary>
		long transferDone,transferTotal,networkBytes,lastReport;
		/// <summary>
		/// Used by Install to stage an object under a new name without copying its bytes; when it
		/// fails, Install falls back to File.Copy.
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool CreateHardLink(string newName,string existing,IntPtr reserved);
		/// <summary>
		/// Every check throws, so a constructed engine always has a full, non-UNC, non-root
		/// GameRoot and an endpoint with a trailing slash and no credentials, query or fragment.
		/// </summary>
		public UpdateEngine(string gameRoot,Uri endpoint,string tlsPin,string signingPublicXml,bool allowLoopbackHttp)
		{
			GameRoot=Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
			StateRoot=Path.Combine(GameRoot,".quarivik");
			// Refuses UNC paths, drive roots and any path shorter than 8 characters, which keeps
			// the engine from claiming a whole drive or share.
			if(GameRoot.StartsWith("\\\\")||GameRoot.Length<8||GameRoot==Path.GetPathRoot(GameRoot).TrimEnd('\\')) throw new Exception("Selecciona una carpeta propia para Quarivik.");
			// Only the exact special folders are refused; a subfolder of the user profile, for
			// instance, passes this loop.
			foreach(var special in new[]{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.Personal),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)})
				if(!string.IsNullOrEmpty(special)&&string.Equals(GameRoot,special.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new Exception("Usa una subcarpeta dedicada al juego.");
			// Plain HTTP is allowed only when the caller opted in and the endpoint is a loopback
			// address; localTest also leaves out the certificate check in Request.
			localTest=allowLoopbackHttp&&endpoint.IsLoopback&&endpoint.Scheme=="http";
			if(endpoint.Scheme!="https"&&!localTest)throw new Exception("El servidor de actualizaciones debe usar HTTPS.");
			// The trailing slash matters because Request resolves relative names against baseUri;
			// without it the last path segment would be replaced instead of extended.
			if(!endpoint.AbsoluteUri.EndsWith("/")||!string.IsNullOrEmpty(endpoint.UserInfo)||!string.IsNullOrEmpty(endpoint.Query)||!string.IsNullOrEmpty(endpoint.Fragment))throw new Exception("Dirección de actualizaciones inválida.");
			baseUri=endpoint; pin=tlsPin; publicXml=signingPublicXml;
			// Never follow mutable names inside the game tree: a reparse point or a
			// symlink to another folder could otherwise redirect mapped deletes or
			// hard-link promotion outside GameRoot.
			CheckNoLinks(GameRoot,GameRoot); CheckNoLinks(GameRoot,StateRoot);
		}
		/// <summary>
		/// Both hash helpers return lowercase hex without separators, matching HashPattern and the
		/// hashes in the release list.
		/// </summary>
		public static string Sha(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
		public static string FileHash(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
		static string Encode(object value){return Json.Serialize(value);}
		static T Decode<T>(string value){return Json.Deserialize<T>(value);}
		/// <summary>
		/// Writes a .new sibling, flushes it to disk, then swaps it in, so the target holds either
		/// the old text or the complete new one. The .new name is fixed per path, so two writers of
		/// the same path must not run at once; worker callers hold a lock for this.
		/// </summary>
		static void AtomicText(string path,string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var temp=path+".new";
			using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){var bytes=new UTF8Encoding(false).GetBytes(text);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
			// File.Replace needs an existing destination, hence the plain Move for a first write.
			if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
		}
		/// <summary>
		/// Accepts only forward-slash relative paths in the release format and returns them
		/// unchanged; any rejection throws rather than returning null.
		/// </summary>
		public static string SafeRelative(string relative)
		{
			// Backslashes, colons and a leading slash are refused outright, so a path such as C:/x
			// or /x cannot become absolute once GameFile converts the separators.
			if(string.IsNullOrEmpty(relative)||relative.Length>220||relative.StartsWith("/")||relative.Contains("\\")||relative.IndexOfAny(new[]{':','*','?','"','<','>','|'})>=0)throw new Exception("La versión contiene una ruta inválida.");
			// Each part is checked on its own: empty parts from a double slash, dot parts,
			// trailing dots or spaces that Windows strips from names, device names, invalid
			// characters, and any part named like the state folder.
			foreach(var part in relative.Split('/'))if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.Any(char.IsControl)||Device.IsMatch(part)||part.Equals(".quarivik",StringComparison.OrdinalIgnoreCase)||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new Exception("La versión contiene un nombre de archivo inválido.");
			return relative;
		}
		/// <summary>
		/// Throws when target lies outside root, or when target or any existing ancestor up to the
		/// drive root carries the reparse-point attribute; parts that do not exist yet are skipped,
		/// so the check can run before a file is created.
		/// </summary>
		public static void CheckNoLinks(string root,string target)
		{
			var full=Path.GetFullPath(target); var trimmedRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
			// Comparing against root plus a separator keeps a sibling such as C:\Games2 from
			// passing as inside C:\Games.
			if(full!=trimmedRoot&&!full.StartsWith(trimmedRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Ruta fuera de la carpeta del juego.");
			for(var current=full;current!=null;current=Path.GetDirectoryName(current))
				try{
					// File attributes work for ordinary files and reparse-point directories.
					if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new Exception("Quarivik no actualiza carpetas enlazadas.");
				}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
		}
		/// <summary>
		/// Turns a release path into a full path, refusing results of 260 characters or more, and
		/// checks for links on every call, so each use sees the tree as it is at that moment.
		/// </summary>
		string GameFile(string relative){var path=Path.Combine(GameRoot,SafeRelative(relative).Replace('/',Path.DirectorySeparatorChar));if(path.Length>=260)throw new Exception("La ruta del juego es demasiado larga. Elige una carpeta más corta.");CheckNoLinks(GameRoot,path);return path;}
		/// <summary>
		/// State names get the same link check but not SafeRelative, since callers build them from
		/// hashes, GUIDs and indexes.
		/// </summary>
		string Internal(string name){var path=Path.Combine(StateRoot,name);CheckNoLinks(GameRoot,path);return path;}
		/// <summary>
		/// Unthrottled and not under transferGate, unlike ReportDownload; used for status lines
		/// outside the byte counters.
		/// </summary>
		void Emit(string text,long done,long total)
		{if(Progress!=null)Progress(new TransferProgress{Text=text,Done=done,Total=total});}
		/// <summary>
		/// Every server request goes through here, so these settings hold for the release list,
		/// whole objects and ranges alike.
		/// </summary>
		HttpWebRequest Request(string relative)
		{
			var uri=new Uri(baseUri,relative);
			// A relative name with ../ or an absolute URL could resolve elsewhere, so the result
			// must keep scheme, host and port and stay under the base path. With a base path of
			// /up/, the name ../x resolves to /x and is refused.
			if(uri.Scheme!=baseUri.Scheme||uri.Host!=baseUri.Host||uri.Port!=baseUri.Port||!uri.AbsolutePath.StartsWith(baseUri.AbsolutePath,StringComparison.Ordinal))throw new Exception("Descarga fuera del servidor autorizado.");
			// Redirects are off, so every response comes from the URI checked above; decompression
			// is off so Content-Range and length checks refer to the raw bytes.
			var req=(HttpWebRequest)WebRequest.Create(uri);req.AllowAutoRedirect=false;req.Timeout=20000;req.ReadWriteTimeout=30000;req.UserAgent="NorveRia/1.1";req.AutomaticDecompression=DecompressionMethods.None;
			// The limit is raised to at least four so parallel ranges are not queued, and the
			// connection group name carries the pin, keeping these connections in their own group.
			req.ServicePoint.ConnectionLimit=Math.Max(DownloadConnections, req.ServicePoint.ConnectionLimit);req.ConnectionGroupName="Quarivik:"+pin;
			req.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			// The callback replaces chain validation entirely: errors is ignored, and a
			// certificate is accepted when it is within its validity dates, its key algorithm
			// equals the fixed identifier, and the SHA-256 of its public key equals pin, compared
			// case-insensitively.
			if(!localTest)req.ServerCertificateValidationCallback=delegate(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors)
			{
				if(certificate==null)return false;
				using(var cert=new X509Certificate2(certificate))return cert.GetKeyAlgorithm()=="1.2.840.113549.1.1.1" && DateTime.UtcNow>=cert.NotBefore.ToUniversalTime() && DateTime.UtcNow<=cert.NotAfter.ToUniversalTime() && string.Equals(Sha(cert.GetPublicKey()),pin,StringComparison.OrdinalIgnoreCase);
			};
			return req;
		}
		/// <summary>
		/// Checks the signature before trusting any field, then validates structure; the result
		/// keeps the raw text so Install can store exactly what was verified and Installed can
		/// verify it again later.
		/// </summary>
		public VerifiedRelease Verify(string raw)
		{
			if(raw==null||raw.Length>25*1024*1024)throw new Exception("Manifiesto demasiado grande.");
			var envelope=Decode<Envelope>(raw);if(envelope==null||envelope.payload==null||envelope.signature==null)throw new Exception("Actualización incompleta.");
			// payload and signature are base64; a bad encoding throws FormatException, which
			// callers handle like any other rejection.
			var payload=Convert.FromBase64String(envelope.payload);var signature=Convert.FromBase64String(envelope.signature);if(payload.Length>16*1024*1024)throw new Exception("Manifiesto demasiado grande.");
			// The key comes only from the XML given to the constructor and is not persisted in a
			// key container; the signature covers the payload bytes, not the envelope around them.
			using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicXml);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("La firma de la actualización no es válida.");}
			// The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
			// characters.
			var release=Decode<Release>(new UTF8Encoding(false,true).GetString(payload));
			// version must start with a letter or digit and have at most 64 characters from
			// letters, digits, dot, underscore, plus and hyphen; a release lists between 1 and
			// 60000 files.
			if(release==null||release.schema!=1||release.files==null||release.files.Length==0||release.files.Length>60000||release.version==null||!Regex.IsMatch(release.version,"^[A-Za-z0-9][A-Za-z0-9._+\\-]{0,63}$"))throw new Exception("Formato de actualización no compatible.");
			// A release without a parseable publication time is refused.
			DateTime published;if(!DateTime.TryParse(release.publishedUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out published))throw new Exception("Fecha de versión inválida.");
			// The entry point must be a top-level .exe, so Play always starts a file directly
			// under GameRoot.
			SafeRelative(release.entryPoint);if(release.entryPoint.Contains("/")||!release.entryPoint.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new Exception("Ejecutable inválido.");
			// Paths must be unique ignoring case, since Windows maps A.txt and a.txt to one file.
			var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var objects=new Dictionary<string,long>();long total=0;
			foreach(var file in release.files)
			{
				if(file==null)throw new Exception("Archivo inválido.");
				SafeRelative(file.path);if(!seen.Add(file.path)||file.size<0||file.size>100L*1024*1024*1024||file.sha256==null||!HashPattern.IsMatch(file.sha256))throw new Exception("Lista de archivos inválida.");
				// checked turns an overflowing sum into an exception, and the total is capped at
				// 500 GiB; single files are capped at 100 GiB above.
				total=checked(total+file.size);if(total>500L*1024*1024*1024)throw new Exception("Actualización demasiado grande.");
				// Building the game path here makes a too-long or linked path fail at
				// verification, before anything is downloaded.
				GameFile(file.path);
			}
			// Files with equal content share one object, so one hash with two sizes is
			// contradictory; DownloadAll and Install both treat a hash as naming exactly one size.
			foreach(var file in release.files){long seenSize;if(objects.TryGetValue(file.sha256,out seenSize)&&seenSize!=file.size)throw new Exception("El mismo objeto declara tamaños diferentes.");objects[file.sha256]=file.size;}
			if(!seen.Contains(release.entryPoint))throw new Exception("Falta el ejecutable de Quarivik.");
			// PayloadHash identifies the exact signed payload; Install writes it into the journal,
			// and Recover and Play compare against it.
			return new VerifiedRelease{Manifest=release,Raw=raw,PayloadHash=Sha(payload)};
		}
		/// <summary>
		/// Cancellation aborts the request through the token registration, which makes GetResponse
		/// or Read throw; the handler checks the token first, so a cancel is not reported as a
		/// connection failure.
		/// </summary>
		public VerifiedRelease Fetch(CancellationToken token)
		{
			token.ThrowIfCancellationRequested();Emit("Buscando actualizaciones…",0,0);
			var req=Request("channels/stable/latest.json");using(token.Register(req.Abort))
			{
				try
				{
					using(var response=(HttpWebResponse)req.GetResponse())
					{
						if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("El servidor no entregó una versión válida.");
						if(response.ContentLength>25*1024*1024)throw new Exception("Manifiesto demasiado grande.");
						// ContentLength can be -1 or wrong, so the body is also counted while
						// reading and cut off past 25 MiB.
						using(var body=response.GetResponseStream())using(var ms=new MemoryStream()){var buffer=new byte[65536];int read;while((read=body.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();if(ms.Length+read>25*1024*1024)throw new Exception("Manifiesto demasiado grande.");ms.Write(buffer,0,read);}return Verify(new UTF8Encoding(false,true).GetString(ms.ToArray()));}
					}
				}
				catch(WebException ex)
				{
					token.ThrowIfCancellationRequested();
					// A 404 means the channel has no release yet and is reported as
					// NoReleaseException rather than a connection error.
					var http=ex.Response as HttpWebResponse;if(http!=null&&http.StatusCode==HttpStatusCode.NotFound){http.Close();throw new NoReleaseException();}
					if(http!=null)http.Close();throw new Exception("No se pudo conectar con las actualizaciones. Revisa tu conexión.",ex);
				}
			}
		}
		/// <summary>
		/// Returns null when nothing is installed. A record that fails verification throws unless
		/// the folder carries this launcher's owner marker, in which case it is moved to quarantine
		/// and null is returned. Because IsGameRunning, Recover, Play and the patch readers all
		/// call this, whichever runs first quarantines a bad record.
		/// </summary>
		public VerifiedRelease Installed()
		{
			var path=Internal("installed.json");if(!File.Exists(path))return null;
			try{return Verify(File.ReadAllText(path));}
			catch(Exception)
			{
				// In a folder owned by this launcher the unreadable state is moved
				// aside, and the local state is rebuilt from a signed release.
				var owner=Internal("owner.txt");
				if(!File.Exists(owner)||File.ReadAllText(owner)!="NorveRia-v1")throw;
				var quarantine=Internal("quarantine/installed-"+Guid.NewGuid().ToString("N")+".json");
				Directory.CreateDirectory(Path.GetDirectoryName(quarantine));File.Move(path,quarantine);
				Emit("Se recuperará el estado local desde una versión firmada",0,0);
				return null;
			}
		}
		/// <summary>
		/// Any read or parse failure yields an empty receipt, which only disables the fast path in
		/// Missing and forces full hashing.
		/// </summary>
		Receipt ReadReceipt()
		{
			try{return Decode<Receipt>(File.ReadAllText(Internal("receipt.json")))??new Receipt();}catch{return new Receipt();}
		}
		/// <summary>
		/// A file is pending unless it exists with the signed size and either its receipt stamp
		/// matches, or its content hashes to the signed value. Progress counts files, not bytes.
		/// </summary>
		public List<ReleaseFile> Missing(VerifiedRelease release,bool force,CancellationToken token)
		{
			var receipt=ReadReceipt();var pending=new List<ReleaseFile>();long done=0;
			foreach(var file in release.Manifest.files)
			{
				token.ThrowIfCancellationRequested();var path=GameFile(file.path);var info=new FileInfo(path);
				bool ok=info.Exists&&info.Length==file.size;
				// The receipt shortcut trusts a file whose hash stamp, size and last write time
				// are unchanged since WriteReceipt; force skips it and hashes every file of the
				// right size.
				if(ok&&!force&&receipt.files!=null&&receipt.files.TryGetValue(file.path,out var stamp)&&stamp.sha256==file.sha256&&stamp.size==file.size&&stamp.ticks==info.LastWriteTimeUtc.Ticks)ok=true;
				else if(ok)ok=FileHash(path)==file.sha256;
				if(!ok)pending.Add(file);Emit("Verificando archivos…",++done,release.Manifest.files.Length);
			}return pending;
		}
		/// <summary>
		/// Returns false only when the server refuses ranges, after trimming the part to its
		/// leading complete chunks so DownloadSequential can resume; on true the verified object is
		/// in place. Sources are tried in order: an existing object after rehash, a full-size part
		/// without a map, the saved map, then a shorter part without a map.
		/// </summary>
		bool DownloadSegmented(ReleaseFile file,CancellationToken token,BlockPatch patch)
		{
			var objectPath=ObjectPath(file.sha256,false);var part=ObjectPath(file.sha256,true);var mapPath=Internal("objects/"+file.sha256+".ranges.json");
			Directory.CreateDirectory(Path.GetDirectoryName(part));
			if(File.Exists(objectPath))
			{
				if(new FileInfo(objectPath).Length==file.size&&FileHash(objectPath)==file.sha256){ReportDownload(file,file.size,0,"Descarga recuperada",true);return true;}
				File.Delete(objectPath);
			}
			var mapExists=File.Exists(mapPath);var partExists=File.Exists(part);long partLength=partExists?new FileInfo(part).Length:0;
			// A full-size part without a map can be a finished download stopped before its move; a
			// matching hash completes it without any network use.
			if(!mapExists&&partLength==file.size)
			{
				Emit("Verificando descarga anterior…",0,0);
				if(FileHash(part)==file.sha256){File.Move(part,objectPath);ReportDownload(file,file.size,0,"Archivo verificado",true);return true;}
				// A full-size part that does not match is treated as empty, so every chunk is
				// fetched again and written over it in place.
				partLength=0;
			}
			// The count rounds up; a size that is an exact multiple, such as 64 MiB, gives exactly
			// 4 chunks and no empty tail.
			var chunks=checked((int)((file.size+SegmentSize-1)/SegmentSize));SegmentMap map=new SegmentMap{size=file.size,chunkSize=SegmentSize};
			// A saved map is considered only when its part exists and is not longer than the file;
			// anything wrong in it discards the whole map rather than trusting part of it.
			if(mapExists&&partExists&&partLength<=file.size)
			{
				try{
					var loaded=Decode<SegmentMap>(File.ReadAllText(mapPath));
					if(loaded==null||loaded.schema!=1||loaded.size!=file.size||loaded.chunkSize!=SegmentSize||loaded.complete==null||loaded.complete.Count>chunks)throw new IOException("Mapa de partes inválido.");
					// Keys must be canonical decimal, so 01 or +1 is refused even though it parses
					// to a valid index.
					foreach(var pair in loaded.complete){int index;if(!int.TryParse(pair.Key,out index)||index<0||index>=chunks||pair.Key!=index.ToString(CultureInfo.InvariantCulture)||pair.Value==null||!HashPattern.IsMatch(pair.Value))throw new IOException("Parte inválida.");}
					map=loaded;
				}
				catch{map=new SegmentMap{size=file.size,chunkSize=SegmentSize};}
			}
			bool legacyRecovered=false;
			// A shorter part without a map is a prefix from a sequential download; every whole
			// chunk inside it is hashed to seed the map. A 40 MiB prefix, for example, seeds
			// chunks 0 and 1, and the 8 MiB already present for chunk 2 is fetched again.
			if(!mapExists&&partExists&&partLength>0&&partLength<file.size)
			{
				Emit("Recuperando lo que ya descargaste…",0,0);
				for(int index=0;index<chunks&&(index+1)*SegmentSize<=partLength;index++)map.complete[index.ToString(CultureInfo.InvariantCulture)]=ChunkHash(part,index*SegmentSize,ChunkLength(file,index),token);
				// Those hashes were just computed from the part itself, so the loop below accepts
				// them without reading the chunks a second time.
				legacyRecovered=true;
			}

			var pending=new List<int>();long completed=0;
			for(int index=0;index<chunks;index++)
			{
				var key=index.ToString(CultureInfo.InvariantCulture);
				bool valid=false;string expected;
				// A chunk counts as done only if its recorded hash still matches the bytes now on
				// disk; a read error marks it pending again, while cancellation is rethrown so it
				// is not mistaken for a bad chunk.
				if(map.complete.TryGetValue(key,out expected)&&partExists&&index*SegmentSize+ChunkLength(file,index)<=partLength)
					try{valid=legacyRecovered||ChunkHash(part,index*SegmentSize,ChunkLength(file,index),token)==expected;}
					catch(OperationCanceledException){throw;}catch(IOException){}
				if(valid)completed+=ChunkLength(file,index);
				else{map.complete.Remove(key);pending.Add(index);}
			}
			// Saving the pruned map before anything is written keeps the map from claiming chunks
			// that are about to be overwritten.
			SaveSegments(mapPath,map);
			// Extending the part to full size up front lets workers write chunks at their own
			// offsets in any order.
			using(var reserve=new FileStream(part,FileMode.OpenOrCreate,FileAccess.Write,FileShare.ReadWrite)){reserve.SetLength(file.size);reserve.Flush(true);}
			ReportDownload(file,completed,0,"Descargando por partes: "+file.path,true);

			// highs keeps, per chunk, the most bytes seen in any attempt, so a retry that restarts
			// a chunk does not count them twice; activeProgress is what this run adds on top of
			// completed. These, map and firstError are guarded by gate.
			var gate=new object();var highs=new long[chunks];long activeProgress=0;Exception firstError=null;
			// Block patching is used only when the patch names this same path, so the installed
			// file at that path serves as the base.
			string patchSourcePath=patch!=null&&patch.path==file.path?GameFile(file.path):null;
			var parallelOptions=new ParallelOptions{MaxDegreeOfParallelism=DownloadConnections,CancellationToken=default(CancellationToken)};
			using(var stop=CancellationTokenSource.CreateLinkedTokenSource(token))
			{
				// Workers run on a token linked to the caller's, so a failing worker can cancel
				// its siblings without cancelling the caller.
				parallelOptions.CancellationToken=stop.Token;
				try{Parallel.ForEach(pending,parallelOptions,index=>{
					try{
						long start=index*SegmentSize,length=ChunkLength(file,index),end=start+length-1;string key=index.ToString(CultureInfo.InvariantCulture);
						if(patchSourcePath!=null)
						{
							// A non-null result is the fully built chunk, already checked against
							// the patch hash; null means the patch could not serve this chunk and
							// it is downloaded whole below.
							byte[] patchedChunk=TryPatchSegment(file,patch,patchSourcePath,key,start,(int)length,stop.Token,n=>ReportSegment(file,gate,map,mapPath,completed,ref activeProgress,highs,index,n));
							if(patchedChunk!=null)
							{
								// Each worker opens its own stream with shared write access;
								// chunks never overlap, so concurrent writes touch separate
								// ranges.
								stop.Token.ThrowIfCancellationRequested();using(var writer=new FileStream(part,FileMode.Open,FileAccess.Write,FileShare.ReadWrite)){writer.Position=start;writer.Write(patchedChunk,0,patchedChunk.Length);writer.Flush(true);}
								bool lockTaken=false;
								// The map records the patch's expected hash, which TryPatchSegment
								// already compared with the built bytes.
								try{Monitor.Enter(gate,ref lockTaken);map.complete[key]=patch.segments[key].sha256;SaveSegments(mapPath,map);activeProgress+=length;ReportDownload(file,completed+activeProgress,0,"Descargando y reutilizando archivos: "+file.path,false);}
								finally{if(lockTaken)Monitor.Exit(gate);}return;
							}
						}
						// Up to three attempts per chunk, waiting 600 and then 1200 ms between
						// them; each attempt rewrites the chunk from its start. RangeUnavailable
						// is rethrown at once, since a retry would get the same whole-body answer.
						for(int attempt=0;;attempt++)
						{
							try
							{
								stop.Token.ThrowIfCancellationRequested();
								var req=Request("objects/"+file.sha256);req.AddRange(start,end);using(stop.Token.Register(req.Abort))
								using(var response=(HttpWebResponse)req.GetResponse())
								{
									ValidateRange(response,start,end,file.size);
									using(var body=response.GetResponseStream())
									using(var writer=new FileStream(part,FileMode.Open,FileAccess.Write,FileShare.ReadWrite,262144,FileOptions.RandomAccess))
									using(var sha=SHA256.Create())
									{
										// Only length bytes are read from the body; any byte
										// beyond them is rejected after the loop.
										writer.Position=start;var buffer=new byte[262144];long got=0;
										while(got<length){
											stop.Token.ThrowIfCancellationRequested();int read=body.Read(buffer,0,(int)Math.Min(buffer.Length,length-got));if(read==0)throw new IOException("Parte incompleta.");
											writer.Write(buffer,0,read);sha.TransformBlock(buffer,0,read,buffer,0);got+=read;
											bool lockTaken=false;
											// A retry adds progress only past the previous
											// attempt's high mark. If an attempt dies at 10 MiB,
											// the retry adds nothing until it passes 10 MiB.
											try{Monitor.Enter(gate,ref lockTaken);var high=Math.Max(highs[index],got);activeProgress+=high-highs[index];highs[index]=high;ReportDownload(file,completed+activeProgress,read,"Descargando por partes: "+file.path,false);}finally{if(lockTaken)Monitor.Exit(gate);}
										}
										// The chunk hash is of the bytes received, not a signed
										// value; the whole-file hash at the end ties the result to
										// the release.
										if(body.ReadByte()!=-1)throw new IOException("La parte descargada tiene datos adicionales.");sha.TransformFinalBlock(new byte[0],0,0);writer.Flush(true);
										bool mapLockTaken=false;
										// The map is saved after the flush, so a chunk recorded as
										// complete is already on disk.
										try{Monitor.Enter(gate,ref mapLockTaken);map.complete[key]=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();SaveSegments(mapPath,map);}finally{if(mapLockTaken)Monitor.Exit(gate);}
									}
								}
								break;
							}
							catch(RangeUnavailable){throw;}
							catch(Exception){stop.Token.ThrowIfCancellationRequested();if(attempt>=2)throw;if(stop.Token.WaitHandle.WaitOne(600*(attempt+1)))stop.Token.ThrowIfCancellationRequested();}
						}
					}catch(Exception ex){bool lockTaken=false;try{Monitor.Enter(gate,ref lockTaken);if(firstError==null)firstError=ex;}finally{if(lockTaken)Monitor.Exit(gate);}stop.Cancel();throw;}
				});}
				catch
				{
					// After a worker fails, the caller's own cancellation takes precedence;
					// otherwise the first recorded worker error is rethrown in place of the
					// exception Parallel.ForEach raises.
					token.ThrowIfCancellationRequested();
					if(firstError is RangeUnavailable)
					{
						// Reverse meaningless reservation padding before falling back to a single stream.
						long contiguous=0;for(int index=0;index<chunks&&map.complete.ContainsKey(index.ToString(CultureInfo.InvariantCulture));index++)contiguous+=ChunkLength(file,index);
						using(var writer=new FileStream(part,FileMode.Open,FileAccess.Write,FileShare.None)){writer.SetLength(contiguous);writer.Flush(true);}
						// Deleting the map makes the trimmed part look like a plain sequential
						// prefix to DownloadSequential and to any later segmented attempt.
						File.Delete(mapPath);return false;
					}
					if(firstError!=null)throw firstError;throw;
				}
			}
			token.ThrowIfCancellationRequested();
			Emit("Verificando integridad del archivo…",0,0);
			// The whole-file hash against the signed value is the final check; on mismatch both
			// the part and its map are discarded, so the next try starts from nothing.
			if(FileHash(part)!=file.sha256){File.Delete(part);File.Delete(mapPath);throw new IOException("La comprobación del archivo falló; se descartó la descarga dañada.");}
			File.Move(part,objectPath);File.Delete(mapPath);ReportDownload(file,file.size,0,"Archivo verificado",true);return true;
		}
			/// <summary>
			/// Counts bytes received for a patch gap toward the network total; the chunk's own
			/// progress is added once the patched chunk has been written.
			/// </summary>
			void ReportSegment(ReleaseFile file,object gate,SegmentMap map,string mapPath,long completed,ref long activeProgress,long[] highs,int index,int received)
			{
				bool lockTaken=false;
				try{Monitor.Enter(gate,ref lockTaken);ReportDownload(file,completed+activeProgress,received,"Descargando cambios: "+file.path,false);}
				finally{if(lockTaken)Monitor.Exit(gate);}
			}
		/// <summary>
		/// The last chunk is whatever remains: for a 40 MiB file, chunk 2 is 8 MiB long.
		/// </summary>
		static long ChunkLength(ReleaseFile file,int index){return Math.Min(SegmentSize,file.size-index*SegmentSize);}
		/// <summary>
		/// Opens with shared read-write access so it can read a part that other streams have open;
		/// a file shorter than offset plus length throws IOException.
		/// </summary>
		static string ChunkHash(string path,long offset,long length,CancellationToken token)
		{
			using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
			using(var sha=SHA256.Create())
			{
				input.Position=offset;var buffer=new byte[262144];long remaining=length;
				while(remaining>0){token.ThrowIfCancellationRequested();int read=input.Read(buffer,0,(int)Math.Min(buffer.Length,remaining));if(read==0)throw new IOException("Parte incompleta.");sha.TransformBlock(buffer,0,read,buffer,0);remaining-=read;}
				sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
			}
		}
		/// <summary>
		/// The .new name is checked as well because AtomicText writes through it; callers in
		/// workers hold gate, so writes to one map never overlap.
		/// </summary>
		void SaveSegments(string path,SegmentMap map){CheckNoLinks(GameRoot,path+".new");AtomicText(path,Encode(map));}
		/// <summary>
		/// Tries embedded resources in a fixed order and returns the files of the first set that
		/// leads from the installed version, or from any version when matchSourceFiles is set, to
		/// the target. Entries whose base path, size or hash differ from the installed list are
		/// dropped. Null means nothing is installed or no set applies.
		/// </summary>
		Dictionary<string,BlockPatch> ReadBlockPatches(VerifiedRelease target)
		{
			var installed=Installed();if(installed==null)return null;
			foreach(var resource in new[]{"Quarivik.ReleaseBlockPatch.json","Quarivik.BlockPatch.json","Quarivik.LegacyBlockPatch.json","Quarivik.PreviousBlockPatch.json"})
			using(var stream=typeof(UpdateEngine).Assembly.GetManifestResourceStream(resource))
			{
				if(stream==null)continue;
				BlockPatchSet patchSet;
				using(var reader=new StreamReader(stream))patchSet=Decode<BlockPatchSet>(reader.ReadToEnd());
				if(patchSet==null||patchSet.schema!=1||patchSet.files==null||(!patchSet.matchSourceFiles&&patchSet.fromVersion!=installed.Manifest.version)||patchSet.toVersion!=target.Manifest.version)continue;
				var byPath=installed.Manifest.files.ToDictionary(file=>file.path,StringComparer.OrdinalIgnoreCase);
				// Keys are copied first so entries can be removed while looping.
				foreach(var targetHash in patchSet.files.Keys.ToArray())
				{
					BlockPatch patch=patchSet.files[targetHash];
					ReleaseFile local;
					if(patch==null||patch.path==null||patch.segments==null||!byPath.TryGetValue(patch.path,out local)||patch.baseSize!=local.size||patch.baseHash!=local.sha256)patchSet.files.Remove(targetHash);
				}
				return patchSet.files;
			}
			return null;
		}
		/// <summary>
		/// Any problem, including an exception, turns off XOR patching by returning null, and
		/// downloads proceed normally. One malformed entry rejects the whole set, while an entry
		/// whose base differs from the installed file is only left out.
		/// </summary>
		XorPatchBundle ReadXorPatches(VerifiedRelease target)
		{
			try
			{
				var installed=Installed();if(installed==null)return null;var assembly=typeof(UpdateEngine).Assembly;
				using(var index=assembly.GetManifestResourceStream("Quarivik.XorPatch.json"))
				using(var blob=assembly.GetManifestResourceStream("Quarivik.XorPatch.bin"))
				{
					// The index is capped at 2 MiB and the blob at 32 MiB before either is read.
					if(index==null||blob==null||index.Length>2*1024*1024||blob.Length>32L*1024*1024)return null;
					XorPatchSet set;using(var reader=new StreamReader(index))set=Decode<XorPatchSet>(reader.ReadToEnd());
					if(set==null||set.schema!=1||set.codec!="xor-raw-deflate"||set.files==null||set.files.Length>3000||set.toVersion!=target.Manifest.version)return null;
					// Stream.Read may return fewer bytes than asked, so reading loops until the
					// buffer is full or the stream ends.
					var data=new byte[checked((int)blob.Length)];int read=0,count;while(read<data.Length&&(count=blob.Read(data,read,data.Length-read))>0)read+=count;if(read!=data.Length)return null;
					var local=installed.Manifest.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);var expected=target.Manifest.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);var files=new Dictionary<string,XorPatch>(StringComparer.Ordinal);
					foreach(var p in set.files)
					{
						// Targets must be below the segmented threshold because only small files
						// are XOR-patched; a patch range must lie inside the blob and be at most
						// one segment long, and a target hash may appear only once.
						if(p==null||p.path==null||!expected.TryGetValue(p.path,out var targetFile)||p.targetSize!=targetFile.size||p.targetSha256!=targetFile.sha256||p.targetSize>=SegmentedThreshold||p.targetSize<0||p.baseSize<0||p.patchLength<=0||p.patchLength>SegmentSize||p.patchOffset<0||p.patchOffset>data.Length-p.patchLength||p.patchSha256==null||!HashPattern.IsMatch(p.patchSha256)||files.ContainsKey(p.targetSha256))return null;
						ReleaseFile existing;if(local.TryGetValue(p.path,out existing)&&p.baseSize==existing.size&&p.baseSha256==existing.sha256)files.Add(p.targetSha256,p);
					}
					return new XorPatchBundle{blob=data,files=files};
				}
			}catch(Exception){return null;}
		}
		/// <summary>
		/// Returns false, without leaving a temp file it created, whenever the patch cannot be
		/// applied, so the caller downloads instead; true only after the rebuilt file hashes to the
		/// signed value and has been moved into the object store. Cancellation propagates.
		/// </summary>
		bool TryXorPatch(ReleaseFile file,XorPatchBundle bundle,CancellationToken token)
		{
			if(bundle==null)return false;XorPatch patch;if(!bundle.files.TryGetValue(file.sha256,out patch)||patch.path!=file.path)return false;
			var source=GameFile(file.path);var target=ObjectPath(file.sha256,false);var temp=ObjectPath(file.sha256,true);
			// An existing object or part is left to the download path, which knows how to verify
			// or resume it.
			if(File.Exists(target))return false;if(File.Exists(temp)||!File.Exists(source)||new FileInfo(source).Length!=patch.baseSize)return false;
			bool created=false;
			try
			{
				token.ThrowIfCancellationRequested();if(FileHash(source)!=patch.baseSha256)return false;
				// The patch bytes are checked against their hash before anything is inflated.
				using(var sha=SHA256.Create())if(ShaSegment(sha,bundle.blob,(int)patch.patchOffset,(int)patch.patchLength)!=patch.patchSha256)return false;
				Directory.CreateDirectory(Path.GetDirectoryName(temp));
				using(var patchStream=new MemoryStream(bundle.blob,(int)patch.patchOffset,(int)patch.patchLength,false))
				using(var inflate=new System.IO.Compression.DeflateStream(patchStream,System.IO.Compression.CompressionMode.Decompress))
				using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,131072))
				using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072))
				{
					// created is set only after CreateNew succeeds, so a temp file this method did
					// not create is never deleted here.
					created=true;var diff=new byte[131072];var oldBytes=new byte[131072];long remaining=file.size;
					while(remaining>0)
					{
						token.ThrowIfCancellationRequested();int count=(int)Math.Min(diff.Length,remaining);int got=0;
						while(got<count){int read=inflate.Read(diff,got,count-got);if(read==0)throw new InvalidDataException("Parche incompleto.");got+=read;}
						// The base may be shorter than the target; past its end the diff bytes are
						// used as they are. With a 100-byte base and a 300-byte target, the first
						// 100 bytes are XORed with the base and the other 200 come straight from
						// the inflated stream.
						int old=0;int possibleOld=(int)Math.Min(count,Math.Max(0L,patch.baseSize-input.Position));
						while(old<possibleOld){int read=input.Read(oldBytes,old,possibleOld-old);if(read==0)throw new IOException("Archivo base incompleto.");old+=read;}
						for(int i=0;i<count;i++)diff[i]^=i<possibleOld?oldBytes[i]:(byte)0;
						output.Write(diff,0,count);remaining-=count;
					}
					// Inflated data beyond the signed size means the patch does not belong to this
					// target.
					if(inflate.ReadByte()!=-1)throw new InvalidDataException("Parche excede el tamaño firmado.");output.Flush(true);
				}
				token.ThrowIfCancellationRequested();if(FileHash(temp)!=file.sha256)throw new InvalidDataException("Resultado de parche inválido.");
				File.Move(temp,target);created=false;ReportDownload(file,file.size,0,"Archivo reconstruido: "+file.path,true);return true;
			}
			catch(OperationCanceledException){if(created&&File.Exists(temp))File.Delete(temp);throw;}
			catch(Exception){if(created&&File.Exists(temp))File.Delete(temp);return false;}
		}
		static string ShaSegment(SHA256 hash,byte[] bytes,int offset,int length){return BitConverter.ToString(hash.ComputeHash(bytes,offset,length)).Replace("-","").ToLowerInvariant();}
		/// <summary>
		/// Reads exactly length bytes, at most 256 KiB per call, reporting each read; an early end
		/// of stream throws IOException, which TryPatchSegment turns into a fallback.
		/// </summary>
		static void ReadExact(Stream input,byte[] buffer,int offset,int length,CancellationToken token,Action<int> received)
		{
			int end=offset+length;
			while(offset<end)
			{
				token.ThrowIfCancellationRequested();int read=input.Read(buffer,offset,Math.Min(end-offset,262144));if(read==0)throw new IOException("Parte incompleta.");
				offset+=read;if(received!=null)received(read);
			}
		}
		/// <summary>
		/// Fills a slice of the chunk buffer with the same bytes of the target object, fetched by
		/// an HTTP range; a zero-length gap makes no request.
		/// </summary>
		void DownloadPatchGap(ReleaseFile file,long segmentStart,byte[] buffer,int offset,int length,CancellationToken token,Action<int> received)
		{
			if(length==0)return;
			// offset is relative to the chunk, so segmentStart is added. For a chunk at 32 MiB, a
			// gap at offset 100 of length 50 requests bytes 33554532 to 33554581.
			long start=segmentStart+offset,end=start+length-1;
			var req=Request("objects/"+file.sha256);req.AddRange(start,end);
			using(token.Register(req.Abort))using(var response=(HttpWebResponse)req.GetResponse())
			{
				ValidateRange(response,start,end,file.size);
				using(var input=response.GetResponseStream())
				{
					ReadExact(input,buffer,offset,length,token,received);
					if(input.ReadByte()!=-1)throw new IOException("La parte descargada tiene datos adicionales.");
				}
			}
		}
		/// <summary>
		/// A 200 means the server ignored the range. Otherwise only a 206 whose Content-Range is
		/// exactly the requested span and whose declared length, when known, matches is accepted:
		/// bytes 0 to 99 of a 1000-byte file need bytes 0-99/1000 and length 100.
		/// </summary>
		static void ValidateRange(HttpWebResponse response,long start,long end,long size)
		{
			if(response.StatusCode==HttpStatusCode.OK)throw new RangeUnavailable();
			string expected=string.Format(CultureInfo.InvariantCulture,"bytes {0}-{1}/{2}",start,end,size);
			if(response.StatusCode!=HttpStatusCode.PartialContent||response.Headers["Content-Range"]!=expected||(response.ContentLength>=0&&response.ContentLength!=end-start+1))throw new IOException("El rango descargado no coincide con el solicitado.");
		}
		/// <summary>
		/// Builds one chunk from runs copied out of the installed base plus ranges downloaded for
		/// the gaps, then checks its hash; null means fall back to a full download of the chunk.
		/// Network and file errors yield null unless the token was cancelled, in which case
		/// cancellation propagates.
		/// </summary>
		byte[] TryPatchSegment(ReleaseFile file,BlockPatch patch,string sourcePath,string key,long start,int length,CancellationToken token,Action<int> received)
		{
			// At most 16 copy runs per chunk are accepted.
			PatchSegment info;if(!patch.segments.TryGetValue(key,out info)||info==null||info.sha256==null||!HashPattern.IsMatch(info.sha256)||info.copies==null||info.copies.Length>16)return null;
			// Runs must ascend without overlap and stay inside both chunk and base. For a
			// 1000-byte chunk, [0,500,100] then [300,0,200] is valid and leaves gaps 100-299 and
			// 500-999 to download; a run starting at 50 after [0,500,100] is refused.
			long previousEnd=0;foreach(var c in info.copies)if(c==null||c.Length!=3||c[0]<previousEnd||c[0]>=length||c[1]<0||c[1]>=patch.baseSize||c[2]<=0||c[2]>length-c[0]||c[2]>patch.baseSize-c[1]){return null;}else previousEnd=c[0]+c[2];
			try
			{
				using(var source=new FileStream(sourcePath,FileMode.Open,FileAccess.Read,FileShare.Read,262144,FileOptions.RandomAccess))
				{
					if(source.Length!=patch.baseSize)return null;
					// unresolved is the first chunk byte not yet filled.
					var output=new byte[length];int unresolved=0;
					foreach(var copy in info.copies)
					{
						int targetOffset=(int)copy[0],copyLength=(int)copy[2];
						DownloadPatchGap(file,start,output,unresolved,targetOffset-unresolved,token,received);
						source.Position=copy[1];ReadExact(source,output,targetOffset,copyLength,token,null);unresolved=targetOffset+copyLength;
					}
					DownloadPatchGap(file,start,output,unresolved,length-unresolved,token,received);
					return Sha(output)==info.sha256?output:null;
				}
			}
			catch(WebException ex){if(ex.Response!=null)ex.Response.Close();token.ThrowIfCancellationRequested();return null;}
			catch(IOException){token.ThrowIfCancellationRequested();return null;}
			catch(UnauthorizedAccessException){return null;}
		}
		/// <summary>
		/// Large files try ranges first and fall back to one stream only when the server refuses
		/// ranges; small files always go straight to DownloadSequential.
		/// </summary>
		void DownloadObject(ReleaseFile file,CancellationToken token,BlockPatch patch=null){if(file.size>=SegmentedThreshold&&DownloadSegmented(file,token,patch))return;DownloadSequential(file,token);}
		/// <summary>
		/// Fetches each distinct hash once. Small objects run up to four at a time, each trying an
		/// XOR patch first; large objects then run one after another, each using up to four range
		/// connections and any block patch for its hash. The byte total is the sum of distinct
		/// object sizes.
		/// </summary>
		void DownloadAll(List<ReleaseFile> missing,VerifiedRelease release,CancellationToken token)
		{
			var downloads=missing.GroupBy(f=>f.sha256,StringComparer.Ordinal).Select(g=>g.First()).ToList();
			lock(transferGate){transferred=new Dictionary<string,long>();transferDone=networkBytes=lastReport=0;transferTotal=downloads.Sum(f=>f.size);}
			var xorPatches=ReadXorPatches(release);
			using(var stop=CancellationTokenSource.CreateLinkedTokenSource(token))
			{
				// The first failure is stored with CompareExchange and cancels the rest, so the
				// caller sees that error rather than the aggregate.
				Exception failure=null;try{Parallel.ForEach(downloads.Where(f=>f.size<SegmentedThreshold),new ParallelOptions{MaxDegreeOfParallelism=DownloadConnections,CancellationToken=stop.Token},file=>{try{if(!TryXorPatch(file,xorPatches,stop.Token))DownloadObject(file,stop.Token);}catch(Exception ex){Interlocked.CompareExchange(ref failure,ex,null);stop.Cancel();throw;}});}
				catch{token.ThrowIfCancellationRequested();if(failure!=null)throw failure;throw;}
			}
			var directPatches=ReadBlockPatches(release);
			foreach(var file in downloads.Where(f=>f.size>=SegmentedThreshold)){BlockPatch patch=null;if(directPatches!=null)directPatches.TryGetValue(file.sha256,out patch);DownloadObject(file,token,patch);}
		}
		/// <summary>
		/// done is an absolute position for this object; it is clamped to the object size and never
		/// goes back, so only the increase is added to transferDone. An object at 10 MiB that
		/// restarts at 0 keeps counting 10 MiB until it passes that point. Reports are throttled to
		/// one per 0.12 s unless force is set.
		/// </summary>
		void ReportDownload(ReleaseFile file,long done,long received,string text,bool force)
		{
			lock(transferGate){
				networkBytes=checked(networkBytes+received);long previous;if(!transferred.TryGetValue(file.sha256,out previous))previous=0;
				done=Math.Max(previous,Math.Min(file.size,done));transferDone+=done-previous;transferred[file.sha256]=done;
				long now=Stopwatch.GetTimestamp();if(force||now-lastReport>Stopwatch.Frequency*0.12){lastReport=now;if(Progress!=null)Progress(new TransferProgress{Text=text,Done=transferDone,Total=transferTotal,NetworkBytes=networkBytes});}
			}
		}
		/// <summary>
		/// Resumes from the current part length with an open-ended range and accepts a 200 as a
		/// restart from zero. Three attempts, waiting 600 and 1200 ms between them; a hash mismatch
		/// deletes the part so the next attempt starts clean.
		/// </summary>
		void DownloadSequential(ReleaseFile file,CancellationToken token)
		{
			var objectPath=ObjectPath(file.sha256,false);var part=ObjectPath(file.sha256,true);Directory.CreateDirectory(Path.GetDirectoryName(part));
			if(File.Exists(objectPath))
			{
				if(new FileInfo(objectPath).Length==file.size&&FileHash(objectPath)==file.sha256){ReportDownload(file,file.size,0,"Descarga recuperada",true);return;}
				File.Delete(objectPath);
			}
			for(int attempt=0;attempt<3;attempt++)
			{
				try
				{
					// A part longer than the signed size cannot be a prefix, so it is discarded.
					token.ThrowIfCancellationRequested();long offset=File.Exists(part)?new FileInfo(part).Length:0;if(offset>file.size){File.Delete(part);offset=0;}
					ReportDownload(file,offset,0,"Descargando "+file.path,false);
					if(offset<file.size)
					{
						var req=Request("objects/"+file.sha256);if(offset>0)req.AddRange(offset);
						using(token.Register(req.Abort))using(var response=(HttpWebResponse)req.GetResponse())
						{
							// A 200 carries the whole body, so the part is recreated rather than
							// appended to.
							if(response.StatusCode==HttpStatusCode.OK)offset=0;
							else if(response.StatusCode!=HttpStatusCode.PartialContent||!response.Headers["Content-Range"].StartsWith("bytes "+offset+"-",StringComparison.Ordinal))throw new Exception("Respuesta de descarga inválida.");
							using(var input=response.GetResponseStream())using(var output=new FileStream(part,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None))
							{
								var buffer=new byte[262144];long done=offset;int read;
								while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();done+=read;
									if(done>file.size)throw new Exception("El archivo descargado excede el tamaño firmado.");
									output.Write(buffer,0,read);ReportDownload(file,done,read,"Descargando "+file.path,false);}
								output.Flush(true);if(done!=file.size)throw new IOException("Descarga incompleta.");
							}
						}
					}
					// A zero-size file makes no request, so an empty part is created for the hash
					// check and move.
					if(file.size==0&&!File.Exists(part))File.WriteAllBytes(part,new byte[0]);token.ThrowIfCancellationRequested();
					if(FileHash(part)!=file.sha256){File.Delete(part);throw new IOException("La comprobación del archivo falló.");}
					File.Move(part,objectPath);ReportDownload(file,file.size,0,"Archivo verificado",true);return;
				}
				catch(Exception){token.ThrowIfCancellationRequested();if(attempt==2)throw;if(token.WaitHandle.WaitOne(600*(attempt+1)))token.ThrowIfCancellationRequested();}
			}
		}
		/// <summary>
		/// Objects are named by content hash, so files with equal content share one object and one
		/// part file.
		/// </summary>
		string ObjectPath(string hash,bool partial)
		{if(!HashPattern.IsMatch(hash))throw new Exception("Hash inválido.");return Internal("objects/"+hash+(partial?".part":""));}

		/// <summary>
		/// Reads the journal Install left. If installed.json verifies with the journal's target
		/// payload hash, the update was committed and only leftovers are removed; otherwise
		/// operations are undone in reverse order. The journal is deleted only after this succeeds,
		/// so a failure leaves it for the next attempt.
		/// </summary>
		public void Recover()
		{
			var path=Internal("transaction.json");if(!File.Exists(path))return;
			if(IsGameRunning())throw new Exception("Cierra Quarivik para recuperar una actualización interrumpida.");
			var t=Decode<Transaction>(File.ReadAllText(path));
			if(t==null||!Regex.IsMatch(t.id??"","^[a-f0-9]{32}$")||t.operations==null||t.operations.Length>120000)throw new Exception("El registro de recuperación necesita revisión.");
			bool committed=false;
			// Any failure reading the installed record counts as not committed.
			try{var installed=Installed();committed=installed!=null&&installed.PayloadHash==t.targetPayload;}catch{}
			if(!committed)
			{
				foreach(var op in t.operations.Reverse())
				{
					if(op.index<0||op.index>=t.operations.Length||(op.kind!="replace"&&op.kind!="remove"))throw new Exception("Recuperación inválida.");
					var target=GameFile(op.path);var backup=Internal("rollback/"+t.id+"/"+op.index+".bak");
					// A backup exists for each replace of an existing file and each remove that
					// reached its move, and restoring it undoes that step. A file the update newly
					// created is deleted only if it still holds the content written; a different
					// hash stops recovery so that file is kept.
					if(File.Exists(backup)){Directory.CreateDirectory(Path.GetDirectoryName(target));if(File.Exists(target))File.Delete(target);File.Move(backup,target);}
					else if(!op.existed&&op.kind=="replace"&&File.Exists(target))
					{if(FileHash(target)!=op.newHash)throw new Exception("Un archivo cambió durante la recuperación; se conservó para revisión.");File.Delete(target);}
					// A staged copy left from an interrupted step is discarded.
					var staged=Internal("rollback/"+t.id+"/"+op.index+".new");if(File.Exists(staged))File.Delete(staged);
				}
			}
			CleanRollback(t);File.Delete(path);
			Emit(committed?"Actualización confirmada":"Instalación anterior recuperada",0,0);
		}
		/// <summary>
		/// Deletes only the .bak and .new names the journal's operations can produce, then removes
		/// the folder if it is empty, so unexpected files stay in place.
		/// </summary>
		void CleanRollback(Transaction t)
		{
			var folder=Internal("rollback/"+t.id);if(!Directory.Exists(folder))return;
			foreach(var op in t.operations)foreach(var ext in new[]{".bak",".new"}){var file=Path.Combine(folder,op.index.ToString()+ext);CheckNoLinks(GameRoot,file);if(File.Exists(file))File.Delete(file);}
			if(!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);
		}
		/// <summary>
		/// Runs ownership check, recovery of any earlier journal, space check and downloads, then
		/// writes a journal before the first change to the tree, applies the changes, writes the
		/// installed record and receipt, and removes the journal last. A failure while applying
		/// runs Recover, which restores the old files unless the new installed record was already
		/// written.
		/// </summary>
		public void Install(VerifiedRelease release,List<ReleaseFile> missing,CancellationToken token)
		{
			GuardOwnership();Recover();if(IsGameRunning())throw new Exception("Cierra el juego antes de actualizar.");
			long neededBytes=0;
			// The same large object may appear in several required paths.
			// Count it once; otherwise a small disk can be refused needlessly.
			foreach(var file in missing.GroupBy(f=>f.sha256).Select(g=>g.First()))
			{
				var existing=ObjectPath(file.sha256,false);long valid=File.Exists(existing)&&new FileInfo(existing).Length==file.size&&FileHash(existing)==file.sha256?file.size:0;
				// Each distinct object not yet valid needs its size minus partial bytes already on
				// disk, plus a 128 MiB margin overall; a 1 GiB object with a 300 MiB part needs
				// 724 MiB.
				if(valid==0){var partial=ObjectPath(file.sha256,true);long seed=File.Exists(partial)?Math.Min(file.size,new FileInfo(partial).Length):0;neededBytes=checked(neededBytes+file.size-seed);}
			}
			var drive=new DriveInfo(Path.GetPathRoot(GameRoot));if(drive.AvailableFreeSpace<neededBytes+128L*1024*1024)throw new Exception("No hay espacio suficiente. Elige otra carpeta para el juego.");
			DownloadAll(missing,release,token);token.ThrowIfCancellationRequested();
			// The game may have been started during the download, so running processes are checked
			// again before touching any file.
			if(IsGameRunning())throw new Exception("El juego se abrió durante la descarga. Ciérralo y pulsa Actualizar.");
			var old=Installed();var wanted=new HashSet<string>(release.Manifest.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);
			var operations=new List<Mutation>();
			// Every missing file becomes a replace; existed records whether a file already sits at
			// its path, which decides between File.Replace with a backup and a plain move.
			foreach(var file in missing)operations.Add(new Mutation{path=file.path,kind="replace",newHash=file.sha256,existed=File.Exists(GameFile(file.path)),index=operations.Count});
			// Files listed by the old release but absent from the new one are removed, and only
			// when they exist.
			if(old!=null)foreach(var file in old.Manifest.files)if(!wanted.Contains(file.path)){var p=GameFile(file.path);if(File.Exists(p))operations.Add(new Mutation{path=file.path,kind="remove",existed=true,index=operations.Count});}
			var transaction=new Transaction{id=Guid.NewGuid().ToString("N"),targetPayload=release.PayloadHash,operations=operations.ToArray()};
			var rollback=Internal("rollback/"+transaction.id);Directory.CreateDirectory(rollback);
			// The journal is durable before any file in the tree changes, so an interruption from
			// here on is seen by Recover.
			AtomicText(Internal("transaction.json"),Encode(transaction));
			try
			{
				Emit("Aplicando archivos verificados…",0,operations.Count);
				foreach(var op in operations)
				{
					var target=GameFile(op.path);var backup=Internal("rollback/"+transaction.id+"/"+op.index+".bak");Directory.CreateDirectory(Path.GetDirectoryName(target));
					if(op.kind=="remove"){File.Move(target,backup);}
					else
					{
						var staged=Internal("rollback/"+transaction.id+"/"+op.index+".new");if(File.Exists(staged))throw new Exception("Hay un archivo temporal previo que necesita revisión.");
						// The staged name is a hard link to the object when possible, so moving it
						// into place leaves the object file intact; several paths with one hash
						// each get their own link or copy.
						var source=ObjectPath(op.newHash,false);if(!CreateHardLink(staged,source,IntPtr.Zero))File.Copy(source,staged);
						// File.Replace keeps the old file as the backup that Recover restores.
						if(op.existed)File.Replace(staged,target,backup);else File.Move(staged,target);
					}
					Emit("Instalando…",op.index+1,operations.Count);
				}
				// Writing the installed record from the verified raw text is the commit point;
				// from here Recover treats the journal as committed.
				AtomicText(Internal("installed.json"),release.Raw);WriteReceipt(release);CleanRollback(transaction);File.Delete(Internal("transaction.json"));
				// Downloaded objects are no longer needed once installed.
				foreach(var file in missing){var obj=ObjectPath(file.sha256,false);if(File.Exists(obj))File.Delete(obj);}
				Emit("Quarivik está listo para jugar",1,1);
			}
			catch{Recover();throw;}
		}
		/// <summary>
		/// Records size and last write time of each installed file with its signed hash, which
		/// Missing uses to skip rehashing; a missing or wrong-size file throws and leaves the
		/// previous receipt in place.
		/// </summary>
		public void WriteReceipt(VerifiedRelease release)
		{
			var receipt=new Receipt();foreach(var file in release.Manifest.files){var info=new FileInfo(GameFile(file.path));if(!info.Exists||info.Length!=file.size)throw new Exception("Falta un archivo instalado.");receipt.files[file.path]=new Stamp{size=info.Length,ticks=info.LastWriteTimeUtc.Ticks,sha256=file.sha256};}
			AtomicText(Internal("receipt.json"),Encode(receipt));
		}
		/// <summary>
		/// Starts the entry executable only when no journal is pending, the installed record is the
		/// same signed payload as release, and the executable still hashes to its signed value; it
		/// is launched directly, not through the shell, with GameRoot as working directory.
		/// </summary>
		public Process Play(VerifiedRelease release)
		{
			if(File.Exists(Internal("transaction.json")))throw new Exception("Completa la actualización antes de jugar.");
			var installed=Installed();
			if(installed==null||installed.PayloadHash!=release.PayloadHash)throw new Exception("Completa la instalación antes de jugar.");
			var entry=GameFile(installed.Manifest.entryPoint);var ownedEntry=installed.Manifest.files.First(f=>string.Equals(f.path,installed.Manifest.entryPoint,StringComparison.OrdinalIgnoreCase));
			if(!File.Exists(entry)||FileHash(entry)!=ownedEntry.sha256)throw new Exception("El ejecutable cambió. Pulsa Reparar archivos.");
			if(IsGameRunning())throw new Exception("Quarivik ya está abierto.");
			return Process.Start(new ProcessStartInfo(entry){WorkingDirectory=GameRoot,UseShellExecute=false});
		}
		public bool IsGameRunning()
		{
			// Looks for processes under fixed names plus the installed entry point's name whose
			// main module lies under GameRoot. A process whose module cannot be read counts as
			// running, while one that exited meanwhile is skipped.
			var installed=Installed();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Quarivik","Tales of Athera"};if(installed!=null)names.Add(Path.GetFileNameWithoutExtension(installed.Manifest.entryPoint));
			foreach(var name in names)foreach(var process in Process.GetProcessesByName(name))using(process)
				try{if(process.MainModule!=null&&process.MainModule.FileName.StartsWith(GameRoot+"\\",StringComparison.OrdinalIgnoreCase))return true;}
				catch(Win32Exception){return true;}catch(InvalidOperationException){}
			return false;
		}
		/// <summary>
		/// Claims the folder by writing the owner marker only when it is empty or already looks
		/// like an install of the game, meaning a fixed library file plus a matching executable and
		/// data folder; a marker with other content means the folder belongs to something else and
		/// is refused.
		/// </summary>
		void GuardOwnership()
		{
			CheckNoLinks(GameRoot,StateRoot);
			if(!Directory.Exists(GameRoot))Directory.CreateDirectory(GameRoot);
			if(!File.Exists(Internal("owner.txt")))
			{
				var entries=Directory.GetFileSystemEntries(GameRoot);
				bool alreadyQuarivik=File.Exists(Path.Combine(GameRoot,"UnityPlayer.dll"))&&(new[]{"Quarivik","Tales of Athera"}).Any(name=>File.Exists(Path.Combine(GameRoot,name+".exe"))&&Directory.Exists(Path.Combine(GameRoot,name+"_Data")));
				if(entries.Length>0&&!alreadyQuarivik)throw new Exception("Selecciona una carpeta vacía o una instalación de Quarivik.");
				Directory.CreateDirectory(StateRoot);AtomicText(Internal("owner.txt"),"NorveRia-v1");
			}
			else if(File.ReadAllText(Internal("owner.txt"))!="NorveRia-v1")throw new Exception("La carpeta de instalación pertenece a otra aplicación.");
		}
	}
}
