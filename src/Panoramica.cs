/*
 * Gathers the status the overview page shows and builds the list of problems the user should act
 * on, each with an id, severity, text, action label and target page. The overall state is
 * "rischio" when any problem is grave, "attenzione" when all are minor, and "protetto" when the
 * list is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SeldeZa
{
    // Lo stato generale del programma con i problemi da risolvere.
    public static class Panoramica
    {
        public static object Stato()
        {
            // Signatures are loaded only while the version still reads "0", so files already
            // loaded are not reread here.
            if (Firme.Versione == "0") Firme.Carica();
            var d = Motori.DefenderStato(false) as Dictionary<string, object>;
            var m = new Req(d);
            var problemi = new List<Dictionary<string, object>>();
            Action<string, bool, string, string, string> aggiungi = (id, grave, t, azione, pagina) =>
                problemi.Add(new Dictionary<string, object> { { "id", id }, { "grave", grave }, { "t", t }, { "azione", azione }, { "pagina", pagina } });

            bool tr = Imp.Si("tempoReale", true);
            // Only one of licence, real time and pause is reported, checked in that order.
            if (Licenza.Scaduta()) aggiungi("licenza", true, "Licenza scaduta: la protezione è ferma", "Rinnova", "licenza");
            else if (!tr) aggiungi("tempoReale", true, "La protezione in tempo reale è spenta", "Accendi", "");
            else if (Protezione.InPausa) aggiungi("pausa", false, "Protezione in pausa", "Riprendi", "");

            // Defender being off is reported only when its tool is present, its status query
            // reports ok, and Motori.AltriAntivirus returns no other antivirus.
            if (Motori.MpCmdRun != null && m.B("ok") && !m.B("tempoReale") && Motori.AltriAntivirus().Count == 0)
                aggiungi("defender", true, "La protezione di Microsoft Defender è spenta", "Apri Sicurezza di Windows", "defender");
            DateTime u;
            string ag = Convert.ToString(Imp.Leggi("aggUltimo"));
            // A missing or unreadable timestamp counts as overdue, so a fresh install shows both
            // the signature and the scan problems. An empty ultimaScansione selects the
            // never-scanned text.
            if (!DateTime.TryParse(ag, out u) || (DateTime.Now - u).TotalDays > 2) aggiungi("firme", false, "Le firme dei virus non vengono aggiornate da più di 2 giorni", "Aggiorna ora", "aggiornamenti");
            string ss = Convert.ToString(Imp.Leggi("ultimaScansione"));
            if (!DateTime.TryParse(ss, out u) || (DateTime.Now - u).TotalDays > 7) aggiungi("scansione", false, ss == "" ? "Non hai ancora fatto una scansione" : "L'ultima scansione è di più di 7 giorni fa", "Scansione rapida", "scansione?avvia=rapida");
            var sos = SospettiRecenti.Elenco();
            if (sos.Count > 0) aggiungi("sospetti", true, sos.Count + " file sospetti aspettano una tua decisione", "Decidi", "scansione?sospetti=1");
            var ultima = Scansione.Ultima() as Dictionary<string, object>;
            object trovati;
            // Unresolved threats are counted only when the last scan's trovati entry is a
            // non-empty collection.
            if (ultima != null && ultima.TryGetValue("trovati", out trovati) && trovati is ICollection aperti && aperti.Count > 0)
                aggiungi("aperti", true, aperti.Count + " minacce dell'ultima scansione non sono state risolte", "Risolvi", "scansione");
            if (Imp.Leggi("nuovaVersione") != null) aggiungi("versione", false, "È disponibile la versione " + Imp.Leggi("nuovaVersione") + " del programma", "Scarica", "aggiornamenti");

            string stato = problemi.Any(p => (bool)p["grave"]) ? "rischio" : (problemi.Count > 0 ? "attenzione" : "protetto");
            // Real time is reported as off while the licence is blocked, whatever the setting.
            // fileControllati adds the stored total to the count Protezione keeps in memory.
            return new
            {
                stato,
                problemi,
                tempoReale = tr && !Licenza.Scaduta(),
                pausa = Protezione.InPausa,
                ultimaScansione = ss,
                ultimaScansioneTipo = Imp.Leggi("ultimaScansioneTipo"),
                firmeAggiornate = ag,
                firmeVersione = Firme.Versione,
                quarantena = Quarantena.Conteggio(),
                minacceBloccate = Convert.ToInt64(Imp.Leggi("minacceBloccate") ?? 0L),
                fileControllati = Convert.ToInt64(Imp.Leggi("fileControllati") ?? 0L) + Protezione.Controllati,
                defender = new { presente = m.B("ok"), pronto = Motori.DefenderUsabile(), tempoReale = m.B("tempoReale"), firmeData = m.S("firmeData") },
                clamav = Motori.ClamPronto,
                scansioneInCorso = Scansione.InCorso,
                amministratore = App.IsAdmin(),
                eventiRecenti = Eventi.Tutti().Take(6).ToList(),
            };
        }
    }
}
