/*
 * Scores a single file for suspicious traits and returns a Trovato only when the total reaches 30
 * points. Valuta adds points for the file's folder, deceptive names, risky extensions, a failed
 * Authenticode check through Firma.Verifica, hidden plus system attributes, text rules matched
 * against script contents, and the Zone.Identifier stream read by Zona. The rules come from
 * Firme.Regole followed by the built-in RegoleBase. DaControllare is a quick filter by extension
 * over the four public sets. The folder lists are built once when the type loads, lower-cased and
 * ending in a backslash so prefix tests match whole folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
namespace SeldeZa {
  public static class Euristica {
    /// <summary>
    /// The sets compare case-insensitively and hold the leading dot, because that is how
    /// Path.GetExtension returns the extension.
    /// </summary>
    public static readonly HashSet<string> Eseguibili = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".scr", ".pif", ".com", ".cpl", ".sys", ".msi", ".ocx" };
    public static readonly HashSet<string> Script = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk", ".reg", ".jar", ".iso", ".img", ".vhd", ".url" };
    public static readonly HashSet<string> Documenti = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".docm", ".xlsm", ".pptm", ".dotm", ".xlam", ".doc", ".xls", ".rtf", ".pdf", ".one" };
    public static readonly HashSet<string> Archivi = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".zip", ".rar", ".7z", ".cab", ".gz", ".tar" };

    /// <summary>
    /// Decoy extensions are tested against the name with its real extension removed, so
    /// "fattura.pdf.exe" becomes "fattura.pdf", which ends with ".pdf".
    /// </summary>
    static readonly string[] Finte = { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".jpg", ".jpeg", ".png", ".txt", ".mp3", ".mp4", ".avi", ".zip", ".rar", ".gif" };
    static string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
    static string[] Rischio = new[] { Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") }.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.TrimEnd('\\').ToLowerInvariant() + "\\").ToArray();
    static string[] Avvio = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) }.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.TrimEnd('\\').ToLowerInvariant() + "\\").ToArray();

    /// <summary>
    /// Each rule has the same shape as the rules loaded into Firme.Regole: a name that becomes the
    /// reason text, points, whether all strings must appear or just one, the extensions it applies
    /// to, and the strings to search for.
    /// </summary>
    static readonly List<Dictionary<string, object>> RegoleBase = new List<Dictionary<string, object>> {
      R("PowerShell che esegue codice nascosto (Base64)", 45, true, new[] { ".ps1", ".bat", ".cmd", ".lnk", ".vbs", ".js", ".hta" }, "powershell", "-enc"),
      R("Scarica ed esegue codice da internet", 45, false, null, "DownloadString(", "Invoke-Expression(New-Object", "IEX (New-Object", "iex(iwr", "DownloadFile("),
      R("Usa strumenti di Windows per scaricare file (tecnica dei virus)", 40, false, new[] { ".bat", ".cmd", ".ps1", ".vbs", ".js", ".hta", ".lnk" }, "certutil -urlcache", "certutil.exe -urlcache", "bitsadmin /transfer", "mshta http", "regsvr32 /s /n /u /i:http"),
      R("Disattiva l'antivirus di Windows", 60, false, null, "Set-MpPreference -DisableRealtimeMonitoring", "DisableAntiSpyware", "Add-MpPreference -ExclusionPath"),
      R("Cancella le copie di sicurezza di Windows (tipico dei ransomware)", 80, false, null, "vssadmin delete shadows", "vssadmin.exe delete shadows", "wmic shadowcopy delete", "bcdedit /set {default} recoveryenabled no", "wbadmin delete catalog"),
      R("Script che crea oggetti di sistema e scarica file", 35, true, new[] { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta" }, "WScript.Shell", "http"),
      R("Codice offuscato (FromBase64String + esecuzione)", 40, true, null, "FromBase64String", "Invoke-Expression")
    };
    /// <summary>
    /// A null extension list becomes an empty array, which Valuta treats as "applies to every
    /// extension".
    /// </summary>
    static Dictionary<string, object> R(string nome, int punti, bool tutti, string[] est, params string[] testo) {
      return new Dictionary<string, object> { { "nome", nome }, { "punti", punti }, { "tutti", tutti }, { "est", est ?? new string[0] }, { "testo", testo } };
    }

    public static bool DaControllare(string path) {
      string e = Path.GetExtension(path);
      // A path with no extension gives "", which none of the sets contain, so the result is false.
      return Eseguibili.Contains(e) || Script.Contains(e) || Documenti.Contains(e) || Archivi.Contains(e);
    }

    public static Trovato Valuta(string path, string contesto = null) {
      // A missing file and an invalid path both return null, the same result as a clean file.
      FileInfo fi; try { fi = new FileInfo(path); if (!fi.Exists) return null; } catch { return null; }
      string nome = fi.Name, ext = fi.Extension, minuscolo = path.ToLowerInvariant();
      var motivi = new List<string>(); int punti = 0;
      // --- posizione e nome del file ---
      bool inWindows = minuscolo.StartsWith(Win + "\\");     // cartella di Windows
      // The file must be under a risk folder and either sit in a \temp\ segment or lie directly in
      // that folder. With r = "c:\x\appdata\roaming\" (5 parts after the split),
      // "c:\x\appdata\roaming\a.exe" also splits into 5 parts and matches, while a file one level
      // deeper has 6 parts and does not.
      bool aRischio = Rischio.Any(r => minuscolo.StartsWith(r) && (minuscolo.Contains("\\temp\\") || minuscolo.Split('\\').Length <= r.Split('\\').Length)); // temp o radice di AppData
      // The "avvio" context lets a caller flag startup entries that live outside the startup
      // folders.
      bool inAvvio = Avvio.Any(r => minuscolo.StartsWith(r)) || contesto == "avvio";
      bool eseguibile = Eseguibili.Contains(ext), script = Script.Contains(ext);
      string senza = Path.GetFileNameWithoutExtension(nome).ToLowerInvariant();

      if (eseguibile || script) {
        // For "foto.jpg.exe", senza is "foto.jpg". It ends with ".jpg", so the file gains 75
        // points and the message says it looks like a JPG.
        if (Finte.Any(f => senza.EndsWith(f))) { punti += 75; motivi.Add("Doppia estensione: sembra un " + Path.GetExtension(senza).TrimStart('.').ToUpper() + " ma è un programma"); }
        // This catches the right-to-left override character U+202E, or six or more whitespace
        // characters before the final extension, such as "doc      .exe".
        if (nome.Contains("\u202E") || Regex.IsMatch(nome, @"\s{6,}\.\w+$")) { punti += 60; motivi.Add("Nome costruito per nascondere l'estensione vera"); }
      }
      // NomiSistema comes from the loaded database and compares case-insensitively.
      if (eseguibile && Firme.NomiSistema.Contains(nome) && !inWindows) { punti += 70; motivi.Add("Ha il nome di un file di Windows (" + nome + ") ma si trova fuori dalla cartella di Windows"); }
      if (ext.Equals(".scr", StringComparison.OrdinalIgnoreCase) || ext.Equals(".pif", StringComparison.OrdinalIgnoreCase))
        if (!inWindows) { punti += 35; motivi.Add("File " + ext + ": formato usato quasi solo dai virus"); }
      // The signature is checked only for executables outside Windows that are in a risk folder,
      // at startup, or scanned as a process. With only the "processo" context, an invalid
      // signature adds no points.
      if (eseguibile && !inWindows && (aRischio || inAvvio || contesto == "processo")) {
        var fx = Firma.Verifica(path);
        if (!fx.Valida) {
          if (inAvvio) { punti += 30; motivi.Add("Parte con Windows ma non ha una firma digitale valida"); }
          if (aRischio) { punti += 20; motivi.Add("Programma senza firma in una cartella temporanea o di sistema"); }
        }
      }
      try {
        // The file needs both the Hidden and the System attribute. The try block keeps an error
        // reading the attributes from stopping the scan.
        if ((eseguibile || script) && !inWindows && (fi.Attributes & FileAttributes.Hidden) != 0 && (fi.Attributes & FileAttributes.System) != 0) { punti += 20; motivi.Add("File nascosto e marcato come file di sistema"); }
      } catch { }
      // Shortcuts are excluded, because a .lnk file in a startup folder is the normal way programs
      // start with Windows.
      if (script && inAvvio && !ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase)) { punti += 30; motivi.Add("Script che parte da solo con Windows"); }

      // --- contenuto ---
      if ((script || ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase)) && fi.Length < 4 * 1024 * 1024) {
        // The whole file is read, and the 4 MiB limit above bounds that read.
        string testo = LeggiTesto(path, fi.Length);
        // Rules from the database are applied before the built-in ones. Each matching rule adds
        // its own points and reason.
        foreach (var r in Firme.Regole.Concat(RegoleBase)) {
          var reg = new Req(r);
          // A rule that lists extensions is skipped when the file's extension is not in its list.
          var estr = reg.L("est"); if (estr.Count > 0 && !estr.Any(x => x.Equals(ext, StringComparison.OrdinalIgnoreCase))) continue;
          var parole = reg.L("testo"); if (parole.Count == 0) continue;
          bool tutti = reg.B("tutti");
          bool colpita = tutti ? parole.All(w => testo.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                                : parole.Any(w => testo.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
          // A rule without "punti" is worth 30.
          if (colpita) { punti += (int)reg.N("punti", 30); motivi.Add(reg.S("nome", "")); }
        }
      }
      // This targets macro documents, whose extension ends in "m" and is in Documenti, such as
      // .docm or .xlsm. A ZoneId of 3 or higher adds 25 points.
      if (ext.EndsWith("m", StringComparison.OrdinalIgnoreCase) && Documenti.Contains(ext)) {
        var z = Zona(path); if (z.Item1 >= 3) { punti += 25; motivi.Add("Documento con macro scaricato da internet"); }
      }
      // The stream is read again for every file, so macro documents read it twice.
      var zz = Zona(path);
      // The download host is checked against the scam list, including its parent domains.
      if (!string.IsNullOrEmpty(zz.Item2)) { Uri u; if (Uri.TryCreate(zz.Item2, UriKind.Absolute, out u) && Firme.DominioPericoloso(u.Host)) { punti += 60; motivi.Add("Scaricato da un sito segnalato come truffa: " + u.Host); } }

      // Example: an unsigned executable in a startup folder scores 30 and is reported as "basso".
      // If it is also in a temp folder, it scores 50, which is "medio". Punti is capped at 100,
      // while the level and threat text use the uncapped sum.
      if (punti < 30) return null;
      return new Trovato { File = path, Motore = "Euristica", Punti = Math.Min(100, punti),
        Livello = punti >= 70 ? "alto" : punti >= 45 ? "medio" : "basso",
        Minaccia = punti >= 70 ? "Comportamento da malware" : punti >= 45 ? "File sospetto" : "Da controllare",
        Motivo = string.Join(" · ", motivi), Byte_ = fi.Length };
    }

    static string LeggiTesto(string path, long len) {
      try {
        byte[] b = File.ReadAllBytes(path);
        // The bytes are decoded both as ASCII and as UTF-16LE, so strings stored in either
        // encoding can be found, for example inside .lnk files.
        string s1 = System.Text.Encoding.ASCII.GetString(b), s2 = System.Text.Encoding.Unicode.GetString(b);
        return s1 + "\n" + s2;
      } catch { return ""; }
    }
    /// <summary>ZoneId, HostUrl (o ReferrerUrl) del flusso Zone.Identifier.</summary>
    public static Tuple<int, string> Zona(string path) {
      try {
        // With no stream, the result is zone 0 and no URL.
        string s = Ads.Leggi(path, "Zone.Identifier"); if (s == null) return Tuple.Create(0, (string)null);
        // Only a single digit is captured for the zone number.
        var zm = Regex.Match(s, @"ZoneId=(\d)");
        var hm = Regex.Match(s, @"HostUrl=(\S+)");
        var rm = Regex.Match(s, @"ReferrerUrl=(\S+)");
        // HostUrl takes precedence over ReferrerUrl.
        return Tuple.Create(zm.Success ? int.Parse(zm.Groups[1].Value) : 0, hm.Success ? hm.Groups[1].Value : (rm.Success ? rm.Groups[1].Value : null));
      } catch { return Tuple.Create(0, (string)null); }
    }
  }
}
