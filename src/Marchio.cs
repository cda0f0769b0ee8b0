/*
 * Holds the branding: name, subtitle, colour, site, email and company. These can be overridden by
 * a marchio.json placed next to the executable. Main calls Carica once at the start, and Dati
 * returns the current values as an anonymous object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SeldeZa
{
    public static class Marchio
    {
        public static string Nome = "SeldeZa";
        public static string Sotto = "Antivirus e antimalware";
        public static string Colore = "";
        public static string Sito = "https://www.produttore.example";
        public static string Email = "info@produttore.example";
        public static string Azienda = "MIBEVO";

        public static void Carica()
        {
            try
            {
                string file = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "marchio.json");
                // With no file, every default stays as it is.
                if (!File.Exists(file)) return;
                var d = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
                var r = new Req(d);
                // Empty values keep the default. Colore is the only field assigned without this
                // check.
                if (r.S("nome", "") != "") Nome = r.S("nome", "");
                if (r.S("sottotitolo", "") != "") Sotto = r.S("sottotitolo", "");
                Colore = r.S("colore", "");
                if (r.S("sito", "") != "") Sito = r.S("sito", "");
                if (r.S("email", "") != "") Email = r.S("email", "");
                if (r.S("azienda", "") != "") Azienda = r.S("azienda", "");
            }
            catch (Exception e) { App.Log("Marchio: " + e.Message); }
        }

        public static object Dati()
        {
            return new { nome = Nome, sottotitolo = Sotto, colore = Colore, sito = Sito, email = Email, azienda = Azienda };
        }
    }
}
