/*
 * These tests cover startup entries and potentially unwanted programs found in the current user's
 * registry. `Sicurezza.VociAvvio` lists the entries, and the "avvio/disattiva" and "pup" requests
 * act on them. Each test adds registry values under a unique name or key and deletes them in
 * `finally`.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace SeldeZa.Tests
{
    public class SicurezzaTests : Prova
    {
        /// <summary>
        /// The current user's Run key; a value name written here becomes a registry startup entry.
        /// </summary>
        const string ChiaveRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void VoceDiAvvioNelRegistroSiLeggeESiDisattiva()
        {
            string dir = Ambiente.Cartella("avvio");
            string exe = Path.Combine(dir, "aggiorna tutto.exe");
            File.WriteAllText(exe, "x");
            // A random suffix keeps the name unique, so the entry does not collide with any value
            // already in the key.
            string nome = "ProvaSeldeZa" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The path contains a space, so it is quoted and followed by an argument; the entry
            // must still give back just the executable as `Exe`.
            using (var k = Registry.CurrentUser.CreateSubKey(ChiaveRun)) k.SetValue(nome, "\"" + exe + "\" /silenzioso");
            try
            {
                var v = Sicurezza.VociAvvio().Single(x => x.Nome == nome);
                Assert.Equal("registro", v.Tipo);
                Assert.Equal(exe, v.Exe);
                Assert.True(v.Attiva);
                // The id is the same on every call, so an id taken from one listing still works in
                // a later request.
                Assert.Equal(v.Id, Sicurezza.VociAvvio().Single(x => x.Nome == nome).Id);

                var r = Ambiente.Chiama("avvio/disattiva", new { id = v.Id });
                Assert.True((bool)r["ok"]);
                // After it is disabled the entry is still listed, but as inactive, and an event
                // with its name is recorded.
                Assert.False(Sicurezza.VociAvvio().Single(x => x.Nome == nome).Attiva);
                Assert.Contains(Eventi.Tutti(), e => (string)e["titolo"] == "Avvio automatico disattivato: " + nome);

                // An unknown id gives an "errore" key instead of an exception.
                Assert.True(Ambiente.Chiama("avvio/disattiva", new { id = "non-esiste" }).ContainsKey("errore"));
            }
            finally
            {
                // Cleanup deletes the value from both the Run key and the StartupApproved\Run key,
                // so nothing named by this test stays in either one.
                using (var k = Registry.CurrentUser.CreateSubKey(ChiaveRun)) k.DeleteValue(nome, false);
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run")) k.DeleteValue(nome, false);
            }
        }

        [Fact]
        public void PupTrovaIProgrammiNelleFirmeEDisinstallaLiAvvia()
        {
            Directory.CreateDirectory(App.DirFirme);
            // Two PUP entries: one for Windows programs and one with type "android", which must
            // not be matched against installed programs.
            File.WriteAllText(Firme.FileFirme, "{\"versione\":\"1\",\"pup\":[{\"nome\":\"BarraProva\",\"motivo\":\"Cambia la pagina iniziale\",\"tipo\":\"adware\"},{\"nome\":\"com.prova\",\"motivo\":\"x\",\"tipo\":\"android\"}]}");
            string chiave = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ProvaSeldeZa";
            using (var k = Registry.CurrentUser.CreateSubKey(chiave))
            {
                k.SetValue("DisplayName", "BarraProva 2.1");
                k.SetValue("Publisher", "Prova srl");
                // The uninstall command is an ordinary program that exits successfully, so running
                // it changes nothing.
                k.SetValue("UninstallString", "/bin/true --tutto");
            }
            try
            {
                var j = Ambiente.Lavoro("pup");
                var r = (System.Collections.Generic.Dictionary<string, object>)j["risultato"];
                // The display name "BarraProva 2.1" matches the signature name "BarraProva", and
                // `Single` checks that exactly one program is reported.
                var t = Ambiente.Elenco(r["trovati"]).Single();
                Assert.Equal("BarraProva 2.1", t["nome"]);
                Assert.Equal("Cambia la pagina iniziale", t["motivo"]);
                Assert.True((int)r["programmi"] >= 1);

                // The command returned with the finding is passed back unchanged to uninstall the
                // program, while an empty command gives "errore".
                Assert.True((bool)Ambiente.Chiama("pup/disinstalla", new { comando = t["comando"] })["ok"]);
                Assert.True(Ambiente.Chiama("pup/disinstalla", new { comando = "" }).ContainsKey("errore"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(chiave, false); File.Delete(Firme.FileFirme); }
        }
    }
}
