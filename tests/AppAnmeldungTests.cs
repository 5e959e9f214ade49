using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CALEXCDOTNETSERVICE4.Tests {
  // Anmeldung als App: der Dienst als eigener Prozess, mit dem Stand-in des Anmeldedienstes als Proxy.
  public class AppAnmeldungTests {
    /// <summary>
    /// Runs the dll from the test's output folder through dotnet. The arguments go through
    /// ArgumentList, so each one stays a single argument even if it contains spaces.
    /// </summary>
    private static ProcessStartInfo Programm(string dll, string arbeitsordner, params string[] argumente) {
      ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = arbeitsordner, UseShellExecute = false };
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
      foreach (string argument in argumente) {
        info.ArgumentList.Add(argument);
      }
      return info;
    }

    /// <summary>
    /// Builds the app login block: a start marker, application id, tenant, secret, EWS URL and user
    /// to impersonate, then an end marker. Only the secret varies, so one login can pass and
    /// another fail.
    /// </summary>
    private static string[] Anmeldung(string geheimnis) {
      return new[] {
        "EXCHLOGINASAPPSTART:", "EXCHL_APPID:11111111-2222-3333-4444-555555555555", "EXCHL_TENANID:contoso.example.org",
        "EXCHL_CLIENTSECRET:" + geheimnis, "EXCHL_SERVICEURL:https://outlook.office365.com/EWS/Exchange.asmx",
        "EXCHL_IMPERSONATEUSERID:bob@example.org", "EXCHLOGINASAPPEND:"
      };
    }

    // Der Anmeldedienst gibt Token für 1 s; dieselbe Anmeldung danach holt ein neues.
    [Fact]
    public void AnmeldungAlsApp() {
      string ordner = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(ordner);
      int proxyPort = Verbindung.FreierPort();
      int dienstPort = Verbindung.FreierPort();
      string zertifikat = Path.Combine(ordner, "signin.pem");
      ProcessStartInfo anmeldeinfo = Programm("SignIn.dll", ordner, proxyPort.ToString(), zertifikat, "1");
      anmeldeinfo.RedirectStandardOutput = true;
      Process anmeldedienst = Process.Start(anmeldeinfo);
      Process dienst = null;
      try {
        // The service must not start before the proxy port accepts connections, or its first token
        // request would find no proxy.
        Verbindung.WarteAufPort(proxyPort);
        ProcessStartInfo info = Programm("CALEXCDOTNETSERVICE4.dll", ordner, dienstPort.ToString());
        info.Environment["HTTPS_PROXY"] = "http://127.0.0.1:" + proxyPort;
        info.Environment["SSL_CERT_FILE"] = zertifikat;
        dienst = Process.Start(info);
        Verbindung.WarteAufPort(dienstPort);
        using (Verbindung v = new Verbindung(dienstPort)) {
          v.Sende(Anmeldung("geheim"));
          Assert.Equal("OK:", v.Zeile());
          v.Sende("EXC_GIVESTDFOLDER:bob@example.org");
          Assert.EndsWith("\tCalendar", v.Zeile());
          Thread.Sleep(1500);
          v.Sende(Anmeldung("geheim"));
          Assert.Equal("OK:", v.Zeile());
          // With an empty secret the login must fail. The following "hallo" shows that the
          // connection still answers after the failure.
          v.Sende(Anmeldung(""));
          Assert.Equal("Error Connect to Exchange Service as APP", v.Zeile());
          v.Sende("hallo");
          Assert.Equal("hallo zurück", v.Zeile());
        }
      } finally {
        dienst?.Kill(true);
        anmeldedienst.Kill(true);
      }
      Assert.Equal(2, Regex.Matches(anmeldedienst.StandardOutput.ReadToEnd(), "Token issued").Count);
    }
  }
}
