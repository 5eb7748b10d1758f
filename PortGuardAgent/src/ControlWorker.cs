/*
 * Runs as a hosted background service that keeps a persisted USB-storage block policy, enforces it
 * through native PnP calls, and connects the host to a remote contract server. ExecuteAsync locks
 * down a private folder, migrates a legacy contract, loads the saved policy, then runs three loops
 * in parallel: a connection supervisor, a 3-second enforcement monitor and a local named-pipe
 * control server. Local pipe commands and server deliveries both end in ExecuteCommandAsync, which
 * shares the _native semaphore with the monitor, so native PnP calls never overlap. The supervisor
 * stores its current token source in _connection so local commands can force a reconnect, and
 * per-command journals in the private folder let a restarted service recognise commands it has
 * already seen.
 */
using System.IO.Pipes;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

internal sealed class ControlWorker(Microsoft.Extensions.Logging.ILogger<ControlWorker> log) : Microsoft.Extensions.Hosting.BackgroundService
{
 /// <summary>
 /// Public files (policy.json, identity.json, agent.json, agent-status.json) live directly under
 /// this ProgramData folder; the contract, deployment file and command journals live in its private
 /// subfolder.
 /// </summary>
 private readonly string _root=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PortGuard");
 private readonly SemaphoreSlim _native=new(1,1);
 /// <summary>
 /// These flags are written by different loops running concurrently. _blocked is the persisted
 /// policy, _enforcementHealthy reflects the last native outcome, and _rotateRequested is set by
 /// the pipe and cleared by the supervisor after a rotation.
 /// </summary>
 private volatile bool _blocked,_rotateRequested,_enforcementHealthy;
 private volatile DiskCapacity _disk;
 private volatile HostResources _host;
 /// <summary>
 /// _contract is null whenever no connection attempt is active. _lastDiscovery starts at MinValue
 /// so the first inventory pass always runs discovery.
 /// </summary>
 private ContractClient _contract;private CancellationTokenSource _connection;private DateTime _lastDiscovery=DateTime.MinValue;
 private string _lastHeartbeat,_lastError,_connectionState="starting";
 private string PrivateRoot=>System.IO.Path.Combine(_root,"private");
 private string PolicyPath=>System.IO.Path.Combine(_root,"policy.json");
 /// <summary>
 /// A blocked host reports "unknown" until a native disable succeeds, because _enforcementHealthy
 /// starts false and any native failure resets it.
 /// </summary>
 private string PolicyName=>!_blocked?"unprotected":!_enforcementHealthy?"unknown":"protected";
 protected override async Task ExecuteAsync(CancellationToken token)
 {
  System.IO.Directory.CreateDirectory(PrivateRoot);
  var acl=new DirectorySecurity();
  // Turning on protection with preserveInheritance false drops every inherited rule, so the two
  // rules added below (SYSTEM and Administrators, inherited by all children) are the only access
  // to the private folder.
  acl.SetAccessRuleProtection(true,false);
  foreach(var identity in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(identity,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  new DirectoryInfo(PrivateRoot).SetAccessControl(acl);
  // A legacy public contract is removed only after it was read and written to the private folder.
  var legacyContract=System.IO.Path.Combine(_root,"contract.json");var privateContract=System.IO.Path.Combine(PrivateRoot,"contract.json");
  if(System.IO.File.Exists(legacyContract)&&!System.IO.File.Exists(privateContract)){DurableJson.Write(privateContract,JsonSerializer.Deserialize<ContractState>(System.IO.File.ReadAllText(legacyContract))??throw new System.IO.InvalidDataException("Invalid existing identity"));System.IO.File.Delete(legacyContract);}
  // A missing policy.json leaves the host unblocked; a malformed one, or one without "Blocked",
  // throws here and ends ExecuteAsync before any loop starts.
  if(System.IO.File.Exists(PolicyPath))_blocked=JsonDocument.Parse(System.IO.File.ReadAllText(PolicyPath)).RootElement.GetProperty("Blocked").GetBoolean();
  // Each loop runs until the service token is cancelled, so this await lasts for the service
  // lifetime.
  await Task.WhenAll(ConnectionSupervisor(token),MonitorAsync(token),PipeAsync(token));
 }
 private async Task PipeAsync(CancellationToken token)
 {
  var security=new PipeSecurity();
  foreach(var identity in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(identity,null),PipeAccessRights.FullControl,AccessControlType.Allow));
  while(!token.IsCancellationRequested)try
  {
   // One server instance is allowed, and it is disposed after each reply, so a client can send
   // exactly one command line per connection.
   using var server=NamedPipeServerStreamAcl.Create("PortGuardAgent.Control.v1",PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,0,0,security);await server.WaitForConnectionAsync(token);
   using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
   // The 30 s deadline guards only the read; when it fires, the service token is not cancelled, so
   // the generic catch logs it and the loop waits for the next client.
   deadline.CancelAfter(TimeSpan.FromSeconds(30));
   using var reader=new StreamReader(server);using var writer=new StreamWriter(server){AutoFlush=true};
   // A client that disconnects without sending a line yields null, which falls through to the
   // "Unsupported command" reply.
   var line=await reader.ReadLineAsync(deadline.Token);var command=line?.Trim();
   if(command=="rotate-token")
   {
    // The rotation runs once the connection has been re-established.
    _rotateRequested=true;_connection?.Cancel();await writer.WriteLineAsync("{\"RotationRequested\":true}");continue;
   }
   // Cancelling the connection makes the supervisor reread agent.json on its next attempt, 15 s
   // later.
   if(command=="reload-config"){_connection?.Cancel();await writer.WriteLineAsync("{\"Reloading\":true}");continue;}
   if(command!="status"&&command!="block"&&command!="allow"){await writer.WriteLineAsync("{\"Error\":\"Unsupported command\"}");continue;}
   // For example, "block" becomes "usb_storage.block/v1", which ExecuteCommandAsync checks against
   // Contract.Commands.
   var outcome=await ExecuteCommandAsync("usb_storage."+command+"/v1",token);
   // Devices and Error come from the command outcome; Devices is null when native execution threw.
   await writer.WriteLineAsync(JsonSerializer.Serialize(new{PolicyEnforced=_blocked,AgentVersion=AgentVersion.Value,InstallationId=_contract?.State.InstallationId,ContractState=_connectionState,Policy=PolicyName,Devices=outcome.Evidence?.Devices,Error=outcome.Error?.Message},DurableJson.Options));
  }
  catch(OperationCanceledException) when(token.IsCancellationRequested){break;}
  catch(Exception exception){log.LogWarning("Local control failed: {Type}",exception.GetType().Name);}
 }
 private async Task MonitorAsync(CancellationToken token)
 {
  while(!token.IsCancellationRequested)
  {
   // DisableAll is reapplied every pass while blocked so that newly attached devices are disabled
   // as well; when unblocked nothing runs and the health flag keeps its last value.
   try{if(_blocked){await NativeAsync("DisableAll",token);_enforcementHealthy=true;}}
   catch(OperationCanceledException) when(token.IsCancellationRequested){break;}
   catch{_enforcementHealthy=false;}
   await Task.Delay(3000,token);
  }
 }
 private async Task<string> NativeAsync(string action,CancellationToken token)
 {
  // The flag is read again once the semaphore is held, so a pass that waited behind an allow
  // command does not disable the devices that command just enabled.
  await _native.WaitAsync(token);try{return _blocked?await Task.Run(()=>PnpController.Execute(action),token):"";}finally{_native.Release();}
 }
 /// <summary>
 /// The identity is created once and kept in the public root. A stored value that is not a
 /// hyphenated GUID throws, so every connection attempt ends in attention_required until the file
 /// is repaired.
 /// </summary>
 private string InstallationId()
 {
  var path=System.IO.Path.Combine(_root,"identity.json");
  if(System.IO.File.Exists(path))
  {
   using var document=JsonDocument.Parse(System.IO.File.ReadAllText(path));
   var value=document.RootElement.GetProperty("InstallationId").GetString();
   return Guid.TryParseExact(value,"D",out _)?value!:throw new System.IO.InvalidDataException("Invalid installation identity; operator recovery required");
  }
  var id=Guid.NewGuid().ToString("D");DurableJson.Write(path,new{InstallationId=id});return id;
 }
 /// <summary>
 /// Writes a snapshot of connection state that other processes can read; it is rewritten on each
 /// state change.
 /// </summary>
 private void PublicStatus()=>DurableJson.Write(System.IO.Path.Combine(_root,"agent-status.json"),new
 {State=_connectionState,InstallationId=_contract?.State.InstallationId,AgentId=_contract?.State.AgentId,ConsoleInstanceId=_contract?.State.ConsoleInstanceId,LastHeartbeatAt=_lastHeartbeat,LastError=_lastError,Policy=PolicyName,AgentVersion=AgentVersion.Value});
 private async Task ConnectionSupervisor(CancellationToken token)
 {
  while(!token.IsCancellationRequested)
  {
   using var linked=CancellationTokenSource.CreateLinkedTokenSource(token);
   try
   {
    // Published before agent.json is read, so reload-config and rotate-token can also interrupt
    // enrollment waits.
    _connection=linked;
    // An invalid agent.json is read again on the next attempt.
    var config=JsonSerializer.Deserialize<ConnectionConfig>(System.IO.File.ReadAllText(System.IO.Path.Combine(_root,"agent.json")))??throw new System.IO.InvalidDataException();
    using var client=new ContractClient(config.ServerUrl,System.IO.Path.Combine(PrivateRoot,"contract.json"),allowInsecureHttp:config.AllowInsecureHttp);
    _contract = client;
    var deployment = System.IO.Path.Combine(PrivateRoot,"portguard-deployment.json");
    // The deployment values seed enrollment. The file is deleted only after enrollment, and any
    // requested rotation, succeed, so a failed attempt retries with the same values.
    if(System.IO.File.Exists(deployment))
    {
     using var deploymentDocument = JsonDocument.Parse(System.IO.File.ReadAllText(deployment));
     var deploymentRoot = deploymentDocument.RootElement;
     client.ProfileToken = deploymentRoot.GetProperty("enrollment_token").GetString()!;
     client.DeploymentConsoleInstanceId = deploymentRoot.GetProperty("console_instance_id").GetString()!;
     client.DeploymentProfileId = deploymentRoot.GetProperty("profile_id").GetString()!;
    }
    // A null result means the enrollment is still pending approval; the loop polls at the server's
    // interval and sends inventory without the optional extensions.
    while(await client.EnsureEnrolledAsync(()=>BuildInventory(false),InstallationId(),linked.Token)==null)
    {
     _connectionState="pending_approval";_lastError=null;PublicStatus();await Task.Delay(TimeSpan.FromSeconds(client.Timing.PollAfterSeconds),linked.Token);
    }
    // A token revoked while the host was offline must rotate before any command polling.
    if(_rotateRequested){await client.RotateAsync(linked.Token);_rotateRequested=false;}
    if(System.IO.File.Exists(deployment))System.IO.File.Delete(deployment);
    _connectionState="enrolled";_lastError=null;PublicStatus();
    // The commands worker updates this captured value after each poll, clamped to 1–300 s: a
    // server value of 0 becomes 1 and 900 becomes 300. RunWorker reads it before every delay.
    var pollAfter=client.Timing.PollAfterSeconds;
    // When one worker throws, RunWorker cancels the shared source so the others stop with
    // cancellation, and the awaited WhenAll rethrows the failing worker's exception into the
    // attention_required handler.
    await Task.WhenAll(
     RunWorker("heartbeat",async()=>{ if((await client.HeartbeatAsync(client.NextSequence(),BuildInventory(true),PolicyName,linked.Token)).Accepted){_lastHeartbeat=Contract.Stamp();_connectionState="online";PublicStatus();}},()=>client.Timing.HeartbeatSeconds,linked),
     RunWorker("commands",async()=>{var poll=await client.PollAsync(linked.Token);pollAfter=Math.Clamp(poll.PollAfterSeconds,1,300);if(poll.Delivery?.Command!=null)await HandleDelivery(client,poll.Delivery,linked.Token);},()=>pollAfter,linked),
     RunWorker("inventory",()=>CollectInventory(linked.Token),()=>60,linked));
   }
   catch(OperationCanceledException) when(token.IsCancellationRequested) {break;}
   catch(OperationCanceledException){}
   catch(Exception exception){_connectionState="attention_required";_lastError=exception is ContractException c?c.Code:exception.GetType().Name;PublicStatus();log.LogWarning("Agent connection requires attention: {Code}",_lastError);}
   finally{linked.Cancel();_contract=null;}
   // Attempts are spaced 15 s apart, both after failures and after a requested reconnect.
   await Task.Delay(TimeSpan.FromSeconds(15),token);
  }
 }
 private async Task RunWorker(string name,Func<Task> operation,Func<int> interval,CancellationTokenSource lifetime)
 {
  while(!lifetime.IsCancellationRequested)
  {
   // The interval is read again each cycle and floored at 1 s. Jitter is at most 10% of it and
   // never more than 5 s: 30 s gives up to 3 s, and 60 s gives up to 5 s, not 6. The delay comes
   // first, so each worker first runs one interval after enrollment.
   var seconds=Math.Max(1,interval());
   var jitter=Random.Shared.NextDouble()*Math.Min(5d,seconds*0.1);
   await Task.Delay(TimeSpan.FromSeconds(seconds+jitter),lifetime.Token);
   try{await operation();}
   catch{lifetime.Cancel();throw;}
  }
 }
 private Inventory BuildInventory(bool withExtras)
 {
  var os=OsTelemetry.Get();
  var accepted=_contract?.LastProtocol?.InventoryExtensions;
  // Disk and host extras are sent only for heartbeats, and only for extensions named in the
  // server's last protocol. OS fields fall back to runtime values when telemetry lacks them.
  return new Inventory{Hostname=Environment.MachineName,AgentVersion=AgentVersion.Value,
   Os=new OsInfo{Name=os.Name??"Windows",Version=os.Version??Environment.OSVersion.Version.ToString(),Architecture=Contract.Architecture(os.Arch),Build=os.Build>0?os.Build.ToString():null,Edition=string.IsNullOrWhiteSpace(os.Edition)?null:os.Edition},
   Capabilities=Contract.Capabilities.ToList(),DiskCapacity=withExtras&&accepted?.Contains("disk_capacity/v1")==true?_disk:null,HostResources=withExtras&&accepted?.Contains("host_resources/v1")==true?_host:null};
 }
 private async Task CollectInventory(CancellationToken token)
 {
  // Discovery is refreshed at most once every five minutes; _lastDiscovery survives reconnects
  // because it is a field.
  if(_contract!=null&&DateTime.UtcNow-_lastDiscovery>TimeSpan.FromMinutes(5))
  {await _contract.DiscoverAsync(token);_lastDiscovery=DateTime.UtcNow;}
  var accepted=_contract?.LastProtocol?.InventoryExtensions;
  // Independent native collectors do not need to share one worst-case timeout.
  var collectors=new List<Task>();
  if(accepted?.Contains("disk_capacity/v1")==true)collectors.Add(CollectDisk(token));
  if(accepted?.Contains("host_resources/v1")==true)collectors.Add(CollectHost(token));
  // Each collector has its own 20 s deadline, and they run in parallel. A failure in either
  // collector fails this inventory pass only: the collector reports itself unavailable, and the
  // connection with its heartbeats and command polling goes on.
  if(collectors.Count>0)try{await Task.WhenAll(collectors);}catch when(!token.IsCancellationRequested){}
 }
 private async Task CollectDisk(CancellationToken token)
 {
  // Each collector is a separate PowerShell process whose JSON stdout becomes the new snapshot.
  var psi=PowerShellCollector("disk_capacity_windows.ps1");using var process=Process.Start(psi)??throw new System.InvalidOperationException("Capacity collector unavailable");
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(20));
  // Read both streams concurrently to avoid stdout/stderr pipe deadlock.
  try{
   var stdout=process.StandardOutput.ReadToEndAsync(deadline.Token);var stderr=process.StandardError.ReadToEndAsync(deadline.Token);
   // stderr is read only so the child cannot block on a full pipe; its text is discarded. A
   // non-zero exit code or the 20 s deadline both end in the catch below.
   await process.WaitForExitAsync(deadline.Token);await stderr;if(process.ExitCode!=0)throw new System.IO.InvalidDataException();
   // The snapshot is replaced as a whole, so heartbeats read either the old or the new value.
   _disk=JsonSerializer.Deserialize<DiskCapacity>(await stdout)??throw new System.IO.InvalidDataException();
  }catch{if(!process.HasExited)process.Kill(entireProcessTree:true);_disk=new(){CollectedAt=Contract.Stamp(),Status="unavailable",Volumes=[],Message="Internal disk capacity collection failed or timed out."};throw;}
 }
 private async Task CollectHost(CancellationToken token)
 {
  var psi=PowerShellCollector("host_resources_windows.ps1");using var process=Process.Start(psi)??throw new System.InvalidOperationException("Host resources collector unavailable");
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(20));
  try{
   var stdout=process.StandardOutput.ReadToEndAsync(deadline.Token);var stderr=process.StandardError.ReadToEndAsync(deadline.Token);
   await process.WaitForExitAsync(deadline.Token);await stderr;if(process.ExitCode!=0)throw new System.IO.InvalidDataException();
   var host=JsonSerializer.Deserialize<HostResources>(await stdout)??throw new System.IO.InvalidDataException();
   // Missing CollectedAt is stamped now. Missing Status is derived: "ok" only when both Cpu and
   // Memory were returned, otherwise "unavailable".
   host.CollectedAt=string.IsNullOrWhiteSpace(host.CollectedAt)?Contract.Stamp():host.CollectedAt;
   host.Status=string.IsNullOrWhiteSpace(host.Status)?(host.Cpu!=null&&host.Memory!=null?"ok":"unavailable"):host.Status;_host=host;
  }catch{if(!process.HasExited)process.Kill(entireProcessTree:true);_host=new(){CollectedAt=Contract.Stamp(),Status="unavailable",Message="Host CPU and memory could not be read."};throw;}
 }
 private static ProcessStartInfo PowerShellCollector(string scriptName)
 {
  // The full path to Windows PowerShell is built from the Windows folder rather than found through
  // PATH.
  var psi=new ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
  // ArgumentList quotes each argument separately. Bypass applies to this process only, and the
  // script is loaded from the application directory.
  foreach(var argument in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-File",System.IO.Path.Combine(AppContext.BaseDirectory,scriptName)})psi.ArgumentList.Add(argument);
  return psi;
 }

 private async Task HandleDelivery(ContractClient client,Delivery delivery,CancellationToken token)
 {
  // Both ids must be hyphenated GUIDs; this also keeps the command id safe to use as the journal
  // file name. A bad delivery throws, which restarts the connection with attention_required.
  var command=delivery.Command;if(!Guid.TryParseExact(command.CommandId,"D",out _)||!Guid.TryParseExact(delivery.LeaseId,"D",out _))throw new ContractException("invalid_delivery");
  var journal=System.IO.Path.Combine(PrivateRoot,"commands",command.CommandId+".json");Ledger entry;
  // An existing journal means the command was seen before: a stored result is resent without
  // running again, and a missing result means execution was interrupted, so it is reported as
  // indeterminate.
  if(System.IO.File.Exists(journal))
  {
   entry=JsonSerializer.Deserialize<Ledger>(System.IO.File.ReadAllText(journal))??throw new System.IO.InvalidDataException("Invalid command journal");
   // The same command id arriving with a different type is rejected rather than answered with the
   // other command's result.
   if(entry.Type!=command.Type)throw new ContractException("command_conflict");
   if(entry.Result==null)entry.Result=new(){LeaseId=delivery.LeaseId,State="indeterminate",FinishedAt=Contract.Stamp(),Error=new(){Code="execution_indeterminate",Message="Service restarted during execution; result cannot be confirmed."}};
  }else
  {
   // The journal is written before execution so that a crash mid-run leaves Result null and is
   // detected on redelivery.
   entry=new(){Type=command.Type,StartedAt=Contract.Stamp()};DurableJson.Write(journal,entry);
   // An expired authorization must terminate without native authority or evidence.
   if(!DateTimeOffset.TryParse(command.ExpiresAt,out var expiresAt)||expiresAt<=DateTimeOffset.UtcNow)
    entry.Result=new(){LeaseId=delivery.LeaseId,State="expired",FinishedAt=Contract.Stamp(),Error=new(){Code="command_expired",Message="Expired before execution."}};
   else{
    var outcome=await ExecuteCommandAsync(command.Type,token);
    entry.Result=new(){LeaseId=delivery.LeaseId,State=outcome.State,StartedAt=entry.StartedAt,FinishedAt=Contract.Stamp(),Evidence=outcome.Evidence,Error=outcome.Error};
   }
  }
  // The result is persisted before sending; if sending fails, the next delivery of this id resends
  // the stored result.
  DurableJson.Write(journal,entry);
  await client.SendResultAsync(command.CommandId,entry.Result,token);
 }

 /// <summary>
 /// Unsupported types return without taking the semaphore. Any exception after the lock is held,
 /// including cancellation, becomes a "failed" outcome with no evidence and marks enforcement
 /// unhealthy.
 /// </summary>
 private async Task<(string State,Evidence? Evidence,ErrorBody? Error)> ExecuteCommandAsync(string type,CancellationToken token)
 {
  if(!Contract.Commands.Contains(type))return("unsupported",null,new(){Code="unsupported_command",Message="Unsupported intent."});
  await _native.WaitAsync(token);
  try
  {
   // The before snapshot is kept so that devices vanishing during a block or allow can be
   // reported.
   var statusBefore=await Task.Run(()=>PnpController.Execute("StatusAll"),token);var originalDevices=ParseDevices(statusBefore);
   if(type!=Contract.CmdStatus)
   {
    // The policy is persisted and _blocked set before the native call, so the monitor and a
    // restarted service keep enforcing the intent even if this call fails.
    var blocked=type==Contract.CmdBlock;DurableJson.Write(PolicyPath,new{Blocked=blocked});_blocked=blocked;
    await Task.Run(()=>PnpController.Execute(blocked?"DisableAll":"EnableAll"),token);_enforcementHealthy=true;
   }
   // Verification is intentionally tied to the admitted intent and not a restored policy bit.
   var statusAfter=await Task.Run(()=>PnpController.Execute("StatusAll"),token);var devices=ParseDevices(statusAfter);
   var expected=type==Contract.CmdBlock?"disabled":"enabled";
   // Only block and allow check for vanished devices; a status request reports what it finds.
   if(type!=Contract.CmdStatus)
    foreach(var original in originalDevices)
     if(!devices.Any(a=>a.DeviceId==original.DeviceId))
      devices.Add(new(){DeviceId=original.DeviceId,ObservedState="unknown",Outcome="failed",Message="Device disappeared during verification."});
   // Status verifies any known state; block requires "disabled" and allow requires "enabled". For
   // example, a block where one device reports ProblemCode 22 and another 0 marks the first
   // verified and the second failed.
   foreach(var device in devices)device.Outcome=(type==Contract.CmdStatus?device.ObservedState!="unknown":device.ObservedState==expected)?"verified":"failed";
   var evidence=new Evidence(){Policy=PolicyName,Devices=devices,NativeDetails="Persistent policy and native PnP state checked. Hotplug enforcement uses a periodic scan."};
   // A single failed device fails the whole command, but the evidence is still returned; an empty
   // device list counts as verified.
   if(devices.Any(a=>a.Outcome!="verified"))return("failed",evidence,new(){Code="verification_failed",Message="One or more USB targets did not reach the expected state."});
   return("verified",evidence,null);
  }
  catch(Exception exception){_enforcementHealthy=false;return("failed",null,new(){Code="execution_failed",Message=exception is NativeUsbException native?native.Message:"Native USB operation failed: "+exception.GetType().Name});}
  finally{_native.Release();}
 }

 private static List<DeviceResult> ParseDevices(string json)
 {
  // Native output must be parsed as evidence, never interpolated into contract JSON.
  using var document=JsonDocument.Parse(json);
  if(document.RootElement.ValueKind!=JsonValueKind.Array)throw new System.IO.InvalidDataException("Invalid native evidence");
  return document.RootElement.EnumerateArray().Select(d=>{
    var rawCode=d.GetProperty("ProblemCode");
    // A ProblemCode that is not a number, such as null, becomes -1 and is observed as "unknown".
    var code=rawCode.ValueKind==JsonValueKind.Number?rawCode.GetInt32():-1;
    // A missing InstanceId or ProblemCode property throws, and a null InstanceId throws
    // InvalidDataException; the caller then reports the command as failed. Outcome is provisional
    // and reassigned by the caller.
    return new DeviceResult
    {DeviceId=d.GetProperty("InstanceId").GetString()??throw new System.IO.InvalidDataException(),Outcome="verified",ObservedState=code switch{22=>"disabled",0=>"enabled",_=>"unknown"},NativeCode=code.ToString(System.Globalization.CultureInfo.InvariantCulture)};
  }).ToList();
 }

 /// <summary>
 /// Deserialized from agent.json; insecure HTTP stays off unless the file enables it.
 /// </summary>
 private sealed class ConnectionConfig
 {
  public string ServerUrl {get;set;}="";
  public bool AllowInsecureHttp {get;set;}
 }
 /// <summary>
 /// One journal record per command: Type is checked against redeliveries, StartedAt is written
 /// before execution, and Result stays null until execution finishes.
 /// </summary>
 private sealed class Ledger{public string Type{get;set;}="";public string? StartedAt{get;set;}public ResultBody? Result{get;set;}}
}
