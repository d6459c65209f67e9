using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using ElraVel;

namespace OverlaySetup
{
    // GlowCast-Setup.exe: Einzeldatei-Installer. Ohne Adminrechte, pro Nutzer.
    //   GlowCast-Setup.exe                          Fenster: installieren oder verwalten
    //   GlowCast-Setup.exe --zustand <name>         Fenster gleich in diesem Zustand
    //   GlowCast-Setup.exe --deinstallieren         Fenster zum Entfernen
    //   GlowCast-Setup.exe --leise                  still installieren
    //   GlowCast-Setup.exe --aktualisieren          still aktualisieren (mit --starten:
    //                                               GlowCast danach wieder starten)
    public static class Program
    {
        /// <summary>
        /// Only search flag passed to SetDefaultDllDirectories; with it, system DLLs load from
        /// System32 and the EXE's own folder is left out of the search.
        /// </summary>
        private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string pfad);

        [STAThread]
        public static int Main(string[] args)
        {
            // DLL-Suche auf System32 einschränken: die Datei liegt meist in Downloads,
            // eine geschmuggelte DLL dort dürfte sonst von der EXE nachgeladen werden.
            try
            {
                // If the call fails it returns false rather than throwing; only a missing export
                // on an older Windows lands in the catch.
                SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32);
                // An empty string removes the current directory from the DLL search order, which
                // covers the case where the setup is run from inside the download folder.
                SetDllDirectory("");
            }
            catch (Exception) { /* alter Windows-Stand: ehrlich aufs Normale zurückfallen */ }

            // Checked before --leise, so a command line with both flags updates and never takes
            // the plain silent path.
            if (args.Contains("--aktualisieren"))
                return Aktualisieren(args.Contains("--starten"), null);
            if (args.Contains("--leise"))
                return StillInstallieren(null);

            // The process exit code is what app.Run returns once the main window closes.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Window fenster = args.Contains("--deinstallieren")
                ? (Window)new EntfernenFenster(null)
                : new Hauptfenster(null, Wert(args, "--zustand") ?? "start");
            return app.Run(fenster);
        }

        // Update ohne Fenster: spielt das Paket ein und startet GlowCast auf Wunsch wieder.
        private static int Aktualisieren(bool starten, string testwelt)
        {
            // logOrdner is set before the first Log call, so a test world logs into its own data
            // folder and not the real one.
            var inst = new Installation(testwelt);
            logOrdner = inst.DatenOrdner;
            // Exit code 2 separates "nothing to update" from 1, a failed update.
            if (!inst.IstInstalliert)
            {
                Log("Update abgebrochen: GlowCast ist nicht installiert");
                return 2;
            }
            try
            {
                // Keeps whatever desktop shortcut state the installation already has instead of
                // adding or removing one.
                inst.Installiere(inst.HatDesktopVerknuepfung, starten, null);
                Log("Update auf " + Produkt.Version + " eingespielt");
                return 0;
            }
            catch (Exception e)
            {
                Log("Update fehlgeschlagen: " + e.GetType().Name + ": " + e.Message);
                // So einfach wie möglich wieder an den Start, falls GlowCast laufen soll.
                try { if (inst.IstInstalliert && starten) inst.Starte(false); } catch (Exception) {}
                return 1;
            }
        }

        // Installation ohne Fenster.
        private static int StillInstallieren(string testwelt)
        {
            var inst = new Installation(testwelt);
            logOrdner = inst.DatenOrdner;
            bool neu = !inst.IstInstalliert;
            try
            {
                // A first install always gets a desktop shortcut; an existing one keeps its
                // current choice.
                inst.Installiere(neu || inst.HatDesktopVerknuepfung, false, null);
                Log((neu ? "Still installiert: " : "Still aktualisiert auf ") + Produkt.Version);
                return 0;
            }
            catch (Exception e)
            {
                Log("Stille Installation fehlgeschlagen: " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Default log folder, used until a silent path replaces it with the installation's own
        /// data folder.
        /// </summary>
        private static string logOrdner = ElraVel.Produkt.DatenOrdner;

        // Protokoll im Datenordner des Nutzers.
        private static void Log(string text)
        {
            // Log must never throw: it runs inside catch blocks, and an exception here would
            // replace the real exit code.
            try
            {
                Directory.CreateDirectory(logOrdner);
                File.AppendAllText(Path.Combine(logOrdner, "update.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception) { /* Protokollieren klappt halt nicht: nie Ursache sein */ }
        }

        /// <summary>
        /// Returns the value after the flag, or null when the flag is missing or is the last
        /// argument.
        /// </summary>
        private static string Wert(string[] a, string name)
        {
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }
    }
}
