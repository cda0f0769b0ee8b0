// Sostituto: i server in internet che il programma raggiunge (il server degli aggiornamenti MIBEVO,
// l'ultima versione di ClamAV su GitHub, gli strumenti Android di Google), solo su 127.0.0.1.
// Uso: server.exe <porta>. Serve i file di stubs/server, calcolando ogni risposta alla richiesta.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Sostituti
{
    static class Server
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Dir = Path.GetFullPath(Path.Combine(Bin, "..", "server"));

        static int Main(string[] args)
        {
            var h = new HttpListener();
            h.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            h.Start();
            while (true)
            {
                var c = h.GetContext();
                try { Rispondi(c); }
                catch (Exception e) { Invia(c, Encoding.UTF8.GetBytes(e.Message), 500); }
            }
        }

        static void Rispondi(HttpListenerContext c)
        {
            string base_ = "http://" + c.Request.Url.Authority + "/";
            switch (c.Request.Url.AbsolutePath)
            {
                // --- server degli aggiornamenti ---
                case "/manifest.json":
                    byte[] firme = File.ReadAllBytes(Path.Combine(Dir, "mibevo.json"));
                    var f = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(firme));
                    var p = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, "programma.json")));
                    string dom = File.ReadAllText(Path.Combine(Dir, "domini.txt"));
                    Invia(c, Json.Serialize(new
                    {
                        versione = f["versione"], data = f["data"], firme = "mibevo.json", firmeSha256 = Sha(firme),
                        domini = "domini.txt.gz", dominiVersione = Regex.Match(dom, @"^# versione (\S+)").Groups[1].Value, dominiSha256 = Sha(Domini()),
                        programmaVersione = p["programmaVersione"], programmaUrl = p["programmaUrl"]
                    }));
                    return;
                case "/mibevo.json": Invia(c, File.ReadAllBytes(Path.Combine(Dir, "mibevo.json"))); return;
                case "/domini.txt.gz": Invia(c, Domini()); return;
                case "/segnala.php":
                    string corpo;
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
                    var s = Json.Deserialize<Dictionary<string, object>>(corpo);
                    string elenco = Path.Combine(Programma.Dati, "segnalazioni.txt");
                    File.AppendAllText(elenco, Json.Serialize(s) + "\n");
                    Invia(c, Json.Serialize(new { ok = true, numero = File.ReadAllLines(elenco).Length, sha256 = s["sha256"], messaggio = "Ricevuto: " + s["nome"] }));
                    return;

                // --- GitHub: l'ultima versione di ClamAV e il suo pacchetto per Windows ---
                case "/clamav/releases/latest":
                    // The tag name is fixed here and only one asset is listed, whereas GitHub's
                    // latest-release response carries the release's actual tag and lists all of
                    // its assets.
                    Invia(c, Json.Serialize(new { tag_name = "clamav", assets = new[] { new { name = "clamav.win.x64.zip", browser_download_url = base_ + "clamav.win.x64.zip" } } }));
                    return;
                case "/clamav.win.x64.zip":
                    Invia(c, Zip("clamav.win.x64/", new[] { Path.Combine(Bin, "clamscan.exe"), Path.Combine(Bin, "freshclam.exe") }, Path.Combine(Dir, "clamav")));
                    return;

                // --- Google: gli strumenti Android, con la descrizione del telefono che adb sostituisce ---
                case "/platform-tools-latest-windows.zip":
                    // Google's archive holds the real platform tools; this one holds only the
                    // adb.exe beside this program plus the files of the telefono folder.
                    Invia(c, Zip("platform-tools/", new[] { Path.Combine(Bin, "adb.exe") }, Path.Combine(Dir, "telefono")));
                    return;
            }
            Invia(c, Encoding.UTF8.GetBytes("404"), 404);
        }

        /// <summary>L'elenco dei siti truffa compresso con gzip.</summary>
        static byte[] Domini()
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress))
            {
                byte[] b = File.ReadAllBytes(Path.Combine(Dir, "domini.txt"));
                gz.Write(b, 0, b.Length);
            }
            return ms.ToArray();
        }

        /// <summary>Uno zip con i programmi dati e i file della cartella, tutti sotto la cartella radice.</summary>
        static byte[] Zip(string radice, string[] programmi, string cartella)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (var f in programmi.Concat(Directory.GetFiles(cartella)))
                    z.CreateEntryFromFile(f, radice + Path.GetFileName(f));
            return ms.ToArray();
        }

        static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        static void Invia(HttpListenerContext c, string json) { c.Response.ContentType = "application/json"; Invia(c, Encoding.UTF8.GetBytes(json)); }
        static void Invia(HttpListenerContext c, byte[] b, int codice = 200)
        {
            c.Response.StatusCode = codice;
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }
}
