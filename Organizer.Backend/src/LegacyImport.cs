/*
 * Imports a legacy backup by running a helper program that gets the file path and password as JSON
 * on standard input and prints the decoded archive as JSON. Read runs the process within size and
 * time limits, then passes the parsed root to ConvertArchive. ConvertArchive checks the format and
 * version markers and maps catalog, vault keys, credentials, attachments, host pins, audit log and
 * idle setting into one WorkspaceData. Keys and host pins are accepted only when a recomputed
 * fingerprint matches, and the finished data must pass Validation.Check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;

namespace Organizer;
public static class LegacyImport{
 public static WorkspaceData Read(string path,string password){
  CryptoStore.SafePath(path);
  // The helper is looked up beside the application binary, with the .exe suffix only on Windows.
  var importer=Path.Combine(AppContext.BaseDirectory,OperatingSystem.IsWindows()?"itop-legacy-import.exe":"itop-legacy-import");
  var si=new System.Diagnostics.ProcessStartInfo(importer){RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true};
  using var p=System.Diagnostics.Process.Start(si)??throw new IOException("Importmodul fehlt.");
  // Both readers start before the request is written, so stdout and stderr drain while the helper
  // runs, within the limits of 25,000,000 and 4096 given to Protocol.ReadBounded.
  var output=Protocol.ReadBounded(p.StandardOutput,25_000_000,System.Threading.CancellationToken.None);
  var diagnostics=Protocol.ReadBounded(p.StandardError,4096,System.Threading.CancellationToken.None);
  // Closing stdin tells the helper the request is complete.
  p.StandardInput.Write(Json.Write(new{path,password}));p.StandardInput.Close();
  // The finally block kills the whole process tree if a timeout or exception leaves the helper
  // running.
  try{
   if(!p.WaitForExit(120_000))throw new IOException("Altdaten-Import hat das Zeitlimit überschritten.");
   // A nonzero exit uses the helper's stderr text as the error message.
   if(p.ExitCode!=0)throw new InvalidDataException(diagnostics.GetAwaiter().GetResult());
   using var document=JsonDocument.Parse(output.GetAwaiter().GetResult());
   return ConvertArchive(document.RootElement);
  }finally{if(!p.HasExited)p.Kill(true);}
 }
 public static WorkspaceData ConvertArchive(JsonElement archive){
  // Because && binds tighter than ||, this rejects any format other than the two named ones and
  // any version other than 1.
  if(Api.S(archive,"format","")!="it-organizer-complete-backup"&&Api.S(archive,"format","")!="it-organizer-server-package"||archive.GetProperty("version").GetInt32()!=1)throw new InvalidDataException("Keine unterstützte Altsicherung.");
  var catalog=archive.GetProperty("catalog");
  if(catalog.GetProperty("version").GetInt32()!=1)throw new InvalidDataException("Unbekannte Katalogversion.");
  var data=new WorkspaceData{Servers=Api.D<List<Server>>(catalog,"servers"),Keys=Api.D<List<KeyRecord>>(catalog,"keys")};
  if(catalog.TryGetProperty("templates",out var templates))data.Templates=Json.Read<List<Server>>(templates.GetRawText());
  if(archive.TryGetProperty("vault",out var vault)&&vault.ValueKind==JsonValueKind.Object)foreach(var entry in vault.GetProperty("entries").EnumerateArray()){
   var id=Api.S(entry,"id","");var material=Api.S(entry,"private_key","");
   // Single throws unless exactly one catalog key has this id, and that record then takes the
   // public key derived from the private material.
   var generated=Keys.Parse(material,"","");var record=data.Keys.Single(k=>k.Id==id);
   if(record.Fingerprint!=generated.Fingerprint)throw new InvalidDataException("Altsicherung: Schlüsselzuordnung stimmt nicht.");
   record.PublicKey=generated.PublicKey;data.PrivateKeys.Add(id,new KeyMaterial(material,""));}
  if(archive.TryGetProperty("credentials",out var credentials)&&credentials.ValueKind==JsonValueKind.Object)data.Credentials=Api.D<List<Credential>>(credentials,"entries");
  if(archive.TryGetProperty("attachments",out var attachments)&&attachments.ValueKind==JsonValueKind.Object)foreach(var property in attachments.EnumerateObject()){
   // GetByte throws for numbers outside 0 to 255, and a declared size of 3 with bytes [1,2] fails
   // the length check.
   var bytes=property.Value.GetProperty("bytes").EnumerateArray().Select(b=>b.GetByte()).ToArray();
   if(property.Value.GetProperty("size").GetInt64()!=bytes.Length)throw new InvalidDataException("Altsicherung: Anhanggröße stimmt nicht.");
   data.Attachments.Add(property.Name,new Attachment(Api.S(property.Value,"name",""),bytes));
  }
  if(archive.TryGetProperty("host_pins",out var pins)&&pins.ValueKind==JsonValueKind.Array)foreach(var pin in pins.EnumerateArray()){
   var key=pin.GetProperty("key");var fingerprint=Api.S(key,"fingerprint","");
   // The stored fingerprint must equal the one recomputed from the pin's public key.
   if(Keys.Public(Api.S(key,"public_key",""),"").Fingerprint!=fingerprint)throw new InvalidDataException("Altsicherung: Hostschlüssel stimmt nicht.");
   data.HostPins.Add(new HostPin(Api.S(pin,"host",""),pin.GetProperty("port").GetInt32(),fingerprint,pin.GetProperty("confirmed_at").GetInt64()));
  }
  if(archive.TryGetProperty("audit",out var log)&&log.ValueKind==JsonValueKind.Array)foreach(var e in log.EnumerateArray())data.Audit.Add(new AuditEntry(e.GetProperty("time").GetInt64(),Api.S(e,"serverId",""),Api.S(e,"client",""),Api.S(e,"action",""),Api.S(e,"result",""),Api.S(e,"commandHash","")));
  if(archive.TryGetProperty("security",out var security)&&security.ValueKind==JsonValueKind.Object&&security.TryGetProperty("idleMinutes",out var idle))data.Settings.IdleMinutes=idle.GetInt32();
  Validation.Check(data);return data;}
}
