using System;
using System.Text;
using System.Threading;

namespace CALEXCDOTNETSERVICE4 {
  public class Program {
    #region Start
    // Startet den Dienst auf dem Port aus dem ersten Argument und läuft, bis er beendet wird.
    public static void Main(string[] args) {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      TcpLib.TcpServer server = new TcpLib.TcpServer(new EchoServiceProvider(), int.Parse(args[0]));
      server.Start();
      AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Stop();
      Console.WriteLine("CALEXCDOTNETSERVICE4 listening on port " + args[0]);
      Thread.Sleep(Timeout.Infinite);
    }
    #endregion
  }
}
