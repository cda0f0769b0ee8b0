// Sostituto: adb.exe degli strumenti Android e il telefono collegato via USB. Il telefono è descritto in
// telefono.json accanto a adb.exe (modello, Android, patch, Play Protect, app) con i file APK delle app;
// uninstall e "pm disable-user" cambiano la descrizione.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Sostituti
{
    static class Adb
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string File_ = Path.Combine(Dir, "telefono.json");
        static Dictionary<string, object> t;
        static IList App { get { return (IList)t["app"]; } }

        static int Main(string[] a)
        {
            t = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(File_));
            var args = a.ToList();
            if (args[0] == "-s")
            {
                if (args[1] != (string)t["seriale"]) { Console.Error.WriteLine("adb: device '" + args[1] + "' not found"); return 1; }
                args.RemoveRange(0, 2);
            }
            switch (args[0])
            {
                // start-server and kill-server return 0 with no output and start or stop nothing,
                // unlike adb, which manages its server process.
                case "start-server": case "kill-server": return 0;
                case "devices":
                    Console.WriteLine("List of devices attached");
                    Console.WriteLine(t["seriale"] + "\tdevice model:" + ((string)t["modello"]).Replace(' ', '_') + " transport_id:1");
                    return 0;
                case "uninstall":
                    var u = Pacchetto(args[1]);
                    if (u == null || Si(u, "admin")) { Console.WriteLine(u == null ? "Failure [DELETE_FAILED_INTERNAL_ERROR]" : "Failure [DELETE_FAILED_DEVICE_POLICY_MANAGER]"); return 1; }
                    App.Remove(u); Salva(); Console.WriteLine("Success");
                    return 0;
                case "shell":
                    // "comando | grep [-i] 'testo'": il comando, poi i filtri sulle righe
                    var parti = args[1].Split('|');
                    var righe = Comando(Parole(parti[0]));
                    if (righe == null) { Console.WriteLine("/system/bin/sh: " + parti[0].Trim() + ": inaccessible or not found"); return 127; }
                    foreach (var g in parti.Skip(1).Select(Parole))
                        righe = righe.Where(r => r.IndexOf(g.Last(), g.Contains("-i") ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0).ToList();
                    foreach (var r in righe) Console.WriteLine(r);
                    return 0;
            }
            Console.Error.WriteLine("adb: unknown command " + args[0]);
            return 1;
        }

        static List<string> Comando(string[] w)
        {
            var app = App.OfType<Dictionary<string, object>>();
            switch (w[0])
            {
                case "getprop":
                    var prop = new Dictionary<string, string> { { "ro.product.manufacturer", "produttore" }, { "ro.product.model", "modello" }, { "ro.build.version.release", "android" }, { "ro.build.version.security_patch", "patch" } };
                    return new List<string> { prop.ContainsKey(w[1]) ? (string)t[prop[w[1]]] : "" };
                case "settings":
                    string chiave = w[3] == "package_verifier_enable" ? "playProtect" : w[3] == "enabled_accessibility_services" ? "accessibilita" : w[3] == "enabled_notification_listeners" ? "notifiche" : null;
                    if (chiave == "playProtect") return new List<string> { Convert.ToString(t[chiave]) };
                    string c = string.Join(":", app.Where(x => Si(x, chiave)).Select(x => x["pacchetto"] + "/.Servizio"));
                    return new List<string> { c == "" ? "null" : c };
                case "dumpsys":
                    if (w[1] == "device_policy")
                        return new[] { "Current Device Policy Manager state:", "  Enabled Device Admins (User 0, provisioningState: 0):" }
                            .Concat(app.Where(x => Si(x, "admin")).Select(x => "    admin=ComponentInfo{" + x["pacchetto"] + "/" + x["pacchetto"] + ".Amministratore}")).ToList();
                    var p = Pacchetto(w[2]);
                    if (p == null) return new List<string> { "Unable to find package: " + w[2] };
                    return new[] { "Packages:", "  Package [" + w[2] + "]:", "    runtime permissions:" }
                        .Concat(((IEnumerable)(p.ContainsKey("permessi") ? p["permessi"] : new object[0])).Cast<string>().Select(x => "      " + x + ": granted=true")).ToList();
                case "appops":
                    return app.Where(x => Si(x, "installaAltre")).Select(x => (string)x["pacchetto"]).ToList();
                case "pm":
                    // Any "pm list" prints every app with its path and installer whatever options
                    // follow, whereas real pm filters by flags such as -3.
                    if (w[1] == "list")
                        return app.Select(x => "package:" + Apk(x) + "=" + x["pacchetto"] + " installer=" + (x["installer"] ?? "null")).ToList();
                    // Any other pm subcommand disables the package named last on the line, unlike
                    // pm, which acts by its subcommand.
                    var d = Pacchetto(w.Last());
                    if (d == null) return new List<string> { "Error: Unknown package: " + w.Last() };
                    d["disattivata"] = true; Salva();
                    return new List<string> { "Package " + w.Last() + " new state: disabled-user" };
                case "sha256sum":
                    var s = app.FirstOrDefault(x => Apk(x) == w[1]);
                    string f = s == null ? null : Path.Combine(Dir, s["pacchetto"] + ".apk");
                    if (f == null || !File.Exists(f)) return new List<string> { "sha256sum: " + w[1] + ": No such file or directory" };
                    using (var h = SHA256.Create()) return new List<string> { BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant() + "  " + w[1] };
            }
            return null;
        }

        /// <summary>Le parole di un comando della shell; gli apici singoli raggruppano.</summary>
        static string[] Parole(string s) { return Regex.Matches(s, @"'[^']*'|\S+").Cast<Match>().Select(m => m.Value.Trim('\'')).ToArray(); }
        static Dictionary<string, object> Pacchetto(string p) { return App.OfType<Dictionary<string, object>>().FirstOrDefault(x => (string)x["pacchetto"] == p); }
        static string Apk(Dictionary<string, object> x) { return "/data/app/" + x["pacchetto"] + "-1/base.apk"; }
        static bool Si(Dictionary<string, object> x, string k) { return x.ContainsKey(k) && (bool)x[k]; }
        static void Salva() { File.WriteAllText(File_, Json.Serialize(t)); }
    }
}
