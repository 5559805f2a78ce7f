/*
 * Hands out a runtime lease in one of two ways. A plain lease joins a broker through a named pipe.
 * A broker lease holds a mutex whose name carries the session id, so only one broker can hold it
 * in each session. Dispose releases whichever was taken.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace TelroNia {
  public sealed class UseLeaseBusyException:Exception {
    public UseLeaseBusyException():base("Runtime lease busy"){}
  }
  public sealed class UseLease:IDisposable {
    readonly NamedPipeClientStream pipe;
    readonly Mutex broker;
    public UseLease(){pipe=RuntimeLeaseBroker.Join("Start");}
    public UseLease(bool broker){
      if(!broker){pipe=RuntimeLeaseBroker.Join("Start");return;}
      var guard=new Mutex(false,"Local\\"+Name("TelroNia-RuntimeLease-Broker"));
      bool held;
      // WaitOne(0) never blocks. An abandoned mutex still becomes owned by this thread, so it
      // counts as held.
      try{held=guard.WaitOne(0);}catch(AbandonedMutexException){held=true;}
      if(!held){guard.Dispose();throw new UseLeaseBusyException();}
      this.broker=guard;
    }
    public static string Name(string name){
      using(var self=System.Diagnostics.Process.GetCurrentProcess())return name+"-S"+self.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    public static bool IsAvailable(){
      try{using(new UseLease())return true;}catch(UseLeaseBusyException){return false;}
    }
    public void Dispose(){
      if(pipe!=null)pipe.Dispose();
      if(broker!=null){broker.ReleaseMutex();broker.Dispose();}
    }
  }
}
