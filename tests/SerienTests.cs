/*
 * Tests recurring series over TCP. Serie saves a 09:00–10:00 appointment with pattern lines.
 * LadeVorkommen asks for the occurrence on one date and returns the answer up to "DONE:" or
 * "ERROR:". The theory checks, for each pattern type, that the pattern comes back and that
 * occurrences fall on the right dates. The other tests check that range queries with TS return
 * only series. They also check that deleted and changed occurrences are reported as exceptions of
 * the series.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CALEXCDOTNETSERVICE4.Tests {
  // Serien, ihre Vorkommen und deren Ausnahmen, über TCP.
  public class SerienTests {
    private static string Serie(Verbindung v, string kalender, string start, params string[] muster) {
      // The pattern lines follow start and end, and DATA_RP_FINIT: is always appended last. The
      // empty id makes Speichere create a new series.
      return v.Speichere(kalender, "", new[] { "DATA_SUBJECT:Serie", "DATA_START:" + start + " 09:00", "DATA_END:" + start + " 10:00" }.Concat(muster).Append("DATA_RP_FINIT:").ToArray());
    }

    private static List<string> LadeVorkommen(Verbindung v, string kalender, string id, string datum) {
      // The series id goes on the start line, and the date and calendar on two following XXX:
      // lines, in that order.
      v.Sende("LOADOCCURENCESTART:" + id, "XXX:" + datum, "XXX:" + kalender);
      return v.ZeilenBis("DONE:", "ERROR:");
    }

    // Jedes Muster: gespeichert, geladen, ein Vorkommen an seinem Tag und keines an einem Tag außerhalb.
    [Theory]
    [InlineData("04.01.2027", "08.01.2027", "14.01.2027", "DATA_RP_INTERVAL:2", "DATA_RP_HASEND:True", "DATA_RP_NUMBEROF:5", "DATA_RP_TYPE:DAILY")]
    [InlineData("04.01.2027", "21.01.2027", "25.01.2027", "DATA_RP_INTERVAL:1", "DATA_RP_DAYSOFTHEWEEK:Monday,Thursday", "DATA_RP_HASEND:True", "DATA_RP_ENDDATE:21.01.2027 00:00", "DATA_RP_TYPE:WEEKLY")]
    [InlineData("31.01.2027", "28.02.2027", "30.04.2027", "DATA_RP_INTERVAL:1", "DATA_RP_DAYOFMONTH:31", "DATA_RP_HASEND:True", "DATA_RP_NUMBEROF:3", "DATA_RP_TYPE:MONTHLY")]
    [InlineData("29.01.2027", "30.04.2027", "23.04.2027", "DATA_RP_INTERVAL:1", "DATA_RP_DAYOFWEEK:5", "DATA_RP_DAYOFWEEKINDEX:4", "DATA_RP_HASEND:False", "DATA_RP_TYPE:RELMONTHLY")]
    [InlineData("28.02.2027", "29.02.2028", "28.02.2030", "DATA_RP_MONTH:2", "DATA_RP_DAYOFMONTH:29", "DATA_RP_HASEND:True", "DATA_RP_NUMBEROF:3", "DATA_RP_TYPE:YEARLY")]
    [InlineData("25.11.2027", "22.11.2029", "28.11.2030", "DATA_RP_MONTH:11", "DATA_RP_DAYOFWEEK:4", "DATA_RP_DAYOFWEEKINDEX:3", "DATA_RP_HASEND:True", "DATA_RP_ENDDATE:31.12.2029 00:00", "DATA_RP_TYPE:RELYEARLY")]
    public void SerieJedesMusters(string start, string vorkommen, string keinVorkommen, params string[] muster) {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string kalender = v.Kalender(Verbindung.NeuesPostfach());
        string id = Serie(v, kalender, start, muster);
        List<string> zeilen = v.Lade(kalender, id);
        Assert.Contains("DATA_RECURRENCESTATE:TS", zeilen);
        foreach (string zeile in muster) {
          Assert.Contains(zeile, zeilen);
        }
        // A DATA_RP_STARTDATE line is expected exactly for the rows whose series has an end.
        Assert.Equal(muster.Contains("DATA_RP_HASEND:True"), zeilen.Contains("DATA_RP_STARTDATE:" + start + " 09:00"));

        zeilen = LadeVorkommen(v, kalender, id, vorkommen);
        Assert.Equal("DONE:", zeilen.Last());
        // A loaded occurrence reports TSA, while the series itself reports TS.
        Assert.Contains("DATA_RECURRENCESTATE:TSA", zeilen);
        Assert.Contains("DATA_START:" + vorkommen + " 09:00", zeilen);
        Assert.Contains("DATA_END:" + vorkommen + " 10:00", zeilen);
        Assert.StartsWith("ERROR:", LadeVorkommen(v, kalender, id, keinVorkommen).Single());
      }
    }

    [Fact]
    public void NurSerienImZeitraum() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string postfach = Verbindung.NeuesPostfach();
        string kalender = v.Kalender(postfach);
        string id = Serie(v, kalender, "03.05.2027", "DATA_RP_INTERVAL:1", "DATA_RP_HASEND:False", "DATA_RP_TYPE:DAILY");
        v.Speichere(kalender, "", "DATA_SUBJECT:Einzeln", "DATA_START:04.05.2027 09:00", "DATA_END:04.05.2027 10:00");
        foreach (string anfrage in new[] { "GIVETSDATA:20270501,20270531," + kalender, "GIVEV42TSDATA:20270501,20270531," + kalender + "," + postfach }) {
          v.Sende(anfrage);
          List<string> zeilen = v.ZeilenBis("DONE:");
          // Both the daily series and the single appointment on 04.05.2027 lie in May, but only
          // the series' id may appear.
          Assert.Equal(new[] { "DATA_ICALUID:" + id }, zeilen.Where(z => z.StartsWith("DATA_ICALUID:")));
        }
      }
    }

    [Fact]
    public void GeloeschtesUndGeaendertesVorkommen() {
      using (Verbindung v = new Verbindung()) {
        v.Anmelden();
        string kalender = v.Kalender(Verbindung.NeuesPostfach());
        string id = Serie(v, kalender, "04.01.2027", "DATA_RP_INTERVAL:1", "DATA_RP_HASEND:True", "DATA_RP_NUMBEROF:5", "DATA_RP_TYPE:DAILY");
        // Each occurrence gets its own id from LadeVorkommen, which is then used to delete or save
        // it like a single appointment.
        string geloescht = Verbindung.Wert(LadeVorkommen(v, kalender, id, "06.01.2027"), "DATA_ICALUID:");
        string geaendert = Verbindung.Wert(LadeVorkommen(v, kalender, id, "07.01.2027"), "DATA_ICALUID:");
        v.Sende("DELETEAPP:" + geloescht);
        Assert.Equal("OK:", v.Zeile());
        Assert.Equal(geaendert, v.Speichere(kalender, geaendert, "DATA_SUBJECT:Verschoben", "DATA_START:07.01.2027 15:00", "DATA_END:07.01.2027 16:00"));

        List<string> zeilen = v.Lade(kalender, id);
        // The series lists the changed occurrence with its id and original 09:00 start, then the
        // deleted one by its original start, in that order.
        Assert.Equal(new[] { "DATA_EXCEPT_MOD:" + geaendert + "\t07.01.2027 09:00", "DATA_EXCEPT_DEL:06.01.2027 09:00" }, zeilen.Where(z => z.StartsWith("DATA_EXCEPT_")));
        Assert.StartsWith("ERROR:", LadeVorkommen(v, kalender, id, "06.01.2027").Single());
        zeilen = LadeVorkommen(v, kalender, id, "07.01.2027");
        Assert.Equal("Verschoben", Verbindung.Wert(zeilen, "DATA_SUBJECT:"));
        Assert.Equal("07.01.2027 15:00", Verbindung.Wert(zeilen, "DATA_START:"));
        // The untouched occurrence on 08.01 keeps its 09:00 start.
        Assert.Equal("08.01.2027 09:00", Verbindung.Wert(LadeVorkommen(v, kalender, id, "08.01.2027"), "DATA_START:"));
      }
    }
  }
}
