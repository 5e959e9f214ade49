using System;

namespace CALEXCDOTNETSERVICE4 {
  // Die Hilfsfunktionen des Dienstes für das Zeilenprotokoll.
  public static class __Global {
    #region Befehle
    // Teilt eine Zeile am ersten ':' in den Befehl (mit ':') und die Info; ohne ':' ist die Info null.
    public static void DecodiereBefehl(string zeile, out string befehl, out string info) {
      int pos = zeile.IndexOf(':');
      if (pos < 0) {
        befehl = zeile;
        info = null;
      } else {
        befehl = zeile.Substring(0, pos + 1);
        info = zeile.Substring(pos + 1);
      }
    }

    // Eintrag nr (ab 1) einer Liste mit Komma; "" wo es ihn nicht gibt.
    public static string ItemListe(string liste, int nr) {
      if (String.IsNullOrEmpty(liste)) {
        return "";
      }
      string[] eintraege = liste.Split(',');
      if (nr < 1 || nr > eintraege.Length) {
        return "";
      }
      return eintraege[nr - 1];
    }
    #endregion
  }

  public class Ausgabe<T> {
  }
}
