/*
 * Drives the service's commands over TCP through the Verbindung helper, with one connection per
 * test. Almost every test logs in with Anmelden and creates a fresh mailbox with NeuesPostfach. It
 * then takes that mailbox's calendar id from Kalender, so counts and lists depend only on what the
 * test itself saved. Answers are read line by line. Multi-line answers end in "DONE:" or "ERROR:",
 * and ZeilenBis returns them including that last line. Besides appointments, the file checks
 * folders, id translation, log rotation and clients that leave halfway through a command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CALEXCDOTNETSERVICE4.Tests {
  // Die Aufgaben des Dienstes mit einzelnen Terminen, über TCP.
  public class DienstTests {
    /// <summary>
    /// A single appointment with every field set. The body is split over DATA_BODY and DATA_BODY2,
    /// with \0 separating its lines. The service must return the two parts joined as one DATA_BODY
    /// line; every other line must come back unchanged.
    /// </summary>
    private static readonly string[] Termin = {
      "DATA_SUBJECT:Besprechung Müller", "DATA_START:21.12.2026 10:00", "DATA_END:21.12.2026 11:30", "DATA_LOCATION:Raum 4",
      "DATA_BODY:Erste Zeile\0Zweite Zeile", "DATA_BODY2:\0Dritte Zeile", "DATA_CATEGORIES:Rot,Blau", "DATA_IMPORTANCE:High",
      "DATA_SENSITIVITY:Private", "DATA_REMINDERMINUTES:30", "DATA_REMINDERSET:True",
      "DATA_NVSCALENDER:kal1", "DATA_NVSCALENDERA:kal2", "DATA_NVSORIGIN:nvs"
    };

    [Fact]
    public void HalloUndExit() {
      using (Verbindung v = new Verbindung()) {
        // Two commands sent together must get two answers, in order. After "exit" the service
        // closes the connection, so Zeile returns null.
        v.Sende("hallo", "hallo");
        Assert.Equal("hallo zurück", v.Zeile());
        Assert.Equal("hallo zurück", v.Zeile());
        v.Sende("exit");
        Assert.Null(v.Zeile());
      }
    }

    [Fact]
    public void AnmeldungMitBenutzerUndPasswort() {
      using (Verbindung v = new Verbindung()) {
        // An empty service URL makes this login fail. The connection stays usable, so Anmelden
        // then succeeds on it.
        v.Sende("EXCHLOGINDATASTART:", "EXCHL_LOGIN:anna", "EXCHL_PASSW:geheim", "EXCHL_SERVICEURL:", "EXCHLOGINDATAEND:");
        Assert.Equal("Error Login to Exchange Service", v.Zeile());
        v.Anmelden();
      }
    }

    [Fact]
    public void Ordner() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string postfach = Verbindung.NeuesPostfach();
        v.Sende("EXC_GIVEFOLDER:" + postfach);
        List<string> zeilen = v.ZeilenBis("DONE:");
        // Each folder line is an id and a name separated by a tab. The final "DONE:" has no tab,
        // so ElementAtOrDefault(1) gives null for it.
        Assert.Equal(new[] { "Calendar", "Birthdays", null }, zeilen.Select(z => z.Split('\t').ElementAtOrDefault(1)));
        Assert.Equal(zeilen[0].Split('\t')[0], v.Kalender(postfach));
        // A mailbox without "@" is answered with an ERROR line.
        v.Sende("EXC_GIVESTDFOLDER:ohne-at");
        Assert.StartsWith("ERROR:", v.Zeile());
      }
    }

    [Fact]
    public void TerminSpeichernUndLaden() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string postfach = Verbindung.NeuesPostfach();
        string kalender = v.Kalender(postfach);
        // An empty id makes Speichere create a new appointment and return its id.
        string id = v.Speichere(kalender, "", Termin);
        List<string> zeilen = v.Lade(kalender, id);
        Assert.Equal("DONE:", zeilen.Last());
        // The answer starts with NEWAPP: and the id as DATA_ICALUID. The fourth line names the
        // parent folder.
        Assert.Equal(new[] { "NEWAPP:", "DATA_ICALUID:" + id }, zeilen.Take(2));
        Assert.Equal("DATA_PARENTFOLDERID:" + kalender, zeilen[3]);
        foreach (string zeile in Termin.Where(z => !z.StartsWith("DATA_BODY"))) {
          Assert.Contains(zeile, zeilen);
        }
        Assert.Contains("DATA_BODY:Erste Zeile\0Zweite Zeile\0Dritte Zeile", zeilen);
        Assert.Contains("DATA_RECURRENCESTATE:", zeilen);

        // Saving under the existing id returns that id again. Fields that are not sent, such as
        // location and DATA_NVSCALENDER, must keep their stored values.
        Assert.Equal(id, v.Speichere(kalender, id, "DATA_SUBJECT:Neu", "DATA_SENSITIVITY:Normal", "DATA_CATEGORIES:Gelb"));
        v.Sende("LOADAPPV42START:" + id, "FOLDER:" + postfach + "," + kalender);
        zeilen = v.ZeilenBis("DONE:", "ERROR:");
        Assert.Equal("Neu", Verbindung.Wert(zeilen, "DATA_SUBJECT:"));
        Assert.Equal("Normal", Verbindung.Wert(zeilen, "DATA_SENSITIVITY:"));
        Assert.Equal("Gelb", Verbindung.Wert(zeilen, "DATA_CATEGORIES:"));
        Assert.Equal("Raum 4", Verbindung.Wert(zeilen, "DATA_LOCATION:"));
        Assert.Equal("kal1", Verbindung.Wert(zeilen, "DATA_NVSCALENDER:"));

        // An unknown id gives a single ERROR line instead of a field list.
        Assert.StartsWith("ERROR:", v.Lade(kalender, "unbekannt").Single());

        // SAVEAPPSTART: is answered with "OK: ", with a trailing space, unlike the other OK
        // answers.
        v.Sende("SAVEAPPSTART:");
        Assert.Equal("OK: ", v.Zeile());
        // "hallo" is sent straight after the failing save. Its answer shows that the service reads
        // on in step after the error.
        v.Sende("FOLDER:unbekannt", "DATA_SUBJECT:x", "SAVEAPPEND:", "hallo");
        Assert.StartsWith("ERROR:", v.Zeile());
        Assert.Equal("hallo zurück", v.Zeile());
      }
    }

    // Mehr als 100 Termine, damit FindItems blättert; einer liegt außerhalb des Zeitraums.
    [Fact]
    public void TermineEinesZeitraums() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string postfach = Verbindung.NeuesPostfach();
        string kalender = v.Kalender(postfach);
        // Days cycle through 1 to 9 March 2027: (1 + i % 9) gives, for example, i = 10 →
        // "02.03.2027". All 103 appointments lie inside the queried March range.
        for (int i = 0; i < 103; i++) {
          v.Speichere(kalender, "", "DATA_SUBJECT:T" + i, "DATA_START:0" + (1 + i % 9) + ".03.2027 08:00", "DATA_END:0" + (1 + i % 9) + ".03.2027 09:00");
        }
        // This April appointment lies outside the range, so every expected count is 103 and not
        // 104.
        v.Speichere(kalender, "", "DATA_SUBJECT:April", "DATA_START:02.04.2027 08:00", "DATA_END:02.04.2027 09:00");
        // The NEW and CHA queries take an extra date. With today every appointment just saved
        // counts; with tomorrow none does, hence the two zeros.
        string heute = DateTime.Now.ToString("yyyyMMdd");
        string morgen = DateTime.Now.AddDays(1).ToString("yyyyMMdd");
        string[] anfragen = {
          "GIVEDATA:20270301,20270331," + kalender, "GIVENEWDATA:20270301,20270331," + heute + "," + kalender,
          "GIVECHADATA:20270301,20270331," + heute + "," + kalender, "GIVEV42DATA:20270301,20270331," + kalender + "," + postfach,
          "GIVEV42NEWDATA:20270301,20270331," + heute + "," + kalender + "," + postfach, "GIVEV42CHADATA:20270301,20270331," + heute + "," + kalender + "," + postfach,
          "GIVENEWDATA:20270301,20270331," + morgen + "," + kalender, "GIVEV42CHADATA:20270301,20270331," + morgen + "," + kalender + "," + postfach,
          "GIVEIDDATA:20270301,20270331," + kalender, "GIVEIDV42DATA:20270301,20270331," + kalender + "," + postfach
        };
        // Each entry belongs to the query at the same index in anfragen.
        int[] erwartet = { 103, 103, 103, 103, 103, 103, 0, 0, 103, 103 };
        for (int i = 0; i < anfragen.Length; i++) {
          v.Sende(anfragen[i]);
          List<string> zeilen = v.ZeilenBis("DONE:", "ERROR:");
          Assert.Equal("DONE:", zeilen.Last());
          // GIVEID answers are counted by their DATA_ICALUID lines, all others by one NEWAPP line
          // per appointment.
          string zaehlt = anfragen[i].StartsWith("GIVEID") ? "DATA_ICALUID:" : "NEWAPP:";
          Assert.Equal(erwartet[i], zeilen.Count(z => z.StartsWith(zaehlt)));
          // The number of distinct ids must equal the count, so paging through more than 100
          // results returns no appointment twice.
          Assert.Equal(erwartet[i], zeilen.Where(z => z.StartsWith("DATA_ICALUID:")).Distinct().Count());
        }
        v.Sende("GIVEDATA:20270301,20270331,unbekannt");
        Assert.StartsWith("ERROR:FOLDERID:", v.Zeile());
      }
    }

    [Fact]
    public void TerminLoeschen() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string kalender = v.Kalender(Verbindung.NeuesPostfach());
        string id = v.Speichere(kalender, "", "DATA_SUBJECT:Weg", "DATA_START:05.05.2027 08:00", "DATA_END:05.05.2027 09:00");
        // After deletion, a query over May returns nothing but "DONE:". An empty id gives exactly
        // "ERROR: EMPTY".
        v.Sende("DELETEAPP:" + id);
        Assert.Equal("OK:", v.Zeile());
        v.Sende("GIVEDATA:20270501,20270531," + kalender);
        Assert.Equal(new[] { "DONE:" }, v.ZeilenBis("DONE:"));
        v.Sende("DELETEAPP:");
        Assert.Equal("ERROR: EMPTY", v.Zeile());
        v.Sende("DELETEAPP:unbekannt");
        Assert.StartsWith("ERROR:", v.Zeile());
      }
    }

    [Fact]
    public void OutlookIdZurueckUebersetzen() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string postfach = Verbindung.NeuesPostfach();
        string kalender = v.Kalender(postfach);
        string id = v.Speichere(kalender, "", "DATA_SUBJECT:Id", "DATA_START:06.06.2027 08:00", "DATA_END:06.06.2027 09:00");
        // DATA_OUTLOOKID must be uppercase hex. TRANSLATEID with the same mailbox turns it back
        // into the original id, and input that is not hex yields an empty line.
        string outlookId = Verbindung.Wert(v.Lade(kalender, id), "DATA_OUTLOOKID:");
        Assert.Matches("^[0-9A-F]+$", outlookId);
        v.Sende("TRANSLATEID:", "MAIL:" + postfach, "ID:" + outlookId);
        Assert.Equal(id, v.Zeile());
        v.Sende("TRANSLATEID:", "MAIL:" + postfach, "ID:kein-hex");
        Assert.Equal("", v.Zeile());
      }
    }

    [Fact]
    public void LogdateiWirdGedreht() {
      // The trailing "/" is needed because file names are appended to this path directly, both
      // here and by the service.
      string ordner = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
      Directory.CreateDirectory(ordner);
      // Rotation is expected to move this 1,100,000-byte log to CALDOTNETSVC1.TXT and the old
      // CALDOTNETSVC1.TXT to CALDOTNETSVC2.TXT. The new CALDOTNETSVC.TXT then logs the incoming
      // "hallo" as "IN: hallo".
      File.WriteAllBytes(ordner + "CALDOTNETSVC.TXT", new byte[1100000]);
      File.WriteAllText(ordner + "CALDOTNETSVC1.TXT", "alt");
      using (Verbindung v = new Verbindung()) {
        v.Sende("SETLOGFILEINFOS:0,3," + ordner);
        Assert.Equal("OK:", v.Zeile());
        v.Sende("hallo");
        Assert.Equal("hallo zurück", v.Zeile());
      }
      // These files are checked only after the connection has been disposed.
      Assert.Equal(1100000, new FileInfo(ordner + "CALDOTNETSVC1.TXT").Length);
      Assert.Equal("alt", File.ReadAllText(ordner + "CALDOTNETSVC2.TXT"));
      Assert.Contains("IN: hallo", File.ReadAllText(ordner + "CALDOTNETSVC.TXT"));
    }

    // Ein Client, der mitten im Befehl geht, beendet nur seine Verbindung, und kein Thread dreht leer;
    // auch mitten in der Anmeldung als App, deren letzte Antwort an die beendete Verbindung geht.
    [Fact]
    public void ClientGehtMittenImBefehl() {
      using (Verbindung v = new Verbindung()) {
        // The first client leaves during a user/password login, the second during an app login.
        v.Sende("EXCHLOGINDATASTART:", "EXCHL_LOGIN:anna");
      }
      using (Verbindung v = new Verbindung()) {
        v.Sende("EXCHLOGINASAPPSTART:", "EXCHL_APPID:x");
        Thread.Sleep(500);
      }
      // The 300 ms wait lets the service notice both closed connections. Over the next 1000 ms of
      // sleep, this test process may then use at most 600 ms of CPU time; a thread looping on a
      // dead connection would exceed that.
      Thread.Sleep(300);
      TimeSpan vorher = Process.GetCurrentProcess().TotalProcessorTime;
      Thread.Sleep(1000);
      Assert.True(Process.GetCurrentProcess().TotalProcessorTime - vorher < TimeSpan.FromMilliseconds(600));
      // A new connection must still get its answer after the two abandoned ones.
      using (Verbindung v = new Verbindung()) {
        v.Sende("hallo");
        Assert.Equal("hallo zurück", v.Zeile());
      }
    }
  }
}
