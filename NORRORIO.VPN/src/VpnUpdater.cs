/*
 * Fetches a release record over a guarded HTTPS transfer and gets its archive, by delta or full
 * download, into a random stage folder. It unpacks the archive with path and size checks, verifies
 * the unpacked tree against the archive, and probes the new executable before moving it under
 * versions. Upgrade then either launches the candidate at once and waits for a nonce-matched
 * readiness receipt, or records it in active.json for RestartPrepared and Redirect to start later.
 * active.json, previous.json and failed-active.json in the root are the shared state, and every
 * rewrite of them goes through Atomic. Upgrade and RestartPrepared hold update.lock exclusively
 * for their whole run, and Restore undoes a recorded version that fails to start.
 */
using System.Diagnostics; using System.IO.Compression; using System.Security.Cryptography; using System.Text.Json; using System.Text.RegularExpressions;
namespace NORRORIO.VPN;
internal static class VpnUpdater{
 internal static string? RootOverride;
 /// <summary>
 /// Caps the summed declared uncompressed size of all archive entries at 512 MiB, in both Extract
 /// and VerifyFolder.
 /// </summary>
 private const long UnpackedLimit=536870912L;
 internal static Func<HttpClient>? TestClientFactory;
 internal static TimeSpan? TestBodyIdle;
 internal static TimeSpan? TestTransferBudget;
 private static string DefaultRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NORRORIO","VPN","updates");
 public static string Root=>RootOverride??DefaultRoot;
 /// <summary>
 /// Redirects are disabled, so any 3xx answer reaches Transfer as a non-200 status and is rejected
 /// rather than followed to another host.
 /// </summary>
 private static HttpClient Client(){HttpClient? c=TestClientFactory?.Invoke();if(c is not null)return c;HttpClientHandler h=new(){AllowAutoRedirect=false};return new(h){Timeout=TimeSpan.FromMinutes(3)};}
 /// <summary>
 /// Only plain paths under the fixed update prefix are accepted, with no query or fragment. The
 /// overall budget is 45 s for metadata, otherwise 120 s plus one second per 64,000 bytes of limit;
 /// a 64,000,000-byte limit gives 1,120 s. The idle token allows 25 s for headers and 15 s per body
 /// read, and it is disarmed after each read so slow writes to output count only against the
 /// budget. Caller cancellation passes through unchanged, while the other timeouts become a
 /// TimeoutException naming the phase that stalled.
 /// </summary>
 private static async Task Transfer(string url,Stream output,long limit,bool metadata,CancellationToken cancellation,Action<long>? progress=null){if(!url.StartsWith("https://updates.example/vpn/updates/",StringComparison.Ordinal)||url.Contains('?')||url.Contains('#'))throw new InvalidDataException("transport_origin");using CancellationTokenSource budget=CancellationTokenSource.CreateLinkedTokenSource(cancellation);budget.CancelAfter(TestTransferBudget??TimeSpan.FromSeconds(metadata?45:120+limit/64000d));using CancellationTokenSource idle=CancellationTokenSource.CreateLinkedTokenSource(budget.Token);idle.CancelAfter(TimeSpan.FromSeconds(25));bool readingBody=false;try{using HttpClient client=Client();using HttpResponseMessage response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,idle.Token);if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.Content.Headers.ContentLength>limit)throw new InvalidDataException(metadata?"metadata_transport":"transport_status");readingBody=true;TimeSpan bodyIdle=TestBodyIdle??TimeSpan.FromSeconds(15);idle.CancelAfter(bodyIdle);using Stream input=await response.Content.ReadAsStreamAsync(idle.Token);byte[] buffer=new byte[metadata?1024:65536];long count=0;while(true){idle.CancelAfter(bodyIdle);int n=await input.ReadAsync(buffer,idle.Token);idle.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);if(n==0)break;count+=n;if(count>limit)throw new InvalidDataException(metadata?"metadata_limit":"download_limit");await output.WriteAsync(buffer.AsMemory(0,n),budget.Token);progress?.Invoke(count);}}catch(OperationCanceledException ex)when(!cancellation.IsCancellationRequested){throw new TimeoutException(budget.IsCancellationRequested?"transfer_deadline":!readingBody?"headers_timeout":metadata?"metadata_body_idle":"download_body_idle",ex);}}
 /// <summary>
 /// The record is capped at 8,192 bytes and decoded as UTF-8 before parsing.
 /// </summary>
 public static async Task<VpnRelease> Latest(CancellationToken cancellation=default){using MemoryStream output=new();await Transfer("https://updates.example/vpn/updates/windows-x64/latest.json",output,8192,true,cancellation);return VpnRelease.Parse(System.Text.Encoding.UTF8.GetString(output.ToArray()));}
 /// <summary>
 /// Rejects empty, rooted, backslashed, colon-bearing, dot-segment and double-slash names, and
 /// entries whose Unix file-type bits in the high half of the external attributes mark a symbolic
 /// link.
 /// </summary>
 private static string EntryName(ZipArchiveEntry entry){string name=entry.FullName;if(name.Length==0||name.StartsWith('/')||name.Contains('\\')||name.Contains(':')||name.Split('/').Any(p=>p=="."||p=="..")||name.Contains("//")||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("zip_path");return name;}
 /// <summary>
 /// Enumeration is lazy, so a reparse point only throws when the walk reaches it; VerifyFolder
 /// forces the whole walk up front with ToArray.
 /// </summary>
 private static IEnumerable<string> Walk(string dir){if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("reparse_directory");foreach(string item in Directory.EnumerateFileSystemEntries(dir)){FileAttributes a=File.GetAttributes(item);if((a&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("reparse_entry");if((a&FileAttributes.Directory)!=0)foreach(string nested in Walk(item))yield return nested;else yield return item;}}
 /// <summary>
 /// Duplicates are found case-insensitively after trimming the trailing slash, so "a" and "a/"
 /// collide. The declared length is added to the total before any bytes are written, and the copy
 /// loop separately counts real bytes, so an entry whose data is longer or shorter than its header
 /// throws. CreateNew makes any file already present at a target fail the extraction.
 /// </summary>
 public static void Extract(string zip,string destination){Directory.CreateDirectory(destination);using ZipArchive archive=ZipFile.OpenRead(zip);HashSet<string> names=new(StringComparer.OrdinalIgnoreCase);long unpacked=0;if(archive.Entries.Count>4096)throw new InvalidDataException("zip_count");foreach(ZipArchiveEntry entry in archive.Entries){string name=EntryName(entry);if(!names.Add(name.TrimEnd('/')))throw new InvalidDataException("zip_duplicate");string target=Path.GetFullPath(Path.Combine(destination,name));if(!target.StartsWith(Path.GetFullPath(destination)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("zip_escape");if(name.EndsWith('/')){Directory.CreateDirectory(target);continue;}unpacked+=entry.Length;if(entry.Length<0||unpacked>UnpackedLimit)throw new InvalidDataException("zip_size");Directory.CreateDirectory(Path.GetDirectoryName(target)!);using Stream input=entry.Open();using FileStream output=new(target,FileMode.CreateNew);byte[] buffer=new byte[65536];long written=0;int n;while((n=input.Read(buffer))>0){written+=n;if(written>entry.Length)throw new InvalidDataException("zip_length");output.Write(buffer,0,n);}if(written!=entry.Length)throw new InvalidDataException("zip_truncated");}}
 /// <summary>
 /// Every file entry must exist on disk with the same length and the same lowercase SHA-256 as the
 /// entry's stream. Afterwards the set of files found on disk, as forward-slash relative paths,
 /// must equal the set of archived names, so an extra file makes the check fail. Directory entries
 /// are skipped on both sides because Walk yields only files.
 /// </summary>
 public static void VerifyFolder(string versionDir,VpnRelease release){string archive=Path.Combine(versionDir,"release.zip");release.CheckFile(archive);string payload=Path.Combine(versionDir,"payload");using ZipArchive zip=ZipFile.OpenRead(archive);string[] files=Walk(payload).ToArray();HashSet<string> archived=new(StringComparer.OrdinalIgnoreCase);long unpacked=0;if(zip.Entries.Count>4096)throw new InvalidDataException("zip_count");foreach(ZipArchiveEntry entry in zip.Entries){string name=EntryName(entry);if(name.EndsWith('/'))continue;if(!archived.Add(name))throw new InvalidDataException("zip_duplicate");unpacked+=entry.Length;if(unpacked>UnpackedLimit)throw new InvalidDataException("zip_size");string target=Path.Combine(payload,name);if(!File.Exists(target)||new FileInfo(target).Length!=entry.Length)throw new InvalidDataException("payload_missing");using Stream input=entry.Open();string digest=Convert.ToHexStringLower(SHA256.HashData(input));if(VpnRelease.Hash(target)!=digest)throw new InvalidDataException("payload_changed");}if(!files.Select(p=>Path.GetRelativePath(payload,p).Replace('\\','/')).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(archived))throw new InvalidDataException("payload_extra");}
 /// <summary>
 /// Writes to a randomly named sibling and then moves it over the target, so readers of active.json
 /// and the receipts see either the old or the complete new text.
 /// </summary>
 private static void Atomic(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,text);File.Move(temp,path,true);}
 /// <summary>
 /// Folder names carry both code and digest, so two builds with the same code never share a folder.
 /// </summary>
 private static string DirectoryFor(string root,VpnRelease release)=>Path.Combine(root,"versions",$"{release.Code}-{release.Sha}");
 /// <summary>
 /// Arguments go through ArgumentList without the shell, so each one is passed as a separate
 /// argument, and the child runs in its own executable's folder.
 /// </summary>
 private static Process Spawn(string exe,IEnumerable<string> args){ProcessStartInfo info=new(exe){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)};foreach(string a in args)info.ArgumentList.Add(a);return Process.Start(info)??throw new IOException("child_start");}
 /// <summary>
 /// The candidate gets 25 s to exit with code 0. A timeout kills it and becomes
 /// candidate_probe_timeout; caller cancellation or any other failure also kills it but rethrows
 /// the original exception.
 /// </summary>
 private static async Task Probe(string folder,VpnRelease release,CancellationToken cancellation=default){cancellation.ThrowIfCancellationRequested();Process child=Spawn(Path.Combine(folder,"payload","NORRORIO.VPN.exe"),new[]{"--update-probe",release.Code.ToString(),release.Version});try{using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(25));try{await child.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException)when(!cancellation.IsCancellationRequested){try{child.Kill();}catch{}throw new TimeoutException("candidate_probe_timeout");}catch{try{child.Kill();}catch{}throw;}if(child.ExitCode!=0)throw new InvalidDataException("candidate_probe");}finally{child.Dispose();}}
 /// <summary>
 /// The receipt path carries a fresh nonce, so a leftover file from an earlier launch cannot
 /// satisfy this one. When a resume gate is wanted, it is written as "waiting" before the child
 /// starts and its path is handed to the caller.
 /// </summary>
 private static async Task<Process> Ready(string folder,string root,VpnRelease release,bool smoke,string mode="normal",Action<string>? resumeGate=null){string nonce=Guid.NewGuid().ToString("N");string receipt=Path.Combine(root,$"ready-{nonce}.json");if(resumeGate!=null){string gatePath=ResumeGatePath(receipt);Atomic(gatePath,"waiting");resumeGate(gatePath);}
   Process child=Spawn(Path.Combine(folder,"payload","NORRORIO.VPN.exe"),new[]{"--update-start",receipt,nonce,smoke?"smoke":mode});
   // Polls 200 times at 100 ms, so about 20 s. The receipt must echo the nonce, code and version,
   // and the child must still be alive one second later. On any failure the child is stopped, and
   // if that cannot be confirmed the original error is replaced by candidate_stop_unconfirmed.
   try{for(int attempt=0;attempt<200;attempt++){if(child.HasExited)throw new InvalidDataException("candidate_exited");if(File.Exists(receipt)){using JsonDocument doc=JsonDocument.Parse(File.ReadAllText(receipt));JsonElement e=doc.RootElement;if(e.GetProperty("nonce").GetString()!=nonce||e.GetProperty("code").GetInt32()!=release.Code||e.GetProperty("version").GetString()!=release.Version)throw new InvalidDataException("readiness_mismatch");await Task.Delay(1000);if(child.HasExited)throw new InvalidDataException("candidate_unhealthy");return child;}await Task.Delay(100);}throw new TimeoutException("readiness_timeout");}catch{bool stopped=StopCandidate(child);child.Dispose();if(!stopped)throw new InvalidOperationException("candidate_stop_unconfirmed");throw;}}
 /// <summary>
 /// Returns false if the child is still running after 5 s or if killing or waiting throws.
 /// </summary>
 private static bool StopCandidate(Process child){try{if(!child.HasExited)child.Kill();return child.WaitForExit(5000);}catch{return false;}}
 /// <summary>
 /// Polls about 30 s for the gate to read "start", then deletes it and returns true. A missing gate
 /// returns false at once, which is what a launcher deleting an uncommitted gate produces; other IO
 /// errors, such as the file being replaced mid-read, are retried.
 /// </summary>
 internal static string ResumeGatePath(string receipt)=>receipt+".resume"; internal static async Task<bool> WaitForResume(string gate){for(int i=0;i<300;i++){try{string text=File.ReadAllText(gate);if(text=="start"){try{File.Delete(gate);}catch{}return true;}}catch(FileNotFoundException){return false;}catch(IOException){}await Task.Delay(100);}return false;}
 /// <summary>
 /// A normal run must use exactly Root. A smoke run must sit under the user's tmp folder and never
 /// on the default root.
 /// </summary>
 private static void CheckRoot(string root,bool smoke){if(!smoke&&!Path.GetFullPath(root).Equals(Path.GetFullPath(Root),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("update_root");if(smoke&&(!Path.GetFullPath(root).StartsWith(Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"tmp"))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||Path.GetFullPath(root).Equals(Path.GetFullPath(DefaultRoot),StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("smoke_root");}
 /// <summary>
 /// Any unreadable or unparsable active.json counts as nothing prepared, as does a code of 101 or
 /// lower.
 /// </summary>
 public static VpnRelease? Prepared(string root){string path=Path.Combine(root,"active.json");try{VpnRelease release=VpnRelease.Parse(File.ReadAllText(path));return release.Code>101?release:null;}catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}catch(Exception ex)when(ex is InvalidDataException or FormatException or JsonException or CryptographicException){return null;}}
 internal static string PreparedLine(VpnRelease release)=>$"Обновление {release.Version} готово. Перезапустите приложение.";
 /// <summary>
 /// The lock file is opened with FileShare.None and kept open until return, so a second Upgrade or
 /// RestartPrepared on the same root fails to open it. In prepare mode an already recorded release
 /// is only re-verified, with no network request.
 /// </summary>
 public static async Task<string> Upgrade(string root,bool smoke,Action<string> status,Func<Task>? beforeSwitch=null,bool resume=false,bool launch=true,Func<bool>? prepareAllowed=null,CancellationToken cancellation=default){CheckRoot(root,smoke);Directory.CreateDirectory(root);using FileStream guard=new(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);cancellation.ThrowIfCancellationRequested();if(!launch){VpnRelease? prepared=Prepared(root);if(prepared!=null){status("Проверяем готовый пакет…");VerifyFolder(DirectoryFor(root,prepared),prepared);return PreparedLine(prepared);}}
  status("Проверяем подписанную версию…");VpnRelease release=await Latest(cancellation);if(release.Code<101)return "Сервер предлагает старую версию. Понижение отклонено.";if(release.Code==101)return "Установлена последняя версия (0.3.70).";
  // The current active text is kept in before so that later steps can detect another writer
  // changing active.json during the download.
  string active=Path.Combine(root,"active.json");string? before=File.Exists(active)?File.ReadAllText(active):null;if(before!=null){VpnRelease current=VpnRelease.Parse(before);VerifyFolder(DirectoryFor(root,current),current);if(current.Code>=release.Code)return $"Более новая или текущая версия уже установлена ({current.Version}).";}
  string stage=Path.Combine(root,"stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
  // The delta path gets Transfer with the package limits. Otherwise the full download reports
  // progress only when the percentage changes and at least 250 ms have passed, except 100%, which
  // is always shown; 12,500,000 of 50,000,000 bytes gives 25.
  try{string zip=Path.Combine(stage,"release.zip");if(!await WindowsUpdateDelta.TryPrepare(release,WindowsUpdateDelta.CachedArchive(AppContext.BaseDirectory),zip,async(url,output,limit,token)=>{await Transfer(url,output,limit,false,token);},status,cancellation)){status($"Скачиваем {release.Version} · 0%");using FileStream output=new(zip,FileMode.CreateNew,FileAccess.Write,FileShare.None);long last=Stopwatch.GetTimestamp();int lastPercent=0;await Transfer(release.Url,output,release.Size,false,cancellation,count=>{int percent=(int)(100L*count/release.Size);if(percent==lastPercent||(percent!=100&&Stopwatch.GetElapsedTime(last)<TimeSpan.FromMilliseconds(250)))return;lastPercent=percent;last=Stopwatch.GetTimestamp();status($"Скачиваем {release.Version} · {percent}%");});}
 // The permission is checked under AutoUpdate.StateLock so it cannot change while the stage is
 // being discarded.
 if(!launch&&prepareAllowed!=null){lock(AutoUpdate.StateLock)if(!prepareAllowed()){Directory.Delete(stage,true);return "Автообновление выключено; загрузка отменена.";}}
 // Root, versions and stage are checked for reparse points just before the move. If the target
 // folder already exists it is verified instead, and the unused stage is removed by the finally
 // block.
 cancellation.ThrowIfCancellationRequested();status("Проверяем целостность пакета…");release.CheckFile(zip);status("Готовим новую версию…");File.WriteAllText(Path.Combine(stage,"release.json"),release.Text);Extract(zip,Path.Combine(stage,"payload"));VerifyFolder(stage,release);await Probe(stage,release,cancellation);cancellation.ThrowIfCancellationRequested();string target=DirectoryFor(root,release);Directory.CreateDirectory(Path.GetDirectoryName(target)!);foreach(string p in new[]{root,Path.Combine(root,"versions"),stage})if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("update_reparse");if(Directory.Exists(target))VerifyFolder(target,release);else Directory.Move(stage,target);
 // Prepare mode only records the version: under the state lock it re-checks permission, insists
 // active.json still holds before, saves before as previous.json and marks the new text active and
 // pending.
 if(!launch){lock(AutoUpdate.StateLock){cancellation.ThrowIfCancellationRequested();if(prepareAllowed!=null&&!prepareAllowed())return "Автообновление выключено; подготовленная версия не активирована.";if((File.Exists(active)?File.ReadAllText(active):null)!=before)throw new IOException("active_changed_during_update");if(before!=null)Atomic(Path.Combine(root,"previous.json"),before);Atomic(active,release.Text);string prepared=PreparedLine(release);AutoUpdate.Write(root,"pending",release.Code,prepared);return prepared;}}
     // beforeSwitch runs before the candidate starts, after every check has passed.
     if(beforeSwitch!=null)await beforeSwitch();
     // active.json is rewritten only once the candidate has reported ready. If that bookkeeping
     // fails, the running candidate is killed so no process runs a version that is not recorded as
     // active. Disposing child releases only the handle, not the process.
     status("Запускаем проверенную версию…");using Process child=await Ready(target,root,release,smoke,resume?"resume":"updated");try{if((File.Exists(active)?File.ReadAllText(active):null)!=before)throw new IOException("active_changed_during_update");if(before!=null)Atomic(Path.Combine(root,"previous.json"),before);Atomic(active,release.Text);WriteReceipt(root,release,child,smoke);}catch{try{if(!child.HasExited)child.Kill();}catch{}throw;}return $"Обновление установлено: {release.Version}";
 }finally{try{if(Directory.Exists(stage))Directory.Delete(stage,true);}catch{}}}
 private static void WriteReceipt(string root,VpnRelease release,Process child,bool smoke){Atomic(Path.Combine(root,"last-receipt.json"),JsonSerializer.Serialize(new{version=release.Version,code=release.Code,sha256=release.Sha,pid=child.Id,health="ready",smoke}));}
 /// <summary>
 /// Returns false when no version is recorded. A recorded version that fails verification or the
 /// probe is rolled back before the error is rethrown.
 /// </summary>
 public static async Task<bool> RestartPrepared(string root,bool smoke,Action<string> status,Func<Task<bool>> beforeSwitch){CheckRoot(root,smoke);using FileStream guard=new(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);VpnRelease? release=Prepared(root);if(release is null)return false;string target=DirectoryFor(root,release);
  try{status("Проверяем готовый пакет…");VerifyFolder(target,release);await Probe(target,release);}catch{RejectPrepared(root,release);throw;}
  // beforeSwitch tells whether the new process should resume. Only a non-smoke resume gets a gate,
  // which holds the candidate until the receipt is written.
  bool resume=await beforeSwitch();string? resumeGate=null;Process? child=null;bool receiptWritten=false,committed=false;
  // The gate is set to "start" only after active.json has been confirmed and the receipt written;
  // on failure the receipt is removed and the version rejected.
  try{status("Запускаем новую версию…");child=await Ready(target,root,release,smoke,resume?"resume":"updated",resume&&!smoke?gate=>resumeGate=gate:null);if(File.ReadAllText(Path.Combine(root,"active.json"))!=release.Text)throw new IOException("active_changed_during_update");WriteReceipt(root,release,child,smoke);receiptWritten=true;if(resumeGate!=null)Atomic(resumeGate,"start");committed=true;return true;}
  catch{bool stopped=child==null||StopCandidate(child);if(receiptWritten){try{File.Delete(Path.Combine(root,"last-receipt.json"));}catch{}}RejectPrepared(root,release);if(!stopped)throw new InvalidOperationException("candidate_stop_unconfirmed");throw;}
  finally{child?.Dispose();if(!committed&&resumeGate!=null){try{File.Delete(resumeGate);}catch{}}}}
 /// <summary>
 /// Restores the prior version and records the failure for AutoUpdate.
 /// </summary>
 private static void RejectPrepared(string root,VpnRelease release){Restore(root,release.Text);AutoUpdate.Write(root,"failed",release.Code,$"Версия {release.Version} не запустилась. Сохранена текущая версия.");}
 /// <summary>
 /// Acts only while active.json still holds the failed body, so a later activation is left alone. A
 /// previous.json that parses, differs and verifies becomes active again; otherwise active.json is
 /// moved to failed-active.json, leaving nothing prepared. Every error is swallowed.
 /// </summary>
 private static void Restore(string root,string body){string active=Path.Combine(root,"active.json");try{if(!File.Exists(active)||File.ReadAllText(active)!=body)return;string previous=Path.Combine(root,"previous.json");if(File.Exists(previous)){try{VpnRelease old=VpnRelease.Parse(File.ReadAllText(previous));if(old.Text==body)throw new InvalidDataException("previous_is_active");VerifyFolder(DirectoryFor(root,old),old);Atomic(active,old.Text);try{Atomic(Path.Combine(root,"failed-active.json"),body);}catch{}return;}catch{}}File.Move(active,Path.Combine(root,"failed-active.json"),true);}catch{}}
 /// <summary>
 /// Blocks synchronously on Probe and Ready, and returns true once the recorded version has
 /// reported ready. Any failure restores the earlier state and records a rollback naming the
 /// version, or a fallback phrase if the text cannot be parsed.
 /// </summary>
 public static bool Redirect(bool autostart=false,bool smoke=false){string path=Path.Combine(Root,"active.json");if(!File.Exists(path))return false;string text=File.ReadAllText(path);try{VpnRelease active=VpnRelease.Parse(text);if(active.Code<=101)return false;string folder=DirectoryFor(Root,active);VerifyFolder(folder,active);Probe(folder,active).GetAwaiter().GetResult();using Process child=Ready(folder,Root,active,smoke,autostart?"startup":"normal").GetAwaiter().GetResult();return true;}catch{Restore(Root,text);try{string version;try{version=VpnRelease.Parse(text).Version;}catch{version="из обновления";}AutoUpdate.RolledBack(Root,version);}catch{}return false;}}
 /// <summary>
 /// The nonce must be 32 lowercase hex digits, as Guid "N" produces, and must match the file name.
 /// The file must lie under Root or the user's tmp folder. It is written through Atomic so Ready
 /// never reads it half-written, and it carries fixed code and version literals that Ready compares
 /// against the release it launched.
 /// </summary>
 public static void Acknowledge(string path,string nonce){if(!Regex.IsMatch(nonce,@"\A[0-9a-f]{32}\z")||Path.GetFileName(path)!="ready-"+nonce+".json")throw new InvalidDataException("readiness_path");string full=Path.GetFullPath(path);if(!full.StartsWith(Path.GetFullPath(Root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!full.StartsWith(Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"tmp"))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("readiness_owner");Atomic(full,JsonSerializer.Serialize(new{nonce,code=101,version="0.3.70"}));}
}
