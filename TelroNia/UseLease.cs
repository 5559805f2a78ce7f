using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TelroNia {
  /// <summary>
  /// Join extracts an embedded executable into a folder named by its SHA-256 hash and connects to a
  /// named pipe, launching that file with --runtime-lease once if no server answers; Run serves the
  /// pipe, granting each role byte to at most one client at a time.
  /// </summary>
  public static class RuntimeLeaseBroker {
    /// <summary>
    /// Tells the client which process owns the server end, so the client can check the server's
    /// executable before sending its role.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe,out uint pid);
    static string Pipe { get { return UseLease.Name("TelroNia-Runtime-v3"); } }
    /// <summary>
    /// Thrown when the pipe server's executable differs from the embedded bytes; Join catches it
    /// and retries.
    /// </summary>
    sealed class PreviousBrokerStillRunning:IOException {}
    static string Hash(byte[] data){
      // Lowercase hex without dashes, so hashes compare as plain strings; a 32-byte digest becomes
      // 64 characters.
      using(var sh=SHA256.Create())return BitConverter.ToString(sh.ComputeHash(data)).Replace("-","").ToLowerInvariant();
    }
    static void NoLinks(string path){
      // Walks from the full path up through each parent until GetDirectoryName returns null at the
      // root, rejecting any existing element marked as a reparse point.
      for(string p=Path.GetFullPath(path);p!=null;p=Path.GetDirectoryName(p))
        if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)
          throw new IOException("Linked runtime lease path");
    }
    internal static NamedPipeClientStream Join(string role){
      byte[] data;
      using(var stream=Assembly.GetEntryAssembly().GetManifestResourceStream("IXDALIX.RuntimeLease")){
        // Accepted sizes run from 1024 to 1048576 bytes inclusive.
        if(stream==null||stream.Length<1024||stream.Length>1048576)throw new IOException("Embedded runtime lease missing");
        using(var copy=new MemoryStream()){stream.CopyTo(copy);data=copy.ToArray();}
      }
      string expected=Hash(data);
      string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IXDALIX","RuntimeLease",expected);
      // The check runs before and after creation, because CreateDirectory may create new path
      // components.
      NoLinks(dir);Directory.CreateDirectory(dir);NoLinks(dir);
      string exe=Path.Combine(dir,"IXDALIX-RuntimeLease.exe");
      // CreateNew fails if the file already exists; that IOException is ignored only when the file
      // is present, and its content is verified next.
      try{using(var w=new FileStream(exe,FileMode.CreateNew,FileAccess.Write,FileShare.None)){w.Write(data,0,data.Length);w.Flush(true);}}
      catch(IOException){if(!File.Exists(exe))throw;}
      NoLinks(exe);
      // The file stays open for reading through the whole loop, so no writer can replace it while
      // it is launched.
      using(var f=new FileStream(exe,FileMode.Open,FileAccess.Read,FileShare.Read)){
        byte[] actual=new byte[f.Length];if(actual.Length!=data.Length||f.Read(actual,0,actual.Length)!=actual.Length||Hash(actual)!=expected)throw new IOException("Runtime lease content mismatch");
        var total=Stopwatch.StartNew();bool launched=false;
        // One 8-second budget covers connecting, launching and waiting out a mismatched broker.
        while(total.ElapsedMilliseconds<8000){
          var pipe=new NamedPipeClientStream(".",Pipe,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification);
          try{
            pipe.Connect(200);uint pid;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out pid))throw new IOException("Lease broker identity missing");
            using(var server=Process.GetProcessById((int)pid)){
              string actualPath=server.MainModule.FileName;NoLinks(actualPath);
              // If the server's file differs, the client drops its connection and polls every 40
              // ms for that process to exit before retrying.
              if(new FileInfo(actualPath).Length!=data.Length||Hash(File.ReadAllBytes(actualPath))!=expected){
                pipe.Dispose();while(total.ElapsedMilliseconds<8000&&!server.WaitForExit(40)){}
                throw new PreviousBrokerStillRunning();
              }
            }
            var activate=Task.Run(async()=>{
              // Role "Start" sends 1 and any other role sends 2; the broker replies 1 only when
              // that role was free.
              await pipe.WriteAsync(new byte[]{role=="Start"?(byte)1:(byte)2},0,1).ConfigureAwait(false);
              var answer=new byte[1];int got=await pipe.ReadAsync(answer,0,1).ConfigureAwait(false);
              return got==1&&answer[0]==1;
            });
            // The 1.5-second limit matches the broker's watchdog; a missing or refused reply ends
            // Join rather than retrying.
            if(Task.WaitAny(new Task[]{activate},1500)<0||!activate.GetAwaiter().GetResult())throw new UseLeaseBusyException();
            // The caller keeps the role for as long as this stream stays open.
            return pipe;
          }catch(PreviousBrokerStillRunning){pipe.Dispose();Thread.Sleep(40);continue;}
          catch(TimeoutException){pipe.Dispose();}
          catch(IOException){
            pipe.Dispose();
            // Before the launch, a failed connection leads to starting the broker; after it, the
            // error is rethrown.
            if(launched)throw;
          }catch{pipe.Dispose();throw;}
          if(!launched){
            var info=new ProcessStartInfo(exe,"--runtime-lease"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=dir};
            // The broker is started at most once per Join; later iterations only retry the
            // connection.
            using(Process.Start(info)){}
            launched=true;
          }
          Thread.Sleep(40);
        }
      }
      throw new UseLeaseBusyException();
    }
    /// <summary>
    /// Returns 0 after a normal shutdown and 1 if any exception escapes.
    /// </summary>
    public static int Run(){
      try{
        using(new UseLease(true)){
          var roles=new System.Collections.Generic.HashSet<byte>();
          var pipes=new System.Collections.Generic.List<NamedPipeServerStream>();
          object sync=new object();bool stop=false;
          // accepted becomes true at the first granted role; emptySince holds the time roles
          // became empty, with 0 meaning not set.
          var boot=Stopwatch.StartNew();bool accepted=false;long emptySince=0;
          var security=new PipeSecurity();
          // Inherited rules are dropped, so only the three rules below apply: local users may
          // read, write and create instances, the current user has full control, and network
          // logons are denied.
          security.SetAccessRuleProtection(true,false);
          security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),PipeAccessRights.ReadData|PipeAccessRights.WriteData|PipeAccessRights.ReadAttributes|PipeAccessRights.WriteAttributes|PipeAccessRights.ReadExtendedAttributes|PipeAccessRights.WriteExtendedAttributes|PipeAccessRights.CreateNewInstance|PipeAccessRights.ReadPermissions,AccessControlType.Allow));
          security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
          security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));
          async Task Serve(NamedPipeServerStream own){
            byte role=0;bool added=false;
            try{
              byte[] command=new byte[1];
              // If no role byte arrives within 1.5 seconds, the timer disposes the stream, which
              // ends the read with an exception that is swallowed below.
              using(var watchdog=new Timer(_=>{try{own.Dispose();}catch{}},null,1500,Timeout.Infinite)){
                int got=await own.ReadAsync(command,0,1).ConfigureAwait(false);
                if(got==1&&(command[0]==1||command[0]==2)){
                  role=command[0];
                  // HashSet.Add returns false for a role that is already held, so a second client
                  // asking for the same role gets the answer 0.
                  lock(sync){added=roles.Add(role);if(added){accepted=true;emptySince=0;}}
                  await own.WriteAsync(new byte[]{(byte)(added?1:0)},0,1).ConfigureAwait(false);
                }
              }
              // The role stays held until the client closes its end, which ends this read.
              if(added){byte[] hold=new byte[1];await own.ReadAsync(hold,0,1).ConfigureAwait(false);}
            }catch{}finally{lock(sync){if(added)roles.Remove(role);pipes.Remove(own);}own.Dispose();}
          }
          async Task Accept(){
            while(!stop){
              NamedPipeServerStream pipe;
              // At most 4 instances can exist; if creation fails because all are in use, it is
              // retried after 50 ms.
              try{pipe=new NamedPipeServerStream(Pipe,PipeDirection.InOut,4,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,16,16,security);}
              catch(IOException){await Task.Delay(50).ConfigureAwait(false);continue;}
              lock(sync)pipes.Add(pipe);
              try{await pipe.WaitForConnectionAsync().ConfigureAwait(false);}catch{lock(sync)pipes.Remove(pipe);pipe.Dispose();continue;}
              if(stop){pipe.Dispose();break;}
              var serving=Task.Run(()=>Serve(pipe));GC.KeepAlive(serving);
            }
          }
          var accepting=Task.Run(Accept);
          // Setting stop and disposing the pending pipes ends WaitForConnectionAsync in Accept;
          // the final wait for Accept is capped at 2 seconds.
          try{
            while(true){
              lock(sync){
                if(!accepted&&boot.ElapsedMilliseconds>=8000)break;
                // For example, if roles empty at 3000 ms, emptySince becomes 3000 and the loop
                // exits after 3500 ms unless a new grant resets it to 0; it also exits if nothing
                // is granted within 8 seconds.
                if(accepted&&roles.Count==0){if(emptySince==0)emptySince=boot.ElapsedMilliseconds;if(boot.ElapsedMilliseconds-emptySince>500)break;}
              }
              Thread.Sleep(50);
            }
          }finally{stop=true;lock(sync){foreach(var p in pipes.ToArray())try{p.Dispose();}catch{}}accepting.Wait(2000);}
          return 0;
        }
      }catch{return 1;}
    }
  }
}
