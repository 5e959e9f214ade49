/*
 * Test helper that starts the service once per test run, by calling Program.Main on a background
 * thread at a free loopback port, and gives each test its own TCP connection to it. Lines go out
 * and come back as Windows-1252 text ending in CRLF. Received bytes are buffered until a full line
 * is present, so reads must follow the order in which the protocol answers. Task helpers build on
 * this to log in, find a calendar folder, and save or load appointments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALEXCDOTNETSERVICE4.Tests {
  // Der Dienst, wie Program ihn startet (einmal für alle Tests), und die Verbindung eines Clients zu ihm.
  public class Verbindung : IDisposable {
    /// <summary>
    /// The static initializer runs StarteDienst on first use of the class, so every connection
    /// shares this one port.
    /// </summary>
    public static readonly int DienstPort = StarteDienst();
    private readonly TcpClient client;
    /// <summary>
    /// Holds bytes read but not yet returned, which may include the start of following lines.
    /// </summary>
    private readonly List<byte> puffer = new List<byte>();

    static Verbindung() {
      // GetEncoding(1252) only works on .NET Core once this provider is registered.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public Verbindung() : this(DienstPort) {
    }

    public Verbindung(int port) {
      this.client = new TcpClient();
      this.client.Connect(IPAddress.Loopback, port);
      this.client.ReceiveTimeout = 60000;
    }

    #region Dienst
    public static int FreierPort() {
      // Port 0 lets the OS pick a free port. It is released again before the service binds it.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public static void WarteAufPort(int port) {
      // Tries 300 times at 100 ms intervals, about 30 seconds, before giving up.
      for (int versuch = 0; versuch < 300; versuch++) {
        try {
          new TcpClient().Connect(IPAddress.Loopback, port);
          return;
        } catch (SocketException) {
          Thread.Sleep(100);
        }
      }
      throw new TimeoutException("Port " + port + " antwortet nicht.");
    }

    private static int StarteDienst() {
      int port = FreierPort();
      // A background thread keeps the running service from holding the test process open.
      new Thread(() => Program.Main(new string[] { port.ToString() })) { IsBackground = true }.Start();
      WarteAufPort(port);
      return port;
    }
    #endregion

    #region Zeilen
    public void Sende(params string[] zeilen) {
      // For example, Sende("A", "B") writes "A\r\nB\r\n".
      byte[] daten = Encoding.GetEncoding(1252).GetBytes(String.Concat(zeilen.Select(z => z + "\r\n")));
      this.client.GetStream().Write(daten, 0, daten.Length);
    }

    // Die nächste Zeile; null, wenn der Dienst die Verbindung beendet hat.
    public string Zeile() {
      byte[] block = new byte[65536];
      int pos;
      // Each read appends up to 64 KiB until the buffer holds a CRLF.
      while ((pos = this.ZeilenEnde()) < 0) {
        int n = this.client.GetStream().Read(block, 0, block.Length);
        if (n == 0) {
          return null;
        }
        this.puffer.AddRange(block.Take(n));
      }
      string zeile = Encoding.GetEncoding(1252).GetString(this.puffer.Take(pos).ToArray());
      // Drops the line and its CRLF. With "OK:\r\nX" the position is 3, so 5 bytes go and "X"
      // stays.
      this.puffer.RemoveRange(0, pos + 2);
      return zeile;
    }

    // Die Zeilen bis zu der, die mit einem der Enden beginnt, diese eingeschlossen.
    public List<string> ZeilenBis(params string[] enden) {
      List<string> zeilen = new List<string>();
      do {
        // If the service closes the connection, this throws with the lines read so far.
        zeilen.Add(this.Zeile() ?? throw new InvalidOperationException("Verbindung beendet nach: " + String.Join("|", zeilen)));
      } while (!enden.Any(e => zeilen.Last().StartsWith(e)));
      return zeilen;
    }

    private int ZeilenEnde() {
      for (int i = 0; i + 1 < this.puffer.Count; i++) {
        if (this.puffer[i] == '\r' && this.puffer[i + 1] == '\n') {
          return i;
        }
      }
      return -1;
    }
    #endregion

    #region Aufgaben
    public static string NeuesPostfach() {
      return Guid.NewGuid().ToString("N") + "@example.org";
    }

    public void Anmelden() {
      this.Sende("EXCHLOGINDATASTART:", "EXCHL_LOGIN:anna", "EXCHL_PASSW:geheim", "EXCHL_DOMAIN:firma", "EXCHL_SERVICEURL:https://exchange.example.org/EWS/Exchange.asmx", "EXCHLOGINDATAEND:");
      Assert.Equal("OK:", this.Zeile());
    }

    public string Kalender(string postfach) {
      this.Sende("EXC_GIVESTDFOLDER:" + postfach);
      // Returns only the first tab-separated field of the answer.
      return this.Zeile().Split('\t')[0];
    }

    // Speichert einen Termin (neu bei leerer id) und gibt seine ENTRYID.
    public string Speichere(string ordner, string id, params string[] daten) {
      this.Sende("SAVEAPPSTART:" + id);
      // The service must echo the id before the appointment data is sent.
      Assert.Equal("OK: " + id, this.Zeile());
      this.Sende(new[] { "FOLDER:" + ordner }.Concat(daten).Append("SAVEAPPEND:").ToArray());
      string zeile = this.Zeile();
      Assert.StartsWith("ENTRYID:", zeile);
      // 8 is the length of "ENTRYID:".
      return zeile.Substring(8);
    }

    public List<string> Lade(string ordner, string id) {
      this.Sende("LOADAPPSTART:" + id, "FOLDER:" + ordner);
      return this.ZeilenBis("DONE:", "ERROR:");
    }

    public static string Wert(List<string> zeilen, string befehl) {
      // Uses only the first matching line and returns null if none matches.
      return zeilen.FirstOrDefault(z => z.StartsWith(befehl))?.Substring(befehl.Length);
    }
    #endregion

    public void Dispose() {
      // This closes only this client. The service keeps running for the other tests.
      this.client.Dispose();
    }
  }
}
