namespace ElraVel {
    /// <summary>Fortschritt des Einstiegsassistenten.</summary>
    public class EinstiegEinst {
        public bool ausgeblendet, design, overlays, testAlert, check, probe, assistent, fertig;
        public int schritt;     // wo er liegengeblieben ist
    }
}
