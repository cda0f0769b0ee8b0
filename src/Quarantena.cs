/*
 * Quarantines files by killing any process running them, storing an XOR-scrambled copy as "<id>.q"
 * and deleting the original. A JSON metadata file "<id>.json" with the same id records where the
 * file came from. Elenco, Ripristina, Elimina and Conteggio all work from those JSON files, so a
 * .q file without its JSON is invisible to them. Restoring applies the same XOR copy, which brings
 * back the original bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SeldeZa {
    public static class Quarantena {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool MoveFileEx(string a, string b, int flags);

        const byte Chiave = 0x5A;
        /// <summary>
        /// XORs every byte with Chiave; applying it twice gives back the input, so the same method
        /// both stores and restores. The source is opened allowing others to read, write or delete
        /// it meanwhile.
        /// </summary>
        static void Copia(string da, string a) {
            using (var sa = new FileStream(da, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sb = new FileStream(a, FileMode.Create, FileAccess.Write)) {
                var b = new byte[65536]; int n;
                while ((n = sa.Read(b, 0, b.Length)) > 0) { for (var i = 0; i < n; i++) b[i] ^= Chiave; sb.Write(b, 0, n); }
            }
        }
        /// <summary>
        /// Kills every process whose main module path equals the file; processes whose module
        /// cannot be read throw and are skipped.
        /// </summary>
        static void FermaProcessi(string path) {
            foreach (var p in Process.GetProcesses()) using (p) {
                try {
                    if (p.MainModule != null && string.Equals(p.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(3000); }
                } catch { }
            }
        }

        /// <summary>
        /// Order matters: processes are stopped before the copy, and the original is deleted only
        /// after the copy exists. If deletion fails and scheduling deletion at reboot also fails,
        /// the copy is removed and an error is thrown, so no orphan .q file remains. The id is a
        /// 14-digit timestamp, a dash and six hex characters of a GUID.
        /// </summary>
        public static string Metti(Trovato t) {
            if (!File.Exists(t.File)) throw new Exception("il file non c'è più (forse l'ha già tolto Microsoft Defender)");
            Directory.CreateDirectory(App.DirQuarantena);
            FermaProcessi(t.File);
            var id = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var rinchiuso = Path.Combine(App.DirQuarantena, id + ".q");
            var sha = t.Sha256;
            // Computes the hash only if the finding lacks one; on failure it stays null in the
            // metadata.
            if (string.IsNullOrEmpty(sha)) { try { sha = Impronta.Sha256(t.File); } catch { } }
            Copia(t.File, rinchiuso);
            // The attributes are reset first so a read-only file can still be deleted.
            try { File.SetAttributes(t.File, FileAttributes.Normal); File.Delete(t.File); }
            catch {
                if (!MoveFileEx(t.File, null, 4)) {  // cancellazione alla prossima accensione
                    File.Delete(rinchiuso);
                    throw new Exception("il file è in uso e non posso spostarlo: riavvia il PC e riprova");
                }
            }
            var info = new Dictionary<string, object> {
                { "id", id }, { "originale", t.File }, { "minaccia", t.Minaccia },
                { "motore", t.Motore }, { "livello", t.Livello }, { "motivo", t.Motivo },
                { "sha256", sha }, { "byte_", t.Byte_ }, { "data", DateTime.Now.ToString("yyyy-MM-dd HH:mm") }
            };
            File.WriteAllText(Path.Combine(App.DirQuarantena, id + ".json"), App.Json.Serialize(info), Encoding.UTF8);
            Eventi.Aggiungi("quarantena", "In quarantena: " + Path.GetFileName(t.File), t.Minaccia + " (" + t.Motore + ") · " + t.File, t.Livello == "alto" ? "alto" : "medio");
            return id;
        }
        /// <summary>
        /// Ids begin with a timestamp, so descending name order lists the newest first; unreadable
        /// JSON files are skipped and byte_ sums the recorded sizes.
        /// </summary>
        public static object Elenco() {
            var lista = new List<Dictionary<string, object>>();
            long byte_ = 0;
            try {
                if (Directory.Exists(App.DirQuarantena))
                    foreach (var f in Directory.GetFiles(App.DirQuarantena, "*.json").OrderByDescending(x => x)) {
                        try {
                            var v = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                            lista.Add(v); byte_ += new Req(v).N("byte_");
                        } catch { }
                    }
            } catch { }
            return new { lista, byte_, cartella = App.DirQuarantena };
        }
        /// <summary>
        /// Ids that are not only letters, digits, underscore or dash are skipped without being
        /// counted, which keeps the paths inside the quarantine folder. An existing file at the
        /// original location is kept, and the restored copy becomes "name (ripristinato).ext". Each
        /// id's error message is collected without stopping the rest.
        /// </summary>
        public static object Ripristina(List<string> ids, bool eccezione) {
            var fatti = 0; var errori = new List<string>();
            foreach (var id in ids) {
                try {
                    if (!Regex.IsMatch(id, @"^[\w-]+$")) continue;
                    var f = Path.Combine(App.DirQuarantena, id + ".json");
                    var r = new Req(App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8)));
                    var dove = r.S("originale");
                    Directory.CreateDirectory(Path.GetDirectoryName(dove));
                    var andraA = File.Exists(dove) ? Path.Combine(Path.GetDirectoryName(dove), Path.GetFileNameWithoutExtension(dove) + " (ripristinato)" + Path.GetExtension(dove)) : dove;
                    if (eccezione) {
                        var lista = Imp.Lista("eccezioni");
                        // The hash is preferred; the original path is used only when no hash was
                        // stored.
                        lista.Add(r.S("sha256") != "" ? r.S("sha256") : dove);
                        Imp.Scrivi("eccezioni", lista.Distinct().ToList());
                    }
                    Copia(Path.Combine(App.DirQuarantena, id + ".q"), andraA);
                    File.Delete(Path.Combine(App.DirQuarantena, id + ".q"));
                    File.Delete(f);
                    Eventi.Aggiungi("quarantena", "Ripristinato: " + Path.GetFileName(andraA), andraA + (eccezione ? " · aggiunto alle eccezioni" : ""), "medio");
                    fatti++;
                } catch (Exception e) { errori.Add(e.Message); }
            }
            return new { fatti, errori };
        }
        /// <summary>
        /// Removes both files per valid id; an id counts only when neither delete throws.
        /// </summary>
        public static object Elimina(List<string> ids) {
            var fatti = 0;
            foreach (var id in ids) {
                if (!Regex.IsMatch(id, @"^[\w-]+$")) continue;
                try {
                    File.Delete(Path.Combine(App.DirQuarantena, id + ".q"));
                    File.Delete(Path.Combine(App.DirQuarantena, id + ".json"));
                    fatti++;
                } catch { }
            }
            if (fatti > 0) Eventi.Aggiungi("quarantena", "Eliminati definitivamente " + fatti + " file dalla quarantena", "", "info");
            return new { fatti };
        }
        /// <summary>
        /// Counts metadata files, returning 0 if the folder is missing or cannot be read.
        /// </summary>
        public static int Conteggio() {
            try { return Directory.Exists(App.DirQuarantena) ? Directory.GetFiles(App.DirQuarantena, "*.json").Length : 0; } catch { return 0; }
        }
    }
}
