/*
 * Checks the installer assembly, reached through the extern alias "setup". One test checks that
 * its package carries the expected version and the main program's assembly file. The other checks
 * that Installation.Entferne removes an install laid out in a throwaway folder tree, which the
 * test builds itself and deletes in finally whatever the outcome.
 */
extern alias setup;
using System;
using System.IO;
using System.Linq;
using setup::OverlaySetup;
using Xunit;

namespace GlowCast.Tests
{
    public class SetupTests
    {
        [Fact]
        public void PaketEnthaeltGlowCastsAusgabeUndVersion()
        {
            Assert.Equal("1.6.10", Paket.Version);
            // Compares by file name only, so the check holds wherever the built assembly lies.
            string datei = Path.GetFileName(typeof(ElraVel.Json).Assembly.Location);
            using (var zip = Paket.Zip()) Assert.Contains(zip.Entries, e => e.FullName == datei);
        }

        // Entfernen löscht Programm, Verknüpfungen und Apps-Eintrag; mit Daten auch die
        // Einstellungen, aber nie den Vermerk der Testphase.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EntferneRaeumtAufUndBehaeltDieTestphase(bool mitDaten)
        {
            // A fresh GUID per run keeps separate runs from sharing a tree.
            string welt = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
            try
            {
                var inst = new Installation(welt);
                // Two program files, a shortcut under Programs, one on the desktop folder, a text
                // file at the root and two data files, all created empty because only their
                // existence is checked.
                foreach (var datei in new[] {
                    Path.Combine(inst.ProgrammOrdner, "GlowCast.exe"), Path.Combine(inst.ProgrammOrdner, "de", "x.dll"),
                    Path.Combine(welt, "Programs", "GlowCast", "GlowCast.lnk"), Path.Combine(welt, "DesktopDirectory", "GlowCast.lnk"),
                    Path.Combine(welt, "GlowCast.txt"), Path.Combine(inst.DatenOrdner, "einstellungen.json"), Path.Combine(inst.DatenOrdner, "probe.dat") })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(datei));
                    File.WriteAllText(datei, "");
                }
                // This precondition matters: without it, the false checks after removal could pass
                // even if nothing had been there.
                Assert.True(inst.IstInstalliert && inst.HatDesktopVerknuepfung);

                inst.Entferne(mitDaten);

                Assert.False(inst.IstInstalliert || inst.HatDesktopVerknuepfung);
                Assert.False(Directory.Exists(inst.ProgrammOrdner) || Directory.Exists(Path.Combine(welt, "Programs", "GlowCast")));
                Assert.False(File.Exists(Path.Combine(welt, "GlowCast.txt")));
                // probe.dat must survive in both cases and only einstellungen.json depends on
                // mitDaten; sorting makes the comparison independent of the order GetFiles
                // returns.
                Assert.Equal(mitDaten ? new[] { "probe.dat" } : new[] { "einstellungen.json", "probe.dat" },
                    Directory.GetFiles(inst.DatenOrdner).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally { Directory.Delete(welt, true); }
        }
    }
}
