/*
 * Checks a remote update feed for a newer release, authenticates the offer, and downloads the
 * package only after several independent checks pass. Check fetches the feed for the installed
 * version and validates the version, the exact download URL and an Ed25519 release signature whose
 * trusted comment binds product, version and platform. It then cross-checks a second catalog
 * endpoint for size and SHA-256 and stores the accepted offer in pending. Download and Install
 * consume that offer, and VerifiedBytes re-fetches the package and checks size, SHA-256 and the
 * signature over its BLAKE2b-512 hash. A one-slot semaphore makes Check, Install and Download
 * mutually exclusive, rejecting overlapping calls instead of queueing them.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Renci.SshNet;

namespace Organizer;
public sealed class Updates {
  const string AppId="it-organizer-pro", UpdateOrigin="https://update.vendor-site.example", DownloadOrigin="https://download.vendor-site.example";
  public const string PublicKey="RWSbjDZ6jskBvBmclv/BfBliaeYlXm2ViIplpmVO3lNQVMfSMEs7gZSg";
  readonly Workspace workspace;
  readonly string installedVersion;
  readonly Func<HttpClient> createClient;
  readonly string publicKey;
  /// <summary>
  /// The offer accepted by the last successful Check. It is cleared at the start of every Check so
  /// a failed check leaves nothing to install, and cleared again once Install has started the
  /// worker.
  /// </summary>
  Package? pending;
  /// <summary>
  /// Throws on any other OS, so every URL, file name or signature comment built from Os fails
  /// before any request is sent.
  /// </summary>
  internal static string Os => OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : throw new PlatformNotSupportedException("Für dieses Betriebssystem gibt es kein Update-Paket.");
  internal static string Arch => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch { System.Runtime.InteropServices.Architecture.X64=>"x86_64", System.Runtime.InteropServices.Architecture.Arm64=>"aarch64", _=>throw new PlatformNotSupportedException("Für diese Prozessorarchitektur gibt es kein Update-Paket.") };
  public static string Feed => FeedFor(Current);
  /// <summary>
  /// macOS is named darwin only in this feed path; the catalog URL in Latest and the expected
  /// package name use macos.
  /// </summary>
  static string FeedFor(string current) => $"{UpdateOrigin}/v1/tauri/{AppId}/{(Os=="macos"?"darwin":Os)}/{Arch}/{current}?channel=stable";
  internal static string Latest => $"{UpdateOrigin}/v1/apps/{AppId}/latest?os={Os}&arch={Arch}&channel=stable";
  public Updates(Workspace workspace):this(workspace,Client,PublicKey){}
  public static readonly string Current=typeof(Updates).Assembly.GetName().Version!.ToString(3);
  readonly SemaphoreSlim gate=new(1);
  /// <summary>
  /// InstallFromChannel uses this constructor to run a check as if a given older version were
  /// installed.
  /// </summary>
  internal Updates(Workspace workspace,Func<HttpClient> createClient,string publicKey,string? installedVersion=null) {this.workspace=workspace;this.installedVersion=installedVersion??Current;this.createClient=createClient;this.publicKey=publicKey;}
  /// <summary>
  /// Redirects are not followed, so a 3xx response reaches Read and is rejected instead of being
  /// fetched from wherever it points.
  /// </summary>
  static HttpClient Client()=>new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};
  static async Task<byte[]> Get(HttpClient client,string url,int max,CancellationToken token,string file) {
    // Completing on headers lets Read inspect status, content type and length before any body is
    // buffered.
    using var response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);
    return await Read(response,max,token,file);
  }
  static async Task<byte[]> Read(HttpResponseMessage response,int max,CancellationToken token,string file) {
    var status=(int)response.StatusCode;
    if(status is>=300 and<400) throw new InvalidDataException("vendor-site.example leitet den Abruf von "+file+" um. Für Updates ist eine direkte HTTPS-Verbindung erforderlich.");
    if(response.StatusCode!=HttpStatusCode.OK) throw new HttpRequestException($"{file} konnte von vendor-site.example nicht geladen werden (HTTP {(int)response.StatusCode}).",null,response.StatusCode);
    // An HTML body means a web page was served instead of data, so it is refused before the body
    // is read.
    if(string.Equals(response.Content.Headers.ContentType?.MediaType,"text/html",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("vendor-site.example liefert für "+file+" eine Webseite. Der Update-Kanal ist nicht verfügbar.");
    return await ReadBody(response.Content,max,token);
  }
  static async Task<byte[]> ReadBody(HttpContent content,int max,CancellationToken token) {
    // A missing Content-Length compares as false, so the streaming loop below is the real limit
    // and this check only fails early.
    if(content.Headers.ContentLength>max) throw new InvalidDataException("Download ist zu groß.");
    await using var stream=await content.ReadAsStreamAsync(token);using var result=new MemoryStream();var buffer=new byte[65536];int read;
    // The limit is checked before each chunk is written, so at most max bytes are buffered; e.g.
    // max 100 with 80 buffered and a 30-byte read throws.
    while((read=await stream.ReadAsync(buffer,token))>0){if(result.Length+read>max)throw new InvalidDataException("Download überschreitet das Größenlimit.");result.Write(buffer,0,read);}
    return result.ToArray();
  }
  /// <summary>
  /// Publisher key, raw 64-byte content signature and trusted comment, produced only after the
  /// comment's own signature has been verified.
  /// </summary>
  sealed record SignedDigest(Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters Key,byte[] Signature,string Comment);
  static bool VerifyEd25519(Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters key,byte[] message,byte[] signature) {
    var verifier=new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();verifier.Init(false,key);verifier.BlockUpdate(message,0,message.Length);
    return verifier.VerifySignature(signature);
  }
  static SignedDigest AuthenticateSignature(string signature,string publicKey) {
    // CRLF is normalised and trailing newlines dropped, so the text must be exactly four lines:
    // untrusted comment, signature, trusted comment, and a signature over signature plus comment.
    var lines=signature.Replace("\r","").TrimEnd('\n').Split('\n');
    if(lines.Length!=4||!lines[0].StartsWith("untrusted comment: ")||!lines[2].StartsWith("trusted comment: ")) throw new InvalidDataException("Ungültiges Signaturformat.");
    var key=Convert.FromBase64String(publicKey);var sig=Convert.FromBase64String(lines[1]);var digest=Convert.FromBase64String(lines[3]);
    // The key must be a 42-byte blob and the signature a 74-byte blob, each with a two-byte tag
    // and an 8-byte key id at offsets 2 to 9 that must match. Key material and raw signature both
    // start at offset 10.
    if(key.Length!=42||key[0]!=0x45||key[1]!=0x64||sig.Length!=74||sig[0]!=0x45||sig[1]!=0x44||!sig.AsSpan(2,8).SequenceEqual(key.AsSpan(2,8))||digest.Length!=64)
    throw new InvalidDataException("Signaturschlüssel oder Algorithmus stimmt nicht.");
    var raw=sig[10..];var pk=new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(key,10);
    var comment=lines[2][17..];
    // This second signature covers the raw signature followed by the comment text, so the trusted
    // comment cannot be edited or attached to another signature.
    if(!VerifyEd25519(pk,[..raw,..Encoding.UTF8.GetBytes(comment)],digest))
      throw new InvalidDataException("Digitale Signatur ist ungültig.");
    return new SignedDigest(pk,raw,comment);
  }
  static void VerifyContent(byte[]bytes,SignedDigest signature) {
    // The content signature is checked against the BLAKE2b-512 hash of the bytes, not the bytes
    // themselves.
    var blake2b=new Org.BouncyCastle.Crypto.Digests.Blake2bDigest(512);blake2b.BlockUpdate(bytes,0,bytes.Length);
    var sum=new byte[64];blake2b.DoFinal(sum,0);
    if(!VerifyEd25519(signature.Key,sum,signature.Signature)) throw new InvalidDataException("Die Signatur des Update-Pakets ist ungültig.");
  }
  public static void Verify(byte[] bytes,string signature,string publicKey=PublicKey) => VerifyContent(bytes,AuthenticateSignature(signature,publicKey));
  static SignedDigest ReleaseSignature(string encoded,string version,string key) {
    // The field is base64 of the whole signature text; empty values and values over 16000
    // characters are rejected before decoding.
    if(encoded.Length>16000||encoded.Length==0) throw new InvalidDataException("Die Paketsignatur im Update-Angebot fehlt oder ist zu groß.");
    try{
      var signed=AuthenticateSignature(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)),key);
      // Binds the signature to AppId, the offered version, OS and architecture, e.g. AppId
      // followed by 1.2.3 linux x86_64. A valid signature for another release or platform is
      // refused.
      if(signed.Comment!=$"{AppId} {version} {Os} {Arch}") throw new InvalidDataException("Die signierte Paketidentität passt nicht zu Produkt, Version oder Plattform.");
      return signed;
    }catch(FormatException e){throw new InvalidDataException("Ungültiges Format der Paketsignatur.",e);}
  }
  object Unavailable(string message)=>new{available=false,current=installedVersion,message};
  public async Task<object> Check() {
    // With a zero timeout, a concurrent call fails at once instead of waiting.
    if(!await gate.WaitAsync(0)) throw new InvalidOperationException("Update-Prüfung läuft bereits.");
    try{
      pending=null;
      using var client=createClient();
      // One 25-second budget covers the feed request, its body and the catalog request.
      using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(25));
      using var response=await client.GetAsync(FeedFor(installedVersion),HttpCompletionOption.ResponseHeadersRead,timeout.Token);
      // 204 means no newer release. A 404 counts as no release only when its JSON body carries the
      // exact known error text; non-JSON bodies fall through to the generic error.
      if(response.StatusCode==HttpStatusCode.NoContent) return Unavailable("Für dieses System ist keine neuere Ausgabe verfügbar.");
      if(response.StatusCode==HttpStatusCode.NotFound){
        var bytes=await ReadBody(response.Content,16000,timeout.Token);
        try{using var error=JsonDocument.Parse(bytes);if(error.RootElement.ValueKind==JsonValueKind.Object&&Api.S(error.RootElement,"error","")=="Kein passendes Tauri-Release gefunden.")return Unavailable("Auf vendor-site.example ist für dieses System noch kein stabiles Update-Paket veröffentlicht.");}catch(JsonException){}
        throw new InvalidDataException("Der Update-Endpunkt auf vendor-site.example ist nicht erreichbar (HTTP 404).");
      }
      var body=await Read(response,262144,timeout.Token,"das Update-Angebot");
      using var doc=JsonDocument.Parse(body);
      var root=doc.RootElement;
      if(root.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Der Update-Dienst hat ein ungültiges Angebot geliefert.");
      var version=Api.S(root,"version","");if(!System.Version.TryParse(version,out var available)||available.Build<0||version!=available.ToString(3))throw new InvalidDataException("Das Update-Angebot enthält eine ungültige Versionsnummer.");
      // Equal or older versions are rejected, so the feed cannot offer a downgrade.
      if(available<=System.Version.Parse(installedVersion))throw new InvalidDataException("Die angebotene Ausgabe ist nicht neuer als die installierte Version.");
      var file=$"IT-Organizer-Pro-{version}-{Os}-{Arch}";
      var expectedUrl=$"{DownloadOrigin}/{AppId}/{version}/{file}";
      var url=Api.S(root,"url","");
      // The URL must equal the location derived from version, OS and architecture, ending in .zip,
      // or in .tar.gz on Linux only.
      if(url!=expectedUrl+".zip"&&!(Os=="linux"&&url==expectedUrl+".tar.gz"))throw new InvalidDataException("Die Downloadadresse passt nicht zum erwarteten nativen Paket.");
      var digest=ReleaseSignature(Api.S(root,"signature",""),version,publicKey);
      using var manifestDocument=JsonDocument.Parse(await Get(client,Latest,262144,timeout.Token,"die Paketdaten"));
      var manifest=manifestDocument.RootElement;
      // The catalog must agree on schema 1, product, stable channel, platform, version and exact
      // URL before its size and checksum are trusted.
      if(manifest.ValueKind!=JsonValueKind.Object||!manifest.TryGetProperty("schemaVersion",out var schema)||schema.ValueKind!=JsonValueKind.Number||!schema.TryGetInt32(out var schemaValue)||schemaValue!=1||Api.S(manifest,"appId","")!=AppId||Api.S(manifest,"channel","")!="stable"||Api.S(manifest,"platform","")!=Os||Api.S(manifest,"arch","")!=Arch||Api.S(manifest,"version","")!=version||Api.S(manifest,"url","")!=url)throw new InvalidDataException("Die Katalogdaten stimmen nicht mit dem angebotenen Update-Paket überein.");
      // SHA-256 must be 64 hex characters and size between 1 and 536870912 bytes (512 MiB). That
      // size later becomes the download limit.
      var sha=Api.S(manifest,"sha256","");if(sha.Length!=64||!sha.All(char.IsAsciiHexDigit)||!manifest.TryGetProperty("size",out var size)||size.ValueKind!=JsonValueKind.Number||!size.TryGetInt32(out var length)||length<=0||length>536_870_912)throw new InvalidDataException("Größe oder Prüfsumme des Update-Pakets ist ungültig.");
      pending=new(version,url,sha,length,digest);
      return new{available=true,fileName=Path.GetFileName(new Uri(url).AbsolutePath),version,notes=Api.S(root,"notes",""),current=installedVersion};
    }finally{gate.Release();}
  }
  async Task<byte[]> VerifiedBytes(Package release){
    using var client=createClient();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(5));
    // The declared size is the read limit, so a larger body aborts while streaming.
    var bytes=await Get(client,release.Url,release.Size,timeout.Token,"das Update-Paket");
    // Exact length, SHA-256 compared case-insensitively as hex, and then the publisher signature
    // must all match before the bytes are returned.
    if(bytes.Length!=release.Size||!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update wurde verändert oder unvollständig geladen.");
    VerifyContent(bytes,release.Digest);return bytes;
  }
  internal static async Task InstallFromChannel(string frontendPath,string from,string to,string? selectedHash,Func<Task> closeOldApp) {
    if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();
    WindowsUpdateInstaller.CheckVersion(frontendPath,from);
    // The workspace is null here. Check and VerifiedBytes, the only members this method calls on
    // the instance, do not read it.
    var channel=new Updates(null!,Client,PublicKey,from);
    await channel.Check();
    var offer=channel.pending;
    // The current offer must still target the requested version and, if a hash was chosen earlier,
    // the same package.
    if(offer==null||offer.Version!=to||(selectedHash!=null&&!selectedHash.Equals(offer.Sha256,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Das ausgewählte Update wird im stabilen Kanal nicht mehr angeboten. Bitte die aktuelle Version auf vendor-site.example prüfen.");
    var bytes=await channel.VerifiedBytes(offer);
    await WindowsUpdateInstaller.Install(frontendPath,bytes,from,to,closeOldApp);
  }
  /// <summary>
  /// Fixed transition from 1.1.1 to 1.1.2 with no preselected hash.
  /// </summary>
  internal static Task InstallTransition(string frontendPath,Func<Task> closeOldApp)=>InstallFromChannel(frontendPath,"1.1.1","1.1.2",null,closeOldApp);
  public async Task<object> Install(int frontendPid){
    if(!await gate.WaitAsync(0)) throw new InvalidOperationException("Update-Vorgang läuft bereits.");
    try{
      var offer=pending??throw new InvalidOperationException("Zuerst nach Updates suchen.");
      // The captured generation lets the worker's predicate detect that the workspace was locked
      // or its generation changed after the install began.
      var generation=workspace.Generation;
      await WindowsUpdateInstaller.StartWorker(frontendPid,offer.Version,offer.Sha256,workspace.DirectoryPath,()=>workspace.Unlocked&&workspace.Generation==generation);
      // Cleared only after StartWorker returns; if it throws, the offer stays pending.
      pending=null;
      return new{installing=true,version=offer.Version};
    }finally{gate.Release();}
  }
  public async Task<object> Download(string path) {
    if(!await gate.WaitAsync(0)) throw new InvalidOperationException("Update-Vorgang läuft bereits.");
    try{
      var release=pending??throw new InvalidOperationException("Zuerst nach Updates suchen.");
      var generation=workspace.Generation;
      var bytes=await VerifiedBytes(release);
      // The download can take minutes. If the workspace was locked or its generation changed
      // meanwhile, nothing is written and APP_LOCKED is raised.
      if(!workspace.Unlocked||workspace.Generation!=generation)throw new InvalidOperationException("APP_LOCKED");
      CryptoStore.WriteAtomic(path,bytes,false);
      // Private is applied only on non-Windows systems and not to .tar.gz paths.
      if(!OperatingSystem.IsWindows()&&!path.EndsWith(".tar.gz",StringComparison.OrdinalIgnoreCase))CryptoStore.Private(path,false);
      return new{path,verified=true,version=release.Version,message="Paketgröße, Prüfsumme und Herausgebersignatur wurden geprüft. App schließen und heruntergeladenes Paket installieren."};
    }finally{gate.Release();}
  }

  /// <summary>
  /// An offer accepted by Check: Size and Sha256 come from the catalog, and Digest from the feed's
  /// authenticated signature.
  /// </summary>
  sealed record Package(string Version,string Url,string Sha256,int Size,SignedDigest Digest);
}
