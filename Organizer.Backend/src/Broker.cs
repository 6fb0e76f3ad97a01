/*
 * Lends time-limited, scoped access to documented SSH servers, or to the server catalog, to
 * external MCP clients over a per-process named pipe. Creating a grant writes a profile file
 * holding the pipe name, a random token and the grant id, and returns a launch command that starts
 * this same executable with --mcp and that profile. Each pipe connection carries one JSON line
 * with id, token and a JSON-RPC request; HandlePipe checks the grant and Mcp dispatches the
 * request. Remote tools run through Execute, which only trusts host keys pinned earlier through
 * Scan and then Confirm. Change requests and catalog imports wait for a user decision through
 * Decide. A grant counts only while the workspace stays unlocked in the generation it was issued
 * in and before its expiry, and revoking it deletes its profile, denies related approvals and
 * cancels running commands.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renci.SshNet;
namespace Organizer;
public sealed class Broker : IDisposable{
 private Workspace workspace;
 /// <summary>
 /// Grants are keyed by grant id and pending approvals by request id; the catalog importer works on
 /// the same workspace as the broker.
 /// </summary>
 private readonly ConcurrentDictionary<string,GrantRecord> grants = new();private readonly CatalogImport catalog;private readonly ConcurrentDictionary<string,Approval> pending = new();
 /// <summary>
 /// Scan results are keyed by a one-time token. Their expiry is in Environment.TickCount64
 /// milliseconds, which is monotonic, while grant expiry is in Unix seconds.
 /// </summary>
 private readonly ConcurrentDictionary<string,(string server,string host,int port,string fingerprint,long expires,int generation)> scans = new();
 /// <summary>
 /// jobs maps each running Execute call to its cancellation source so revocation can stop it; slots
 /// lets at most three Execute calls run at once, and further callers wait.
 /// </summary>
 private readonly ConcurrentDictionary<Guid,CancellationTokenSource> jobs=new();private readonly SemaphoreSlim slots=new(3);
 /// <summary>
 /// Cancelling lifetime in Dispose ends the pipe listen loop, pending approval waits, slot waits
 /// and running commands, since all of them use this token.
 /// </summary>
 private readonly CancellationTokenSource lifetime = new ();private readonly string pipeName="itop-"+Guid.NewGuid().ToString("N");
 /// <summary>Initializes the broker with the shared workspace state and an unguessable per-process named-pipe name.</summary>
 public Broker(Workspace workspace){this.workspace=workspace;catalog=new CatalogImport(workspace);}
 /// <summary>
 /// Inactive grants are swept first, so the returned grant list holds only live grants. The
 /// projection leaves out tokens and profile paths; approvals are listed as they are, with their
 /// Unix-second expiry.
 /// </summary>
 public object State(){foreach(var grant in grants.Values.ToArray())if(!Active(grant)){Revoke(grant.Id);}return new{grants=grants.Values.Select(g=>new{g.Id,g.ServerId,g.Label,g.Scopes,g.Expires}),approvals=pending.Values.Select(p=>new{p.Id,p.ServerId,p.Label,p.Command,p.Expires,p.Kind})};}
 /// <summary>
 /// The key set is copied with ToArray because Revoke removes entries while the loop runs.
 /// </summary>
 public void Expire(){foreach(var grant in grants.Values.ToArray())if(!Active(grant)){Revoke(grant.Id);}}
 /// <summary>Binds a grant to the exact unlock generation in which it was issued.</summary>
 private bool Active(GrantRecord g)=>grants.ContainsKey(g.Id)&&workspace.Unlocked&&g.Generation==workspace.Generation&&g.Expires>DateTimeOffset.UtcNow.ToUnixTimeSeconds();
 public void Revoke(string id){
  // TryRemove makes Revoke idempotent: a second call skips the file and approval cleanup. Errors
  // deleting the profile are ignored so revocation always completes.
  if(grants.TryRemove(id,out var g)){catalog.Revoke(id);try{File.Delete(g.Profile);}catch(IOException){}catch(UnauthorizedAccessException){}
   // Waiting requests see false and throw. Catalog grants and catalog approvals both carry an
   // empty server id, so revoking any catalog grant denies every pending catalog approval.
   foreach(var p in pending.Values.Where(p=>p.ServerId==g.ServerId)){p.Decision.TrySetResult(false);pending.TryRemove(p.Id,out _);}}
  // Jobs are not tied to a grant, so every running command is cancelled, connection tests
  // included, even when id named no live grant.
  foreach(var job in jobs.Values){try{job.Cancel();}catch(ObjectDisposedException){}}}
 /// <summary>
 /// Called after a host pin is replaced and after a catalog import changes a server; the snapshot
 /// keeps the loop stable while Revoke removes entries.
 /// </summary>
 public void RevokeServer(string id){foreach(var g in grants.Values.Where(g=>g.ServerId==id).ToArray()){
  Revoke(g.Id);}}
 /// <summary>Removes all delegated authorization and cancels running remote commands.</summary>
 public void RevokeAll(){foreach(var id in grants.Keys.ToArray())Revoke(id);foreach(var p in pending.Values)p.Decision.TrySetResult(false);pending.Clear();scans.Clear();catalog.Clear();foreach(var job in jobs.Values){try{job.Cancel();}catch(ObjectDisposedException){}}}
 /// <summary>
 /// Checks the target on a cloned workspace snapshot before CreateGrant registers anything.
 /// </summary>
 public object Grant(JsonElement a)
 {
  // A fast early rejection; CreateGrant repeats the limit check and the label check inside the
  // workspace read.
  if(grants.Count>=20)throw new InvalidOperationException("Höchstens 20 gleichzeitige Freigaben.");
  Validation.Text(Api.S(a,"label",""),200,"Clientname",true);
  // Single throws when the server id is unknown or appears twice.
  string id=Api.S(a,"serverId","");var d=workspace.Clone();var s=d.Servers.Single(server=>server.Id==id);
  Validation.Target(s,true);if(s.Archived||s.Protocol!="SSH")throw new InvalidDataException("Nur aktive SSH-Server können freigegeben werden.");
  var k=d.Keys.SingleOrDefault(key=>key.Id==s.KeyId);
  // Execute refuses servers without key material or a host pin, so granting them is refused here
  // rather than at first use.
  if(k is null||k.Archived||!d.PrivateKeys.ContainsKey(k.Id)||!d.HostPins.Any(p=>p.Host==s.Host&&p.Port==s.Port))throw new InvalidDataException("Aktiver privater Schlüssel und bestätigter Hostschlüssel erforderlich.");
  // Scopes must be a non-empty subset of diagnostics, git and write; duplicates pass. The catalog
  // scope comes only through GrantCatalog.
  var scopes=Api.D<string[]>(a,"scopes");if(scopes.Length==0||scopes.Any(x=>x is not("diagnostics"or"git"or"write")))throw new InvalidDataException("Ungültiger Freigabeumfang.");
  return CreateGrant(a,id,scopes);
 }
 /// <summary>
 /// Catalog grants carry an empty server id and only the catalog scope, which Mcp routes to
 /// CatalogTools and CatalogImport.
 /// </summary>
 public object GrantCatalog(JsonElement a){if(!workspace.Unlocked)throw new InvalidOperationException("APP_LOCKED");return CreateGrant(a,"",["catalog"]);}
 private object CreateGrant(JsonElement a,string id,string[] scopes)
 {
  // Holds the new grant id so a failing audit after the read can revoke it again.
  string? created=null;
  var result=workspace.Read(_=>{
   if(grants.Count>=20)throw new InvalidOperationException("Höchstens 20 gleichzeitige Freigaben.");
   Validation.Text(Api.S(a,"label",""),200,"Clientname",true);var generation=workspace.Generation;
   // The default is 15 minutes; for example, 45 gives an expiry of now plus 2700 seconds, while 0
   // or 61 is rejected. GetInt32 throws on a non-integer value.
   int minutes=a.TryGetProperty("minutes",out var m)?m.GetInt32():15;if(minutes is<1 or>60)throw new InvalidDataException("Freigabe: 1 bis 60 Minuten.");
   // 32 random bytes give a 64-character hex token. The "N" Guid is 32 lowercase hex characters,
   // which is the file-name shape Start deletes on the next run.
   string clientToken=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
   string grantId=Guid.NewGuid().ToString("N");
   // The clients directory is restricted before any token is written into it.
   var dir=Path.Combine(workspace.DirectoryPath,"clients");Directory.CreateDirectory(dir);CryptoStore.Private(dir,true);
   string path=Path.Combine(dir,grantId+".json");
   var record=new GrantRecord(grantId,id,Api.S(a,"label","KI-Client"),scopes,DateTimeOffset.UtcNow.ToUnixTimeSeconds()+minutes*60,clientToken,generation,path);
   var config=new{pipe=pipeName,token=clientToken,id=grantId};
   // The profile holds what the launched client needs to reach the pipe: pipe name, token and
   // grant id.
   CryptoStore.WriteAtomic(path,Encoding.UTF8.GetBytes(Json.Write(config)),false);
   // Re-checked after the write because a lock during it would otherwise leave a grant from an old
   // generation; the profile is deleted again in that case.
   if(!workspace.Unlocked||workspace.Generation!=generation){File.Delete(path);throw new InvalidOperationException("APP_LOCKED");}
   // The grant becomes usable only after its profile exists and the generation is confirmed.
   grants[record.Id]=record;created=record.Id;
   return new{id=record.Id,profile=path,launch=new{command=Environment.ProcessPath!,args=new[]{"--mcp",path}},expires=record.Expires};
  });
  // If auditing fails, the just-created grant is revoked so no unaudited grant stays active.
  try{workspace.Audit(id,Api.S(a,"label","KI-Client"),"grant","created","");return result;}
  catch{if(created!=null)Revoke(created);throw;}
 }
 /// <summary>
 /// TryRemove comes first, so a request can be decided once; a second call for the same id fails.
 /// TrySetResult tolerates a waiter that has already given up.
 /// </summary>
 public void Decide(string id,bool allow){if(!pending.TryRemove(id,out var approval)||approval.Expires<=DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new InvalidOperationException("Anfrage ist abgelaufen.");workspace.Audit(approval.ServerId,approval.Label,"approval",allow?"approved":"denied",approval.Command);approval.Decision.TrySetResult(allow);}
 /// <summary>
 /// Scan logs in as a dummy user with an empty password and refuses every host key, so the
 /// connection ends right after key exchange. The connect error is swallowed only when a
 /// fingerprint was captured; failures before that still surface.
 /// </summary>
 public async Task<object> Scan(string id){await workspace.VerifyTeamAccess();var s=workspace.Read(d=>Json.Clone(d.Servers.Single(i=>i.Id==id)));Validation.Target(s,false);int generation=workspace.Generation;string? fp=null;using var client=new SshClient(s.Host,s.Port,"it-organizer-host-check","");client.ConnectionInfo.Timeout=TimeSpan.FromSeconds(10);client.HostKeyReceived+=(_,e)=>{fp="SHA256:"+e.FingerPrintSHA256;e.CanTrust=false;};try{await client.ConnectAsync(lifetime.Token);}catch(Exception) when(fp!=null){}if(fp==null)throw new IOException("Kein Hostschlüssel empfangen.");
  // A lock or relock during the network round trip discards the result.
  if(generation!=workspace.Generation||!workspace.Unlocked)throw new InvalidOperationException("APP_LOCKED");
  // The token is valid for 300000 ms, that is five minutes, and records host and port so Confirm
  // can detect a target that changed meanwhile.
  string token=Guid.NewGuid().ToString("N");scans[token]=(s.Id,s.Host,s.Port,fp,Environment.TickCount64+300000,generation);return new{token,host=s.Host,port=s.Port,fingerprint=fp,note="Diesen Fingerprint über einen unabhängigen Zugang prüfen. Die Netzwerkantwort allein bestätigt die Identität nicht."};}
 /// <summary>
 /// The token is removed before the other checks, so a wrong fingerprint or generation uses it up
 /// and a new scan is needed.
 /// </summary>
 public object Confirm(string id,string fingerprint,bool confirmed){if(!confirmed)throw new InvalidOperationException("Unabhängigen Vergleich ausdrücklich bestätigen.");if(!scans.TryRemove(id,out var scan)||scan.expires<Environment.TickCount64||scan.generation!=workspace.Generation||scan.fingerprint!=fingerprint)throw new InvalidOperationException("Hostprüfung fehlt oder ist abgelaufen.");
  // Any previous pin for that host and port is replaced, and the server's grants are revoked
  // because they were issued under the old pin.
  return workspace.Change(d=>{var s=d.Servers.Single(a=>a.Id==scan.server);if(s.Host!=scan.host||s.Port!=scan.port)throw new InvalidOperationException("Serverziel wurde geändert.");d.HostPins.RemoveAll(p=>p.Host==s.Host&&p.Port==s.Port);d.HostPins.Add(new HostPin(s.Host,s.Port,scan.fingerprint,DateTimeOffset.UtcNow.ToUnixTimeSeconds()));RevokeServer(s.Id);return true;});}
 /// <summary>
 /// Runs "true" without a grant, so Execute uses its fixed 30-second limit.
 /// </summary>
 public async Task<object> Test(string id){
  workspace.Audit(id,"Benutzer","connection_test","started","");
  try{var result=await Execute(id,"true",null);workspace.Audit(id,"Benutzer","connection_test","completed","");return result;}
  catch{if(workspace.Unlocked)workspace.Audit(id,"Benutzer","connection_test","failed","");throw;}}
 /// <summary>Quotes a value for POSIX shell.</summary>
 private static string Quote(string text)=>"'"+text.Replace("'","'\\''")+"'";
 /// <summary>
 /// The slot wait comes before the try, so the finally releases a slot only after a successful
 /// wait; the wait itself is cancelled only by lifetime.
 /// </summary>
 private async Task<object> Execute(string serverId,string command,GrantRecord? grant){await workspace.VerifyTeamAccess();await slots.WaitAsync(lifetime.Token);var jobId=Guid.NewGuid();using var cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  try{
  // With a grant the limit is its remaining time, capped at 30 s and at least 10 ms: 12 seconds
  // left gives 12 s, an expired grant gives 10 ms. Registering the source in jobs lets Revoke
  // cancel it.
  cancel.CancelAfter(TimeSpan.FromSeconds(grant==null?30:Math.Max(.01,Math.Min(30,grant.Expires-DateTimeOffset.UtcNow.ToUnixTimeSeconds()))));jobs[jobId]=cancel;
  // Server, key and pin are read from a fresh clone, and the generation is captured for the check
  // after connecting.
  var d=workspace.Clone();int generation=workspace.Generation;var s=d.Servers.Single(i=>i.Id==serverId);Validation.Target(s,true);if(s.Archived||s.Protocol!="SSH")throw new InvalidOperationException("Server ist nicht für SSH verfügbar.");
  var key=d.Keys.Single(k=>k.Id==s.KeyId);if(key.Archived)throw new InvalidOperationException("Schlüssel ist archiviert.");var material=d.PrivateKeys[key.Id];
  var pin=d.HostPins.SingleOrDefault(p=>p.Host==s.Host&&p.Port==s.Port)??throw new InvalidOperationException("Hostschlüssel zuerst bestätigen.");
  using var stream=new MemoryStream(Encoding.UTF8.GetBytes(material.Pem));using var privateKey=new PrivateKeyFile(stream,material.Passphrase);
  using var client=new SshClient(s.Host,s.Port,s.User,privateKey);client.ConnectionInfo.Timeout=TimeSpan.FromSeconds(10);
  // The fingerprint is compared in the same "SHA256:" form that Scan stores; a mismatch makes the
  // connect fail.
  client.HostKeyReceived+=(_,e)=>e.CanTrust=pin.Fingerprint=="SHA256:"+e.FingerPrintSHA256;
  if(grant!=null&&!Active(grant))throw new InvalidOperationException("Freigabe abgelaufen.");
  await client.ConnectAsync(cancel.Token);
  // Checked again after connecting, since a lock or revocation may happen while the handshake
  // runs.
  if(generation!=workspace.Generation||(grant!=null&&!Active(grant)))throw new InvalidOperationException("APP_LOCKED");
  // Read drains a stream in 4 KiB chunks and caps each stream at 65536 bytes: with 60 KiB
  // buffered, an 8 KiB chunk makes 68 KiB, so the whole job is cancelled and an IOException is
  // thrown.
  using var cmd=client.CreateCommand(command);cmd.CommandTimeout=TimeSpan.FromSeconds(25);var run=cmd.ExecuteAsync(cancel.Token);async Task<string> Read(Stream output){var buffer=new byte[4096];using var result=new MemoryStream();for(;;){int count=await output.ReadAsync(buffer,cancel.Token);if(count==0)break;if(result.Length+count>65536){cancel.Cancel();throw new IOException("Befehlsausgabe überschreitet 64 KiB.");}result.Write(buffer,0,count);}return Encoding.UTF8.GetString(result.ToArray());}
  // Standard output and standard error are read concurrently with the command, so neither stream
  // can fill up and stall the other.
  var stdoutRead=Read(cmd.OutputStream);var stderrRead=Read(cmd.ExtendedOutputStream);await Task.WhenAll(run,stdoutRead,stderrRead);
  return new{ok=cmd.ExitStatus==0,exit=cmd.ExitStatus,stdout=await stdoutRead,stderr=await stderrRead,time=DateTimeOffset.UtcNow.ToUnixTimeSeconds()};}
  finally{jobs.TryRemove(jobId,out _);slots.Release();}}
 /// <summary>
 /// Acts as a client of its own pipe, using the grant's token, to prove the listener answers. The
 /// whole check is capped at 5 s, the connect at 2 s.
 /// </summary>
 public async Task<object> CheckClient(string id){if(!grants.TryGetValue(id,out var grant)||!Active(grant))throw new InvalidOperationException("Freigabe fehlt oder ist abgelaufen.");using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);try{
  await pipe.ConnectAsync(2000,timeout.Token);
  await using var writer = new StreamWriter(pipe,new UTF8Encoding(false),4096,leaveOpen:true){AutoFlush=true};
  // The reply line may hold up to 200000 characters.
  using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,leaveOpen:true);using var responses=new BoundedLineReader(reader,200000);
  // This message has the same shape a launched client sends: grant id, token and a JSON-RPC
  // tools/list request.
  await writer.WriteLineAsync(Json.Write(new{id=grant.Id,token=grant.Token,request=new{jsonrpc="2.0",id=1,method="tools/list"}}));
  using var response=JsonDocument.Parse(await responses.Read(timeout.Token)??throw new IOException("MCP-Broker antwortet nicht."));
  if(!Api.B(response.RootElement,"ok"))throw new IOException("MCP-Verbindungstest fehlgeschlagen.");
  // The tool list sits two levels deep because HandlePipe wraps the JSON-RPC reply, which has its
  // own result, in an envelope with ok and result.
  var tools=response.RootElement.GetProperty("result").GetProperty("result").GetProperty("tools").EnumerateArray().Select(t=>Api.S(t,"name","")).ToArray();
  return new{ok=true,tools,note="Lokaler MCP-Broker antwortet. Die Konfiguration im externen KI-Client muss dort separat übernommen werden."};
 }
 finally{await pipe.DisposeAsync();}
}
 /// <summary>
 /// Profiles from an earlier run name another pipe and hold tokens that no longer exist.
 /// </summary>
 public void Start(){
  string clients=Path.Combine(workspace.DirectoryPath,"clients");CryptoStore.SafePath(clients);
  // Only files named like a grant id, 32 lowercase hex characters plus ".json", are deleted; other
  // files in the directory are left alone.
  if(Directory.Exists(clients))foreach(var file in Directory.GetFiles(clients,"*.json"))if(System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file),"^[a-f0-9]{32}\\.json$")){CryptoStore.SafePath(file);File.Delete(file);}
  _=Task.Run(async()=>{NamedPipeServerStream Listen()=>new(pipeName,PipeDirection.InOut,10,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);NamedPipeServerStream? next=null;while(!lifetime.IsCancellationRequested){
  // HandlePipe is not awaited, so the next connection can be accepted at once; up to 10 instances
  // may be open. After an accept failure the 200 ms delay keeps the loop from spinning. The next
  // instance listens before a connected one is handed on: on Unix the listening socket closes
  // when no instance is left, which drops a client that is just connecting.
  var pipe=next??Listen();next=null;try{await pipe.WaitForConnectionAsync(lifetime.Token);next=Listen();_=HandlePipe(pipe);}catch(Exception){await pipe.DisposeAsync();if(!lifetime.IsCancellationRequested)await Task.Delay(200,lifetime.Token);}}});}
 /// <summary>
 /// Handles exactly one request line per connection and then disposes the pipe.
 /// </summary>
 private async Task HandlePipe(NamedPipeServerStream pipe){
  await using(pipe){
  // The connection is dropped after three minutes, which also bounds how long a request_change or
  // catalog import wait can hold it.
  try{using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,leaveOpen:true);await using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,leaveOpen:true){AutoFlush=true};using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);timeout.CancelAfter(TimeSpan.FromMinutes(3));
   // Request lines are limited to 100000 characters; a connection closed before a full line ends
   // without a reply.
   using var requests=new BoundedLineReader(reader,100000);var line=await requests.Read(timeout.Token);if(line==null)return;using var doc=JsonDocument.Parse(line);
   string id=Api.S(doc.RootElement,"id","");string token=Api.S(doc.RootElement,"token","");
   // FixedTimeEquals compares the tokens in time independent of where they differ, and returns
   // false when their lengths differ.
   if(!grants.TryGetValue(id,out var g)||!Active(g)||!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(g.Token),Encoding.UTF8.GetBytes(token)))throw new InvalidOperationException("Freigabe ungültig oder abgelaufen.");
   // Any exception from validation or from Mcp is written back to the client as ok false with the
   // exception message.
   var response=await Mcp(g,doc.RootElement.GetProperty("request"));
   await writer.WriteLineAsync(Json.Write(new{ok=true,result=response}));
  }
  catch(Exception x){try{await using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,leaveOpen:true){AutoFlush=true};await writer.WriteLineAsync(Json.Write(new{ok=false,error=x.Message}));}catch(Exception y) when(y is IOException or UnauthorizedAccessException){}}}}
 /// <summary>
 /// Every request, even initialize and ping, first requires readable team data.
 /// </summary>
 private async Task<object> Mcp(GrantRecord g,JsonElement r){
  workspace.DemandReadableTeam();
  // The JSON-RPC id is cloned so it outlives the parsed document; a request without an id answers
  // with null.
  var id=r.TryGetProperty("id",out var i)?i.Clone():JsonDocument.Parse("null").RootElement;var method=Api.S(r,"method","");
  if(method=="initialize")return new{jsonrpc="2.0",id,result=new{protocolVersion="2025-06-18",capabilities=new{tools=new{}},serverInfo=new{name="IT-Organizer Pro",version=Updates.Current}}};
  // Catalog grants see only the catalog tools. Every other grant always sees server_context, plus
  // one tool for each of its scopes.
  if(method=="tools/list"){var tools=new List<object>();if(g.Scopes.Contains("catalog"))tools.AddRange(CatalogTools());else tools.AddRange([Tool("server_context","Dokumentierten Serverkontext lesen; keine Geheimnisse",new{type="object",properties=new{},additionalProperties=false})]);if(g.Scopes.Contains("diagnostics"))tools.Add(Tool("diagnostics","uname, uptime und df ausführen",new{type="object",properties=new{},additionalProperties=false}));
  if(g.Scopes.Contains("git"))tools.Add(Tool("git_status","Git-Status für eine dokumentierte Repository-ID lesen",new{type="object",properties=new{repositoryId=new{type="string"}},required=new[]{"repositoryId"},additionalProperties=false}));
  if(g.Scopes.Contains("write"))tools.Add(Tool("request_change","Befehl zur ausdrücklichen Einzelbestätigung in der App vorlegen",new{type="object",properties=new{command=new{type="string",maxLength=8192}},required=new[]{"command"},additionalProperties=false}));
  return new{jsonrpc="2.0",id,result=new{tools}};}
  // Methods other than initialize, tools/list, ping and tools/call are rejected.
  if(method=="ping")return new{jsonrpc="2.0",id,result=new{}};if(method!="tools/call")throw new InvalidOperationException("Unbekannte MCP-Methode.");
  var p=r.GetProperty("params");string name=Api.S(p,"name","");
  // Missing arguments become an empty object, so tools without arguments accept a call that omits
  // them.
  var args=p.TryGetProperty("arguments",out var a)?a:JsonDocument.Parse("{}").RootElement;string command="";
  if(g.Scopes.Contains("catalog")){
   // Catalog tools run locally, without Execute, so the grant is checked here instead.
   if(!Active(g))throw new InvalidOperationException("Freigabe wurde widerrufen.");
   // An offset that is missing defaults to 0. Import is split in two: preview records a plan, and
   // apply waits for approval.
   object result=name switch{"catalog_list"=>catalog.List(args.TryGetProperty("offset",out var o)?o.GetInt32():0),"catalog_get_server"=>catalog.Get(Api.S(args,"serverId","")),"catalog_preview_import"=>catalog.Preview(g,args),"catalog_apply_import"=>await ApplyCatalog(g,args),_=>throw new InvalidOperationException("Werkzeug ist nicht freigegeben.")};
   return new{jsonrpc="2.0",id,result=new{content=new[]{new{type="text",text=Json.Write(result)}},isError=false}};
  }
  // Needs no scope and runs no command; it returns documented fields and non-archived notes of the
  // grant's own server, without audit.
  if(name=="server_context")
  {var s=workspace.Read(d=>{var s=d.Servers.Single(s=>s.Id==g.ServerId);return new{s.Name,s.Host,s.Port,s.Protocol,s.User,s.Network,s.Os,s.Role,s.Purpose,Repositories=s.Repositories.Select(r=>new{r.Id,r.Name,r.Path,r.Branch}),Notes=s.Notes.Where(n=>!n.Archived).Select(n=>new{ n.Title,n.Text})};});return new{jsonrpc="2.0",id,result=new{content=new[]{new{type="text",text=Json.Write(s)}},isError=false}};}
  // Commands are built only from fixed text. git_status needs an absolute checkout path, quoted
  // for the shell, and passes core.fsmonitor=false so status does not run a monitor command set in
  // the repository's config.
  if(name=="diagnostics"&&g.Scopes.Contains("diagnostics"))command="uname -a; uptime; df -h";
  else if(name=="git_status"&&g.Scopes.Contains("git")){var repository=workspace.Read(d=>Json.Clone(d.Servers.Single(s=>s.Id==g.ServerId).Repositories.Single(r=>r.Id==Api.S(args,"repositoryId",""))));if(!repository.Path.StartsWith('/'))throw new InvalidOperationException("Absoluter Checkout-Pfad fehlt.");command="git -c core.fsmonitor=false -C "+Quote(repository.Path)+" status --short --branch; git -c core.fsmonitor=false -C "+Quote(repository.Path)+" log -5 --oneline";}
  else if(name=="request_change"&&g.Scopes.Contains("write")){
   // At most ten approvals may wait at once. A change request waits up to 120 s for Decide; a
   // timeout or a denial throws, and the finally removes the request in every case.
   if(pending.Count>=10)throw new InvalidOperationException("Zu viele offene Bestätigungen.");
   command=Api.S(args,"command","");Validation.Text(command,8192,"Befehl",true);var requestId=Guid.NewGuid().ToString("N");var decision=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
   pending[requestId]=new Approval(requestId,g.ServerId,g.Label,command,DateTimeOffset.UtcNow.ToUnixTimeSeconds()+120,decision,"command");
   try{if(!await decision.Task.WaitAsync(TimeSpan.FromSeconds(120),lifetime.Token))throw new InvalidOperationException("Befehl abgelehnt.");}
   finally{pending.TryRemove(requestId,out _);}
  }
  else throw new InvalidOperationException("Werkzeug ist nicht freigegeben.");
  // The grant may have been revoked or have expired while the approval was pending.
  if(!Active(g)||!grants.ContainsKey(g.Id))throw new InvalidOperationException("Freigabe wurde widerrufen.");
  workspace.Audit(g.ServerId,g.Label,name,"started",command);
  // Started, completed and failed are audited with the exact command text.
  try{var result=await Execute(g.ServerId,command,g);workspace.Audit(g.ServerId,g.Label,name,"completed",command);return new{jsonrpc="2.0",id,result=new{content=new[]{new{type="text",text=Json.Write(result)}},isError=false}};}
  catch{if(workspace.Unlocked)workspace.Audit(g.ServerId,g.Label,name,"failed",command);throw;}
 }
 /// <summary>
 /// Catalog imports need the same user confirmation as change requests, with the plan's display
 /// text shown instead of a command.
 /// </summary>
 private async Task<object> ApplyCatalog(GrantRecord g,JsonElement args){
  // The plan is taken by its preview id for this grant before any approval is queued.
  var plan=catalog.Take(g,Api.S(args,"previewId",""));
  if(pending.Count>=10)throw new InvalidOperationException("Zu viele offene Bestätigungen.");
  var requestId=Guid.NewGuid().ToString("N");var decision=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
  // The empty server id marks this approval as a catalog import; see Revoke.
  pending[requestId]=new Approval(requestId,"",g.Label,plan.Display,DateTimeOffset.UtcNow.ToUnixTimeSeconds()+120,decision,"catalog");
  try{
   if(!Active(g))throw new InvalidOperationException("Freigabe wurde widerrufen.");
   if(!await decision.Task.WaitAsync(TimeSpan.FromSeconds(120),lifetime.Token))throw new InvalidOperationException("Bestandsimport abgelehnt.");
   // A plan that expired while the user was deciding is rejected even when approved; its expiry is
   // in TickCount64 milliseconds.
   if(plan.Expires<=Environment.TickCount64)throw new InvalidOperationException("Importvorschau abgelaufen.");
   await workspace.VerifyTeamAccess();
   // The callback lets the importer check the grant again during the apply.
   var result=catalog.Apply(plan,()=>Active(g));
   // The result is serialized to JSON to read each changed server's new id, and grants on those
   // servers are revoked because their documented target may have changed.
   foreach(var changed in JsonSerializer.SerializeToElement(result,Json.Options).GetProperty("changes").GetProperty("servers").EnumerateArray())RevokeServer(Api.S(changed.GetProperty("after"),"id",""));
   return result;
  }finally{pending.TryRemove(requestId,out _);}
 }
 internal static object StringSchema()=>new{type="string"};
 internal static object ObjectSchema(Dictionary<string,object> properties,string[] required)=>new{type="object",properties,required,additionalProperties=false};
 /// <summary>
 /// Caps every array in the catalog schemas at 100 items.
 /// </summary>
 internal static object ArraySchema(object items)=>new{type="array",items,maxItems=100};
 internal static object Tool(string name,string description,object schema)=>new{name,description,inputSchema=schema};
 /// <summary>
 /// An iterator: the schemas are built when tools/list enumerates it.
 /// </summary>
 private static IEnumerable<object> CatalogTools()
 {
  var note=ObjectSchema(new Dictionary<string,object>{["id"]=StringSchema(),["title"]=StringSchema(),["text"]=StringSchema(),["source"]=StringSchema()},["id","title","text"]);
  var server=new Dictionary<string,object>();
  // Every server field is a string except port, services and notes.
  foreach(var field in new[]{"id","name","host","user","protocol","project","environment","os","role","purpose","owner","network","keyId"})server[field]=StringSchema();
  server["port"]=new{type="integer",minimum=1,maximum=65535};server["services"]=ArraySchema(StringSchema());server["notes"]=ArraySchema(note);
  var key=ObjectSchema(new Dictionary<string,object>{["id"]=StringSchema(),["name"]=StringSchema(),["publicKey"]=StringSchema()},["id","name","publicKey"]);
  // A batch may hold servers, keys or both; each server needs id, name and host, and each key
  // needs id, name and publicKey.
  var batch=ObjectSchema(new Dictionary<string,object>{["servers"]=ArraySchema(ObjectSchema(server,["id","name","host"])),["keys"]=ArraySchema(key)},[]);
  yield return Tool("catalog_list","Server und öffentliche Schlüsselmetadaten auflisten; seitenweise 100 Einträge, keine Geheimnisse.",ObjectSchema(new Dictionary<string,object>{["offset"]=new{type="integer",minimum=0}},[]));
  yield return Tool("catalog_get_server","Servermetadaten und Dokumentation lesen; keine Zugangsdaten oder privaten Schlüssel.",ObjectSchema(new Dictionary<string,object>{["serverId"]=StringSchema()},["serverId"]));
  yield return Tool("catalog_preview_import","Importvorschau ohne Speicherung: Server, öffentliche Schlüssel und Notizen. Stabile IDs verwenden. Fehlende Felder bleiben erhalten, Dienste werden ergänzt. Mehrdeutige Zuordnungen werden abgelehnt. Keine Geheimnisse in Notizen eintragen.",ObjectSchema(new Dictionary<string,object>{["batch"]=batch},["batch"]));
  yield return Tool("catalog_apply_import","Vorschau einmalig übernehmen; wartet auf ausdrückliche Bestätigung der Änderungen in der App. Geänderter Bestand erfordert eine neue Vorschau.",ObjectSchema(new Dictionary<string,object>{["previewId"]=StringSchema()},["previewId"]));
 }
 /// <summary>Stops background work and revokes all grants, pending approvals and running commands.</summary>
 public void Dispose(){lifetime.Cancel();RevokeAll();lifetime.Dispose();}
}
