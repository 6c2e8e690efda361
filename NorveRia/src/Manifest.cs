/*
 * Holds the updater's data as public fields with no behaviour: a release lists file paths, sizes
 * and SHA-256 text, an envelope pairs payload and signature strings, and a transaction records
 * mutations.
 */
using System;
using System.Collections.Generic;
namespace NorveRia {
public sealed class ReleaseFile { public string path, sha256; public long size; }
public sealed class Release { public int schema; public string version, publishedUtc, entryPoint; public ReleaseFile[] files; }
public sealed class Envelope { public string payload, signature; }
public sealed class VerifiedRelease { public Release Manifest; public string Raw, PayloadHash; }
public sealed class TransferProgress { public string Text; public long Done, Total, NetworkBytes; }
public sealed class Stamp { public long size, ticks; public string sha256; }
public sealed class Receipt {
 /// <summary>
 /// Path keys compare ordinally and ignore case, so two paths that differ only in letter case share
 /// one stamp.
 /// </summary>
 public Dictionary<string,Stamp> files=new Dictionary<string,Stamp>(StringComparer.OrdinalIgnoreCase);
}
public sealed class Mutation { public string path, kind, newHash; public bool existed; public int index; }
public sealed class Transaction {
 public string id, targetPayload; public Mutation[] operations;
}
public sealed class NoReleaseException : Exception {
 /// <summary>
 /// Only this parameterless constructor exists, so the message is always this fixed text.
 /// </summary>
 public NoReleaseException():base("La primera versión aún no se ha publicado."){}
}
}
