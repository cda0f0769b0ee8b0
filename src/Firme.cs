/*
 * Holds the signature database: hashes mapped to threat names, PUP entries, text rules, Windows
 * system file names, and a list of scam domains. Carica loads the JSON file from App.DirFirme and
 * falls back to the embedded Base text when the file is absent or cannot be parsed. It also clears
 * the domain set, so Domini reads domini.txt again on its next access. The lock lk guards loading
 * and the lazily built domain set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace SeldeZa {
  /// <summary>Database delle firme.</summary>
  public static class Firme {
    public static string FileFirme { get { return Path.Combine(App.DirFirme, "mibevo.json"); } }
    public static string FileDomini { get { return Path.Combine(App.DirFirme, "domini.txt"); } }

    /// <summary>
    /// Base is the minimal built-in database used when the file cannot be used.
    /// </summary>
    const string Base =
 "{\"versione\":\"2026.10.18.0\",\"data\":\"2026-10-18\",\r\n" +
 "\"hash\":{\"275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f\":\"EICAR-Test-File (file di prova, innocuo)\"},\r\n" +
 "\"nomiSistema\":[\"svchost.exe\",\"csrss.exe\",\"lsass.exe\",\"winlogon.exe\",\"services.exe\",\"smss.exe\",\"explorer.exe\",\"wininit.exe\",\"spoolsv.exe\",\"taskhostw.exe\",\"dwm.exe\",\"conhost.exe\",\"rundll32.exe\",\"lsm.exe\",\"ctfmon.exe\",\"sihost.exe\"],\r\n" +
 "\"pup\":[],\"regole\":[]}";

    public static string Versione = "0"; public static string Data = "";
    public static Dictionary<string, string> Hash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public static List<Dictionary<string, object>> Pup = new List<Dictionary<string, object>>();
    public static List<Dictionary<string, object>> Regole = new List<Dictionary<string, object>>();
    public static HashSet<string> NomiSistema = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public static string DominiVersione = "0";
    static HashSet<string> domini;
    public static int DominiConteggio;
    static readonly object lk = new object();

    public static void Carica() {
      lock (lk) {
        string testo = null;
        try { if (File.Exists(FileFirme)) testo = File.ReadAllText(FileFirme, Encoding.UTF8); } catch { }
        if (!CaricaTesto(testo)) CaricaTesto(Base);
        // The domain list version comes from a companion ".ver" file and is "0" when that file is
        // absent. A read error keeps the previous value.
        try { string f = FileDomini + ".ver"; DominiVersione = File.Exists(f) ? File.ReadAllText(f).Trim() : "0"; } catch { }
        domini = null; // ricarica pigra al primo uso
      }
    }

    /// <summary>
    /// Blank text returns false without logging. A parse error is logged and returns false, so
    /// Carica can fall back to Base.
    /// </summary>
    static bool CaricaTesto(string testo) {
      if (string.IsNullOrWhiteSpace(testo)) return false;
      try {
        var d = App.Json.Deserialize<Dictionary<string, object>>(testo);
        var r = new Req(d);
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        object hobj;
        // Keys are trimmed and values converted to strings. Keys that become equal after trimming
        // keep the last value.
        if (d.TryGetValue("hash", out hobj) && hobj is Dictionary<string, object> impronte)
          foreach (var p in impronte) h[p.Key.Trim()] = Convert.ToString(p.Value);
        // Il file di prova EICAR è sempre "infetto", anche senza firme scaricate
        h["275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f"] = "EICAR-Test-File (file di prova, innocuo)";
        // New collections replace the old ones, so any code still holding a reference keeps the
        // previous contents.
        Hash = h; Pup = Lista(d, "pup"); Regole = Lista(d, "regole");
        NomiSistema = new HashSet<string>(r.L("nomiSistema"), StringComparer.OrdinalIgnoreCase);
        Versione = r.S("versione", "0"); Data = r.S("data", "");
        return true;
      } catch (Exception e) { App.Log("Firme: " + e.Message); return false; }
    }

    static List<Dictionary<string, object>> Lista(Dictionary<string, object> d, string k) {
      var l = new List<Dictionary<string, object>>();
      object o;
      // A missing key or a non-list value gives an empty list, and entries that are not objects
      // are skipped.
      if (d.TryGetValue(k, out o) && o is System.Collections.IEnumerable e) foreach (var i in e) if (i is Dictionary<string, object> voce) l.Add(voce);
      return l;
    }

    /// <summary>Elenco dei siti di truffa (nomi di dominio, senza http/www).</summary>
    public static HashSet<string> Domini {
      get {
        lock (lk) {
          // The set is built once and reused until Carica sets it back to null.
          if (domini != null) return domini;
          var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          try {
            if (File.Exists(FileDomini))
              foreach (string r in File.ReadLines(FileDomini)) { string x = r.Trim(); if (x.Length > 3 && x[0] != '#') h.Add(x); }
          } catch (Exception e) { App.Log("Domini: " + e.Message); }
          // After a read error, the lines read so far are still kept and counted.
          DominiConteggio = h.Count; domini = h;
          return h;
        }
      }
    }

    /// <summary>True se il sito (o il dominio di cui è sottodominio) è segnalato come pericoloso.</summary>
    public static bool DominioPericoloso(string host) {
      if (string.IsNullOrEmpty(host)) return false;
      host = host.Trim().TrimEnd('.').ToLowerInvariant();
      if (host.StartsWith("www.")) host = host.Substring(4);
      var lista = Domini;
      string h = host;
      while (true) {
        if (lista.Contains(h) || lista.Contains("www." + h)) return true;
        int dot = h.IndexOf('.');
        if (dot < 0 || h.IndexOf('.', dot + 1) < 0) return false; // fermati al dominio principale
        h = h.Substring(dot + 1);
      }
    }
  }
}
