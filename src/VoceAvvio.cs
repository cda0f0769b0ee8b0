namespace SeldeZa
{
    // Programmi che partono da soli con Windows, cartelle di avvio e attività di sistema.
    public class VoceAvvio
    {
        /// <summary>
        /// Fields describing one startup entry; Attiva defaults to enabled.
        /// </summary>
        public string Id, Tipo, Nome, Comando, Exe, Dove;
        public bool Attiva = true;
    }
}
