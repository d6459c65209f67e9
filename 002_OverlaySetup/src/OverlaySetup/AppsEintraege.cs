/*
 * Records an installed app for the current user under the Uninstall key in HKCU, where each method
 * takes the subkey name and the dictionary's entries become named values. If a test folder was
 * given, every method uses a name.txt file in that folder instead of the registry, so the same
 * calls can run without touching the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace OverlaySetup
{
    // Der Eintrag unter „Apps“ (Uninstall-Schlüssel), pro Nutzer in HKCU und damit
    // ohne Adminrechte. Mit Testordner stehen die Werte stattdessen in Textdateien.
    public class AppsEintraege
    {
        /// <summary>
        /// The trailing backslash lets the app's name be appended directly as the subkey.
        /// </summary>
        private const string Basis =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        private readonly string testOrdner;

        public AppsEintraege(string testOrdner) { this.testOrdner = testOrdner; }

        private string Datei(string name) { return Path.Combine(testOrdner, name + ".txt"); }

        public bool Hat(string name)
        {
            if (testOrdner != null) return File.Exists(Datei(name));
            using (var k = Registry.CurrentUser.OpenSubKey(Basis + name)) return k != null;
        }

        public void Schreibe(string name, Dictionary<string, object> werte)
        {
            if (testOrdner != null)
            {
                Directory.CreateDirectory(testOrdner);
                // Writes one key=value line per entry in dictionary order, UTF-8 without a byte
                // order mark; int values become plain text, so no value type is kept.
                File.WriteAllLines(Datei(name),
                    werte.Select(kv => kv.Key + "=" + kv.Value),
                    new UTF8Encoding(false));
                return;
            }
            // CreateSubKey opens the key or creates it. Int values are stored as DWORD and all
            // others as strings; values already in the key but absent from werte stay untouched.
            using (var k = Registry.CurrentUser.CreateSubKey(Basis + name))
                foreach (var kv in werte)
                    if (kv.Value is int)
                        k.SetValue(kv.Key, kv.Value, RegistryValueKind.DWord);
                    else
                        k.SetValue(kv.Key, Convert.ToString(kv.Value));
        }

        public void Loesche(string name)
        {
            if (testOrdner != null) { if (File.Exists(Datei(name))) File.Delete(Datei(name)); return; }
            // Passing false means a missing key raises no exception; the whole subtree is removed.
            Registry.CurrentUser.DeleteSubKeyTree(Basis + name, false);
        }
    }
}
