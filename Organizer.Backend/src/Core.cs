/*
 * Validates workspace data and single inputs before they are stored or used, generates random
 * passwords, and relays JSON-RPC requests from standard input to a local named-pipe broker.
 * Validation.Check walks a whole WorkspaceData through Text, Target, Url, Vnc and Ids, and throws
 * InvalidDataException with a German message at the first broken rule. PasswordGenerator draws
 * characters from the chosen groups with RandomNumberGenerator until every group appears.
 * Protocol.McpClient reads one request line at a time, opens a new pipe connection for each, adds
 * the profile's id and token, and writes the broker's result or a JSON-RPC error to standard
 * output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using Organizer.Team;

namespace Organizer;
public static class Validation
{
    /// <summary>
    /// A null value always fails, even when not required; required only adds the blank check.
    /// Length counts UTF-16 code units, and any NUL character is refused.
    /// </summary>
    public static void Text(string? value, int max, string label, bool required = false)
    {
        if (value is null || value.Length > max || (required && string.IsNullOrWhiteSpace(value)) || value.Contains('\0')) throw new InvalidDataException(label + ": Eingabe fehlt oder ist zu lang.");
    }
    public static void Password(string value)
    {
      // Counts Unicode scalar values, so a character stored as a surrogate pair counts once; 12 to
      // 1024 inclusive.
      if (value.EnumerateRunes().Count() < 12 || value.EnumerateRunes().Count() > 1024) throw new InvalidDataException("Passphrase: 12 bis 1.024 Zeichen verwenden.");
    }
    public static void Target(Server s, bool login = false)
    {
      Text(s.Host,255, "Adresse", true);
      // The host may not start with '-', contain whitespace or control characters, or contain any
      // listed separator or quote character; the port must be 1 to 65535.
      if (s.Host.StartsWith('-') | s.Host.Any(c => char.IsWhiteSpace(c) | char.IsControl(c)) || s.Host.IndexOfAny(['/','\\','@','\'','"',';','`','$'])>=0 || s.Port is < 1 or > 65535)
        throw new InvalidDataException("Ungültige Serveradresse oder Port.");
      // The user name is checked only for login; Check calls Target without it, so stored servers
      // may have an empty user.
      if (!login) return;
      if (string.IsNullOrWhiteSpace(s.User) || s.User.StartsWith('-') || s.User.Any(c=>!char.IsLetterOrDigit(c) && c!='_' && c!='-' && c!='.' && c!='@')) throw new InvalidDataException("Für SSH einen gültigen Benutzernamen angeben.");
    }
    public static void Url(string value)
    {
      // An empty string means no URL and passes.
      if (value.Length==0) return;
      // Only absolute http or https URLs with no user info, query or fragment pass.
      if (Uri.TryCreate(value,UriKind.Absolute,out var u) && u.Scheme is "https" or "http" && u.UserInfo.Length <= 0 && u.Query.Length <= 0 && u.Fragment.Length <= 0) return;
      throw new InvalidDataException("Dienst-URL ohne Passwort, Token oder Abfrageparameter angeben.");
    }
    public static void Check(WorkspaceData d)
    {
        // Every collection must be present before any entry is looked at.
        if (d.Servers is null || d.Keys is null || d.Credentials is null || d.Templates is null || d.PrivateKeys is null || d.Attachments is null || d.HostPins is null || d.Audit is null || d.Settings is null) throw new InvalidDataException("Unvollständiger Arbeitsbereich.");
        if (d.Version != 2 || d.Servers.Count>10000 || d.Keys.Count>10000 || d.Credentials.Count>10000) throw new InvalidDataException("Unbekanntes Format oder zu viele Einträge.");
        // Ids must be unique within each collection, not across collections.
        Ids(d.Servers.Select(s=>s.Id)); Ids(d.Keys.Select(k=>k.Id)); Ids(d.Credentials.Select(c=>c.Id)); Ids(d.Templates.Select(t=>t.Id));
        var keys=d.Keys.Select(k=>k.Id).ToHashSet();
        // When a public key is stored, its fingerprint is recomputed and must equal the stored
        // one.
        foreach(var k in d.Keys){Text(k.Name,200,"Schlüsselname",true);Text(k.Fingerprint,200,"Fingerprint");Text(k.PublicKey,32768,"Öffentlicher Schlüssel");if(k.PublicKey.Length>0 && Keys.Public(k.PublicKey,k.Name).Fingerprint!=k.Fingerprint)throw new InvalidDataException("Schlüssel und Fingerprint passen nicht zusammen.");}
        // Each private key must belong to a key entry, and the fingerprint parsed from its PEM and
        // passphrase must match that entry; Single cannot find two because Ids already refused
        // duplicate key ids.
        foreach(var pair in d.PrivateKeys){if(!keys.Contains(pair.Key))throw new InvalidDataException("Private Schlüssel ohne Metadaten.");if(Keys.Parse(pair.Value.Pem,pair.Value.Passphrase,"").Fingerprint!=d.Keys.Single(k=>k.Id==pair.Key).Fingerprint)throw new InvalidDataException("Privater und öffentlicher Schlüssel passen nicht zusammen.");}
        foreach(var s in d.Servers)
        {
            Text(s.Name,100,"Servername",true);Target(s);Text(s.User,100,"Benutzer");Text(s.Project,100,"Sammlung",true);if(s.Protocol is not("SSH" or "RDP" or "HTTPS"))throw new InvalidDataException("Unbekanntes Protokoll.");if(s.KeyId.Length>0&&!keys.Contains(s.KeyId))throw new InvalidDataException("Server-Schlüssel fehlt.");
            // VNC profiles are optional on stored servers, so Vnc runs only when one is present.
            if(s.Vnc is not null)Vnc(s.Vnc);
            Ids(s.Notes.Select(n=>n.Id));Ids(s.Repositories.Select(r=>r.Id));Ids(s.Reminders.Select(r=>r.Id));
            // Each note attachment must exist in the shared Attachments map with exactly the
            // recorded size.
            foreach(var n in s.Notes){Text(n.Title,200,"Notiztitel",true);Text(n.Text,500000,"Notiz");foreach(var a in n.Attachments)if(!d.Attachments.TryGetValue(a.Id,out var f)||f.Content.Length!=a.Size)throw new InvalidDataException("Notizanhang fehlt oder hat eine andere Größe.");}
            foreach(var r in s.Repositories){Text(r.Name,100,"Repository",true);Text(r.Remote,4096,"Remote");Text(r.Path,4096,"Pfad");if(r.KeyId.Length>0&&!keys.Contains(r.KeyId))throw new InvalidDataException("Git-Schlüssel fehlt.");if(r.Remote.StartsWith("http",StringComparison.OrdinalIgnoreCase))Url(r.Remote);else if(r.Remote.Length>0&&!System.Text.RegularExpressions.Regex.IsMatch(r.Remote,@"^(ssh://[\w.-]+@[^/?#]+/[\w./-]+|[\w.-]+@[^:/?#]+:[\w./-]+)$"))throw new InvalidDataException("Git-Remote ist ungültig.");if(r.Path.Length>0&&(!r.Path.StartsWith('/')||r.Path.Split('/').Contains("..")))throw new InvalidDataException("Absoluten Checkout-Pfad ohne .. angeben.");}
            // Due must be exactly yyyy-MM-dd, and RepeatDays lies in 0 to 3650.
            foreach(var r in s.Reminders){Text(r.Title,200,"Termin",true);Text(r.Owner,200,"Verantwortlicher");if(r.Kind is not("maintenance" or "access" or "rotation"))throw new InvalidDataException("Ungültige Terminart.");if(!DateOnly.TryParseExact(r.Due,"yyyy-MM-dd",out _)||r.RepeatDays is < 0 or > 3650)throw new InvalidDataException("Ungültiger Termin.");}
        }
        // ServerId and RepositoryId are only length-checked here, not looked up among servers or
        // repositories.
        foreach(var c in d.Credentials){Text(c.Username,500,"Zugangskonto");Text(c.Url,4096,"Dienst-URL");Text(c.ServerId,100,"Serverkennung");Text(c.RepositoryId,100,"Repositorykennung");Text(c.Name,200,"Zugangsname",true);Text(c.Secret,32768,"Geheimnis",true);Url(c.Url);if(c.Kind is not("password" or "token" or "api-key"))throw new InvalidDataException("Unbekannte Zugangsart.");}
        // Pins are unique per host and port pair, so one host may hold pins for several ports.
        Ids(d.HostPins.Select(p=>p.Host+":"+p.Port));
        // A 43-character base64 body without padding holds the 32 bytes of a SHA-256 hash;
        // ConfirmedAt must be positive.
        foreach(var p in d.HostPins){Target(new Server{Host=p.Host,Port=p.Port});if(!System.Text.RegularExpressions.Regex.IsMatch(p.Fingerprint,"^SHA256:[A-Za-z0-9+/]{43}$")||p.ConfirmedAt<=0)throw new InvalidDataException("Ungültiger bestätigter Hostschlüssel.");}
        if(d.Audit.Count>20000||d.Templates.Count>500)throw new InvalidDataException("Zu viele Protokolle oder Vorlagen.");
        foreach(var a in d.Audit){if(a.Time<0||a.Time>253402300799)throw new InvalidDataException("Ungültiger Protokollzeitpunkt.");Text(a.Client,200,"Client");Text(a.Action,200,"Aktion");Text(a.Result,500,"Ergebnis");Text(a.CommandHash,100,"Befehls-Hash");}
        foreach(var t in d.Templates)Text(t.Name,200,"Vorlagenname",true);
        // The sum is taken as long so many large attachments cannot overflow int before the
        // 20,000,000 limit is compared.
        if(d.Attachments.Values.Sum(f=>(long)f.Content.Length)>20_000_000)throw new InvalidDataException("Anhänge dürfen zusammen höchstens 20 MB belegen.");
        if(d.Settings.IdleMinutes is < 1 or > 60||d.Settings.BackupHours is < 1 or > 720||d.Settings.BackupRetention is < 1 or > 100)throw new InvalidDataException("Ungültige Sicherheitseinstellungen.");
    }
    /// <summary>
    /// A server without a VNC profile is refused before any connection.
    /// </summary>
    public static void Vnc([System.Diagnostics.CodeAnalysis.NotNull] VncProfile? vnc)
    {
        // Null raises InvalidOperationException rather than InvalidDataException; the NotNull
        // attribute tells the compiler vnc is non-null after a normal return.
        if(vnc is null)throw new InvalidOperationException("Zuerst ein VNC-Verbindungsprofil speichern.");
        // Gateway and credential ids are only length-checked here.
        if(vnc.Transport is not("direct" or "ssh"))throw new InvalidDataException("Unbekannter VNC-Transport.");Target(new Server{Host=vnc.Host,Port=vnc.Port});Text(vnc.GatewayId,100,"Gatewaykennung");Text(vnc.CredentialId,100,"VNC-Zugang");
    }
    /// <summary>
    /// Blank ids, ids over 100 characters and exact duplicates all fail.
    /// </summary>
    internal static void Ids(IEnumerable<string> ids){var l=ids.ToList();if(l.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>100) || l.Distinct().Count()!=l.Count)throw new InvalidDataException("Doppelte oder ungültige Kennung.");}
}
public static class PasswordGenerator
{
    public static string Generate(JsonElement args)
    {
      const string lowers="abcdefghijklmnopqrstuvwxyz", uppers="ABCDEFGHIJKLMNOPQRSTUVWXYZ", digits="0123456789", symbols="!#$%&()*+,-./:;<=>?@[]^_{|}~";
      // VNC mode fixes the length at 8 and uses lower, upper and digits, ignoring all other
      // options.
      bool forVnc=Api.B(args,"vnc");
      // GetInt32 throws if "length" is present but not an integer.
      int len=forVnc?8:(args.TryGetProperty("length",out var value)?value.GetInt32():24);
      if(len is<8 or >256)throw new InvalidDataException("Passwortlänge: 8 bis 256 Zeichen verwenden.");
      // A missing flag counts as on; a present flag is on only when it is JSON true.
      bool On(string name)=>!args.TryGetProperty(name,out var v)||v.ValueKind==JsonValueKind.True;
      var groups=new List<string>();
      if(forVnc||On("lower"))groups.Add(lowers);
      if(forVnc||On("upper"))groups.Add(uppers);
      if(forVnc||On("digits"))groups.Add(digits);
      if(!forVnc&&On("symbols"))groups.Add(symbols);
      if(groups.Count==0)throw new InvalidDataException("Mindestens eine Zeichengruppe auswählen.");
      string all=string.Concat(groups); char[] chars=new char[len];
      do
      {
        // Each position takes an independent uniform index into the joined groups.
        for(int i=0;i<chars.Length;i++)chars[i]=all[RandomNumberGenerator.GetInt32(all.Length)];
      } while(groups.Any(group=>!chars.Any(group.Contains)));
      return new string(chars);
    }
}
public static class Protocol
{
  public const int NativeFrameLimit=56_000_000;
    /// <summary>
    /// Reads to the end of the reader in 8192-character chunks and throws as soon as the total
    /// would exceed max; an empty reader yields an empty string.
    /// </summary>
    public static async Task<string?> ReadBounded(TextReader reader,int max,CancellationToken token)
    {
      var text=new StringBuilder();var buffer=new char[8192];int n;
      while((n=await reader.ReadAsync(buffer,token))>0)
      {
        if(text.Length+n>max)throw new InvalidDataException("Antwort überschreitet das Größenlimit.");
        text.Append(buffer,0,n);
      }
      return text.ToString();
    }
    public static async Task McpClient(string path)
    {
      // The profile file supplies the pipe name, id and token used for every request.
      CryptoStore.SafePath(path);var profile=JsonDocument.Parse(File.ReadAllText(path)).RootElement;
      using var requests=new BoundedLineReader(Console.In,100000);
      while(await requests.Read(CancellationToken.None)is{} raw)
      {
        // A line that is not JSON gets a JSON-RPC parse error with id null, and the loop goes on.
        JsonDocument parsed;try{parsed=JsonDocument.Parse(raw);}catch(JsonException ex){await Console.Out.WriteLineAsync(Json.Write(new{jsonrpc="2.0",id=(object?)null,error=new{code=-32700,message=ex.Message}}));continue;}
        // Non-object requests and requests without an id, such as notifications, get no reply.
        using var doc=parsed;var req=doc.RootElement;if(req.ValueKind!=JsonValueKind.Object||!req.TryGetProperty("id",out var id))continue;
        try
        {
          // Each request uses its own connection limited to the current user; connecting has 3
          // seconds, and the whole exchange shares one 3-minute token.
          await using var pipe=new NamedPipeClientStream(".",Api.S(profile,"pipe"),PipeDirection.InOut,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);using var opTimeout=new CancellationTokenSource(TimeSpan.FromMinutes(3));await pipe.ConnectAsync(3000,opTimeout.Token);
          // The writer and reader leave the pipe open, since the pipe is disposed by its own
          // using; the writer emits no byte-order mark.
          await using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true};using var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true);using var responses=new BoundedLineReader(reader,200000);
          await writer.WriteLineAsync(Json.Write(new{id=Api.S(profile,"id"),token=Api.S(profile,"token"),request=req}));
          // A null line means the broker closed the connection before answering.
          var response=JsonDocument.Parse(await responses.Read(opTimeout.Token)??throw new IOException("Broker hat die Verbindung beendet."));
          // On success the result is copied raw; any failure becomes a -32000 error carrying the
          // request's original id.
          if(Api.B(response.RootElement,"ok"))await Console.Out.WriteLineAsync(response.RootElement.GetProperty("result").GetRawText());else throw new IOException(Api.S(response.RootElement,"error"));
        } catch(Exception ex){await Console.Out.WriteLineAsync(Json.Write(new{jsonrpc="2.0",id,error=new{code=-32000,message=ex.Message}}));}
      }
    }
}
