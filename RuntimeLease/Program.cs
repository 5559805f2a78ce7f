/*
 * Starts the lease broker only when invoked with exactly one --runtime-lease argument.
 */
namespace TelroNia {
  static class RuntimeLeaseProgram {
    static int Main(string[] args){
      // The broker's result becomes the exit code; any other arguments exit with 2.
      return args.Length==1&&args[0]=="--runtime-lease"?RuntimeLeaseBroker.Run():2;
    }
  }
}
