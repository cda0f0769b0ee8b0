/*
 * Wraps two virus scanners behind one static class: Microsoft Defender, driven through its
 * MpCmdRun.exe and PowerShell cmdlets, and ClamAV, which is downloaded into the app's data folder
 * and run from there. Status, history and scans are obtained by running external processes through
 * Cmd and parsing their text or JSON output into dictionaries or Trovato records. Defender status
 * is cached in two static fields for five minutes, and an update clears that cache. For ClamAV,
 * ClamInstalla must run first: it places the binaries and signature database that ClamPronto,
 * ClamAggiorna and ClamScansiona look for under DirClam.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace SeldeZa {
  // ============================================================
  //  MICROSOFT DEFENDER (gia' nel computer, si usa il suo mpcmdrun)
  //  CLAMAV (motore aggiuntivo da scaricare, open source)
  // ============================================================
  public static class Motori {

    // ---------- Microsoft Defender ----------
    static object defStato; static DateTime defQuando;
    /// <summary>
    /// Resolved again on every read. It takes the Platform subfolder that contains MpCmdRun.exe and
    /// whose name sorts last as text. If none exists or the lookup throws, it falls back to the
    /// Program Files copy, and it is null only when that copy is also missing.
    /// </summary>
    public static string MpCmdRun {
      get {
        try {
          string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows Defender\Platform");
          if (Directory.Exists(p)) {
            string v = Directory.GetDirectories(p).Where(x => File.Exists(Path.Combine(x, "MpCmdRun.exe"))).OrderByDescending(x => Path.GetFileName(x)).FirstOrDefault();
            if (v != null) return Path.Combine(v, "MpCmdRun.exe");
          }
        } catch {}
        string g = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? @"C:\Program Files", @"Windows Defender\MpCmdRun.exe");
        return File.Exists(g) ? g : null;
      }
    }

    public static object DefenderStato(bool forza = false) {
      // The cached dictionary is returned while it is less than 5 minutes old, unless forza is
      // set. DefenderAggiorna sets defStato to null, which forces a fresh query on the next call.
      if (!forza && defStato != null && (DateTime.Now - defQuando).TotalMinutes < 5) return defStato;
      string o = Cmd.PowerShell(
        @"try{$s=Get-MpComputerStatus -ErrorAction Stop;$p=Get-MpPreference -ErrorAction SilentlyContinue;" +
        @"[pscustomobject]@{ok=$true;attivo=[bool]$s.AntivirusEnabled;tempoReale=[bool]$s.RealTimeProtectionEnabled;modo=[string]$s.AMRunningMode;" +
        @"firme=[string]$s.AntivirusSignatureVersion;firmeData=$s.AntivirusSignatureLastUpdated.ToString('yyyy-MM-dd HH:mm');firmeEta=[int]$s.AntivirusSignatureAge;" +
        @"motore=[string]$s.AMEngineVersion;piattaforma=[string]$s.AMProductVersion;manomissione=[bool]$s.IsTamperProtected;" +
        @"ultimaRapida=$(if($s.QuickScanEndTime){$s.QuickScanEndTime.ToString('yyyy-MM-dd HH:mm')}else{''});" +
        @"ultimaCompleta=$(if($s.FullScanEndTime){$s.FullScanEndTime.ToString('yyyy-MM-dd HH:mm')}else{''});" +
        @"cloud=$(if($p){[int]$p.MAPSReporting}else{-1});rete=$(if($p){[int]$p.EnableNetworkProtection}else{-1});cartelle=$(if($p){[int]$p.EnableControlledFolderAccess}else{-1});pua=$(if($p){[int]$p.PUAProtection}else{-1})}|ConvertTo-Json -Compress}" +
        @"catch{'{""ok"":false,""errore"":'+($_.Exception.Message|ConvertTo-Json)+'}'}", 60000);
      Dictionary<string, object> d = null;
      // A failed PowerShell run or parse leaves d null, so callers always get a dictionary with at
      // least "ok" and "altri".
      try { d = App.Json.Deserialize<Dictionary<string, object>>(EstraiJson(o)); } catch {}
      if (d == null) d = new Dictionary<string, object> { { "ok", false }, { "errore", "Microsoft Defender non risponde" } };
      d["altri"] = AltriAntivirus();
      d["mpcmdrun"] = MpCmdRun != null;
      defStato = d; defQuando = DateTime.Now;
      return d;
    }

    public static string EstraiJson(string o) {
      o = o ?? "";
      // Cuts away anything printed before the first brace or bracket and after the last one. For
      // example, "WARNING x\r\n{"ok":true}\r\n" becomes {"ok":true}. Null input, or input without
      // such a pair, yields "{}".
      int a = o.IndexOfAny(new char[] { '{', '[' }), z = Math.Max(o.LastIndexOf('}'), o.LastIndexOf(']'));
      return (a >= 0 && z > a) ? o.Substring(a, z - a + 1) : "{}";
    }

    public static List<string> AltriAntivirus() {
      var li = new List<string>();
      try {
        // Queries the Windows Security Center WMI namespace and keeps product names that do not
        // contain "Defender". Any WMI failure yields an empty list.
        using (var s = new System.Management.ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntivirusProduct")) {
          foreach (var x in s.Get()) { var n = Convert.ToString(x["displayName"]); if (!string.IsNullOrEmpty(n) && n.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0) li.Add(n); }
        }
      } catch {}
      return li;
    }

    // Defender e' utilizzabile solo se non e' stato spento in favore di un altro antivirus
    public static bool DefenderUsabile() {
      var st = DefenderStato(false) as Dictionary<string, object>;
      // Also requires Defender's running mode to contain "Normal", so a passive or disabled
      // Defender reports false even when MpCmdRun.exe exists.
      return MpCmdRun != null && st != null && new Req(st).B("ok") && new Req(st).S("modo", "").IndexOf("Normal", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // tipoScan = 3 personalizzata (usa percorsi), 2 completa, 1 rapida; -DisableRemediation = prima solo elenca
    public static List<Trovato> DefenderScansiona(IEnumerable<string> percorsi, Lavoro l = null, int tipo = 3) {
      var li = new List<Trovato>(); string mp = MpCmdRun; if (mp == null) return li;
      // For quick and full scans, percorsi is ignored and a single null entry makes the loop run
      // exactly once without a path.
      var lista = tipo == 3 ? percorsi.ToList() : new List<string> { null };
      foreach (var p in lista) {
        // Cancellation is checked only between paths; a running MpCmdRun call is not interrupted
        // here.
        if (l != null && l.Annulla) break;
        if (l != null && p != null) l.Msg = "Microsoft Defender controlla: " + p;
        // A trailing backslash is trimmed and then re-added doubled. For example, C:\Temp\ is
        // passed as "C:\Temp\\". Without the doubling, the last backslash would escape the closing
        // quote when the command line is split.
        string arg = tipo == 3 ? "-Scan -ScanType 3 -File \"" + p.TrimEnd('\\') + (p.EndsWith("\\") ? "\\\\" : "") + "\" -DisableRemediation"
                               : "-Scan -ScanType " + tipo + " -DisableRemediation";
        // A full scan gets a 6-hour timeout; custom and quick scans get 1 hour.
        int code; string o = Cmd.Esegui(mp, arg, out code, tipo == 2 ? 6 * 3600000 : 3600000, null, Cmd.Oem);
        li.AddRange(LeggiDefender(o));
      }
      return li;
    }

    static List<Trovato> LeggiDefender(string o) {
      var li = new List<Trovato>(); string nome = null;
      foreach (var riga in Cmd.Righe(o)) {
        // A "Threat :" line sets the current threat name. Every later file or containerfile line
        // is attributed to it until the next Threat line, and file lines seen before any Threat
        // line are ignored.
        var t = Regex.Match(riga, @"^\s*Threat\s*:\s*(.+)$"); if (t.Success) { nome = t.Groups[1].Value.Trim(); continue; }
        var f = Regex.Match(riga, @"^\s*(file|containerfile)\s*:\s*(.+)$", RegexOptions.IgnoreCase);
        if (f.Success && nome != null) {
          string path = f.Groups[2].Value.Trim();
          // For items inside archives, only the part before "->" is kept, so the outer container
          // file is reported.
          int freccia = path.IndexOf("->", StringComparison.Ordinal); if (freccia > 0) path = path.Substring(0, freccia);
          // A path is added only once, compared case-insensitively. If the file can no longer be
          // read, its size is recorded as 0.
          if (!li.Any(x => x.File.Equals(path, StringComparison.OrdinalIgnoreCase))) { long b = 0; try { b = new FileInfo(path).Length; } catch {}
            li.Add(new Trovato { File = path, Minaccia = nome, Motore = "Microsoft Defender", Livello = Gravita(nome), Punti = 100, Motivo = "Riconosciuto dalle firme di Microsoft Defender", Byte_ = b });
          }
        }
      }
      return li;
    }

    // gravita' approssimativa ricavata dal nome della minaccia
    public static string Gravita(string nome) {
      string n = (nome ?? "").ToLowerInvariant();
      // Names marking unwanted programs, adware, hack tools or the EICAR test file count as
      // "medio". For example, "PUA:Win32/Foo" gives "medio" and "Trojan:Win32/Bar" gives "alto".
      if (n.StartsWith("pua:") || n.Contains("pup") || n.StartsWith("adware") || n.Contains("eicar") || n.StartsWith("hacktool") || n.Contains(".pua.")) return "medio";
      return "alto";
    }

    public static string DefenderAggiorna(Lavoro l) {
      string mp = MpCmdRun; if (mp == null) return "Microsoft Defender non presente";
      int code; string o = Cmd.Esegui(mp, "-SignatureUpdate", out code, 900000, l, Cmd.Oem);
      // Clears the status cache so the next DefenderStato call shows the new signature version.
      defStato = null;
      // On failure, only the exit code and the last output line are returned.
      return code == 0 ? "ok" : "codice " + code + ": " + Cmd.Righe(o).LastOrDefault();
    }

    public static object DefenderOffline() {
      if (!App.IsAdmin()) return new { errore = "Serve avviare il programma come amministratore" };
      string o = Cmd.PowerShell("try{Start-MpWDOScan -ErrorAction Stop;'ok'}catch{$_.Exception.Message}", 60000);
      // Success is detected only by the output ending in "ok", which the script prints after
      // Start-MpWDOScan returns without throwing.
      bool ok = o.Trim().EndsWith("ok");
      if (ok) Eventi.Aggiungi("scansione", "Scansione offline di Microsoft Defender avviata", "Il PC si riavvia e controlla il disco prima di Windows (circa 15 minuti).", "info");
      return new { ok, messaggio = o.Trim() };
    }

    public static object DefenderStorico() {
      string o = Cmd.PowerShell(
        @"$t=@{};Get-MpThreat -ErrorAction SilentlyContinue|%{$t[[string]$_.ThreatID]=$_.ThreatName};" +
        @"@(Get-MpThreatDetection -ErrorAction SilentlyContinue|Sort-Object InitialDetectionTime -Descending|Select-Object -First 100|" +
        @"%{[pscustomobject]@{nome=$t[[string]$_.ThreatID];data=$_.InitialDetectionTime.ToString('yyyy-MM-dd HH:mm');file=(($_.Resources|%{$_ -replace '^\w+:_',''}) -join '; ');azione=[int]$_.CleaningActionID;processo=[string]$_.ProcessName}})|ConvertTo-Json -Compress", 90000);
      try {
        // A single detection is serialized as one object rather than an array, so it is wrapped in
        // brackets before being parsed as a list.
        var s = EstraiJson(o); if (s.StartsWith("{")) s = "[" + s + "]";
        var li = App.Json.Deserialize<List<Dictionary<string, object>>>(s) ?? new List<Dictionary<string, object>>();
        // Drops null or empty entries that the parse can produce. Any exception returns an empty
        // voci list rather than an error.
        li.RemoveAll(x => x == null || x.Count == 0);
        return new { voci = li };
      } catch { return new { voci = new object[0] }; }
    }

    // ---------- ClamAV (si scarica una sola volta) ----------
    public static string DirClam { get { return Path.Combine(App.DirDati, "ClamAV"); } }
    public static string DirClamDb { get { return Path.Combine(DirClam, "db"); } }
    /// <summary>
    /// Searches the whole ClamAV folder, because clamscan.exe may sit in a subfolder.
    /// </summary>
    public static string ClamScan { get { return Directory.Exists(DirClam) ? Directory.GetFiles(DirClam, "clamscan.exe", SearchOption.AllDirectories).FirstOrDefault() : null; } }
    /// <summary>
    /// Only derived from clamscan's folder and not checked here; ClamAggiorna tests File.Exists
    /// itself.
    /// </summary>
    public static string FreshClam { get { string c = ClamScan; return c == null ? null : Path.Combine(Path.GetDirectoryName(c), "freshclam.exe"); } }
    /// <summary>
    /// Ready means clamscan.exe exists and the db folder holds at least one .cvd or .cld signature
    /// file.
    /// </summary>
    public static bool ClamPronto { get { return ClamScan != null && Directory.Exists(DirClamDb) && Directory.GetFiles(DirClamDb).Any(f => f.EndsWith(".cvd") || f.EndsWith(".cld")); } }

    public static void ClamInstalla(Lavoro l) {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      l.Msg = "Cerco l'ultima versione di ClamAV…";
      string url;
      using (var w = new WebClient()) {
        w.Headers["User-Agent"] = "SeldeZa/" + App.Versione;
        string info = w.DownloadString(Convert.ToString(Imp.Leggi("urlClamAV") ?? "https://api.github.com/repos/Cisco-Talos/clamav/releases/latest"));
        // Picks the first download URL in the release JSON that ends in win.x64.zip.
        var mt = Regex.Match(info, "\"browser_download_url\"\\s*:\\s*\"([^\"]+win\\.x64\\.zip)\"");
        if (!mt.Success) throw new Exception("Non trovo il pacchetto di ClamAV per Windows");
        url = mt.Groups[1].Value;
      }
      string zip = Path.Combine(App.DirDati, "clamav.zip");
      l.Msg = "Scarico ClamAV (motore aggiuntivo, circa 200 MB)…";
      using (var w = new WebClient()) {
        w.Headers["User-Agent"] = "SeldeZa/" + App.Versione;
        // The download fills progress 0 to 0.45; signature download starts at 0.5.
        w.DownloadProgressChanged += (s, e) => l.Prog = e.ProgressPercentage / 100.0 * 0.45;
        w.DownloadFileTaskAsync(url, zip).Wait();
      }
      l.Msg = "Estraggo…";
      string tmp = Path.Combine(App.DirDati, "clamav-tmp");
      if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
      ZipFile.ExtractToDirectory(zip, tmp); File.Delete(zip);
      string bin = Directory.GetFiles(tmp, "clamscan.exe", SearchOption.AllDirectories).FirstOrDefault();
      if (bin == null) throw new Exception("Pacchetto ClamAV non valido");
      // le firme non si toccano se c'erano gia'
      string db = DirClamDb; string dbKeep = Directory.Exists(db) ? Path.Combine(App.DirDati, "clamav-db-tmp") : null;
      // The db folder lives inside DirClam, so it is moved aside before DirClam is deleted and
      // replaced.
      if (dbKeep != null) { if (Directory.Exists(dbKeep)) Directory.Delete(dbKeep, true); Directory.Move(db, dbKeep); }
      if (Directory.Exists(DirClam)) Directory.Delete(DirClam, true);
      // The folder holding clamscan.exe becomes DirClam itself, so the extracted package's wrapper
      // folders are dropped.
      Directory.Move(Path.GetDirectoryName(bin), DirClam);
      try { Directory.Delete(tmp, true); } catch {}
      // CreateDirectory runs whether or not an old database was restored, so the db folder exists
      // before freshclam writes to it.
      if (dbKeep != null) Directory.Move(dbKeep, db); Directory.CreateDirectory(db);
      l.Msg = "Scarico le firme dei virus di ClamAV (circa 300 MB, la prima volta ci vuole qualche minuto)…"; l.Prog = 0.5;
      string esito = ClamAggiorna(l);
      // Installation counts as failed unless signatures are present afterwards, even when the
      // binaries were placed correctly.
      if (!ClamPronto) throw new Exception("Firme ClamAV non scaricate: " + esito);
      Eventi.Aggiungi("aggiornamento", "Motore ClamAV installato", "Firme scaricate in " + db, "info");
      l.Risultato = new { ok = true };
    }

    // file di configurazione di freshclam nella cartella di ClamAV (cosi' non servono i permessi su C:\)
    static string ScriviConf() {
      string f = Path.Combine(DirClam, "freshclam.conf");
      // Rewritten before every update, so the paths always follow the current DirDati. It is
      // written as UTF-8 without a byte order mark.
      File.WriteAllText(f,
        "DatabaseDirectory \"" + DirClamDb + "\"\r\n" +
        "UpdateLogFile \"" + Path.Combine(DirClam, "freshclam.log") + "\"\r\n" +
        "LogFileMaxSize 2M\r\n" +
        "DatabaseMirror database.clamav.net\r\n" +
        "ConnectTimeout 60\r\nReceiveTimeout 0\r\nChecks 12\r\nBytecode yes\r\n", new UTF8Encoding(false));
      return f;
    }

    public static string ClamAggiorna(Lavoro l) {
      string fc = FreshClam; if (fc == null || !File.Exists(fc)) return "ClamAV non installato";
      Directory.CreateDirectory(DirClamDb); string conf = ScriviConf();
      int code; string o = Cmd.Esegui(fc, "--config-file=\"" + conf + "\" --datadir=\"" + DirClamDb + "\" --stdout", out code, 2400000, l, Encoding.UTF8);
      // Exit codes 0 and 1 both count as success. Otherwise the last two output lines are returned
      // in their original order.
      return (code == 0 || code == 1) ? "ok" : "codice " + code + ": " + string.Join(" ", Cmd.Righe(o).Reverse().Take(2).Reverse().ToArray());
    }

    public static string ClamVersioneFirme() {
      // Reports the newest write time among the signature files, or null when there are none or
      // the folder cannot be read.
      try { var f = Directory.Exists(DirClamDb) ? Directory.GetFiles(DirClamDb).Where(x => x.EndsWith(".cvd") || x.EndsWith(".cld")).Select(x => new FileInfo(x)).OrderByDescending(x => x.LastWriteTime).FirstOrDefault() : null; return f == null ? null : f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"); } catch { return null; }
    }

    public static List<Trovato> ClamScansiona(List<string> files, Lavoro l) {
      var li = new List<Trovato>(); string cs = ClamScan;
      if (cs == null || !ClamPronto || files.Count == 0) return li;
      string lista = Path.Combine(App.DirDati, "clam-lista.txt");
      // Paths are passed through a list file, one per line, rather than on the command line.
      File.WriteAllLines(lista, files, new UTF8Encoding(false));
      if (l != null) l.Msg = "ClamAV carica le firme e controlla " + files.Count + " file…";
      // Files over 100 MB, or scans over 200 MB, are not scanned fully. The whole run has a 4-hour
      // timeout.
      int code; string o = Cmd.Esegui(cs, "--database=\"" + DirClamDb + "\" --file-list=\"" + lista + "\" --infected --no-summary --max-filesize=100M --max-scansize=200M", out code, 4 * 3600000, l, Encoding.UTF8);
      foreach (var riga in Cmd.Righe(o)) {
        // The lazy match stops at the first colon followed by whitespace. For example,
        // "C:\a\b.exe: Eicar-Signature FOUND" splits after b.exe, because the colon in "C:" is
        // followed by a backslash.
        var m = Regex.Match(riga, @"^(.+?):\s+(.+)\s+FOUND$"); if (!m.Success) continue;
        long b = 0; try { b = new FileInfo(m.Groups[1].Value).Length; } catch {}
        // Names containing PUA or Eicar count as "medio"; all others count as "alto".
        li.Add(new Trovato { File = m.Groups[1].Value.Trim(), Minaccia = m.Groups[2].Value.Trim(), Motore = "ClamAV", Livello = m.Groups[2].Value.IndexOf("PUA", StringComparison.OrdinalIgnoreCase) >= 0 || m.Groups[2].Value.IndexOf("Eicar", StringComparison.OrdinalIgnoreCase) >= 0 ? "medio" : "alto", Punti = 100, Motivo = "Riconosciuto dalle firme di ClamAV", Byte_ = b });
      }
      try { File.Delete(lista); } catch {}
      return li;
    }

    public static object ClamRimuovi() {
      // Deletes the binaries and the downloaded signatures together. Any failure is returned as
      // "errore", and no event is logged in that case.
      try { if (Directory.Exists(DirClam)) Directory.Delete(DirClam, true); } catch (Exception ex) { return new { errore = ex.Message }; }
      Eventi.Aggiungi("aggiornamento", "Motore ClamAV rimosso", "Liberato lo spazio su disco", "info");
      return new { ok = true };
    }
  }
}
