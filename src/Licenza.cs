/*
 * Stores the licence state in the settings and reports whether it blocks protection.
 */
namespace SeldeZa
{
    public static class Licenza
    {
        public static bool Scaduta()
        {
            return Imp.Si("licenzaBloccata", false);
        }

        // Tiene lo stato della licenza e ferma la protezione se la licenza è scaduta.
        public static object Imposta(bool bloccata, string stato, string scade)
        {
            // Comparing with the previous flag means protection restarts, and the event and notice
            // appear, only when the blocked state changes, not on every call with the same state.
            bool prima = Scaduta();
            Imp.Scrivi("licenzaBloccata", bloccata);
            Imp.Scrivi("licenzaStato", stato);
            Imp.Scrivi("licenzaScade", scade);
            if (prima != bloccata)
            {
                Protezione.Riavvia();
                Eventi.Aggiungi("protezione", bloccata ? "Licenza scaduta: protezione ferma" : "Licenza attiva: protezione ripartita", "", bloccata ? "alto" : "ok");
                if (bloccata) Tray.Avviso("Licenza scaduta", "La protezione è ferma. Rinnova la licenza per tornare protetto.", true, "licenza");
            }
            return new { ok = true };
        }
    }
}
