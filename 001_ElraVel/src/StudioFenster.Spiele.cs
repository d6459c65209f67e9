/*
 * Builds the settings cards for the chat games: a shared pixel wall, a boss fight, a battle
 * against another channel and a world that grows across streams, plus a pop-up picker for design
 * variants. Each card stacks its controls in a StackPanel, and every control writes its change
 * back through st.Aendern. Each card adds a callback to laufendeAnzeigen that rebuilds a status
 * text from the game object and rewrites the status line only when that text has changed. Each
 * card ends with position chips and an address line for its overlay page, and returns the result
 * of Karte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElraVel
{
    public partial class StudioFenster:Window
    {
        /// <summary>
        /// Card for the pixel wall; it reads the current settings once, and later edits go through
        /// st.Aendern.
        /// </summary>
        private UIElement KartePixelWand()
        {
            PixelEinst px=st.Aktuell.pixel;
            var stapel=new StackPanel();
            stapel.Children.Add(Leise(T("Der Chat malt gemeinsam ein Bild aus 64 × 36 Feldern: „!px 12 5 rot“ (Spalte, Zeile, Farbe als Name oder Nummer 1–16). Je Person ein Pixel in der eingestellten Zeit. Mods: „!px stopp“, „!px weiter“ und „!px zurück Name“ nimmt alle Pixel dieser Person zurück."),12));
            stapel.Children.Add(new Border{Height=8});
            stapel.Children.Add(Zeile2(
                Schalter(T("Pixel-Wand einschalten"),px.aktiv,v=>st.Aendern(x=>x.pixel.aktiv=v)),
                Feld(T("Je Person ein Pixel alle (Sekunden)"),NeuesZahlfeld(px.pixelSek,1,3600,5,v=>st.Aendern(x=>x.pixel.pixelSek=v)))));

            TextBlock status=StatusZeile();
            status.Margin=new Thickness(0,6,0,4);
            stapel.Children.Add(status);

            // eine Person
            string name="";
            // The typed name is only held in the captured local name; nothing is saved until the
            // undo button uses it.
            stapel.Children.Add(Feld(T("Pixel einer Person zurücknehmen"),Eingabe("",40,v=>name=v)));
            // Undo only acts on a name that is not blank after trimming, and shows the count
            // returned by PixelWand.Zuruecksetzen. The pause button passes the negation of
            // Gestoppt, so each click flips the state. Clearing needs the OK answer from the
            // warning box.
            stapel.Children.Add(Knopfreihe(
                Knopf(T("Zurücknehmen"),()=>{ if(name.Trim().Length>0) Zeile(status,Gruen,T("{0} Pixel zurückgenommen",PixelWand.Zuruecknehmen(name.Trim()))); }),
                Knopf(T("Anhalten / weiter"),()=>PixelWand.Stoppen(!PixelWand.Gestoppt)),
                Knopf(T("Als PNG speichern"),()=>Zeile(status,Gruen,PixelPng())),
                Knopf(T("Leeren"),()=>{ if(MessageBox.Show(this,T("Das ganze Bild leeren? Das lässt sich nicht rückgängig machen."),"ValdeRel",MessageBoxButton.OKCancel,MessageBoxImage.Warning)==MessageBoxResult.OK) PixelWand.Leeren(); })));

            // zuletzt keeps the last text shown, so an unchanged text skips the redraw.
            string zuletzt=null;
            laufendeAnzeigen.Add(()=>{
                // Each character of Pixel is one field, and '0' means unpainted, so the count is
                // the number of painted fields.
                int bemalt=PixelWand.Pixel.Count(c=>c!='0');
                // When the wall is switched off, only "aus" is shown, without the painted count.
                // Otherwise the text joins the run state with the count, e.g. "läuft · 120 von
                // 2304 Feldern bemalt" for a 64 × 36 wall.
                string txt=!st.Aktuell.pixel.aktiv?T("aus"):(PixelWand.Gestoppt?T("angehalten"):T("läuft"))+" · "+T("{0} von {1} Feldern bemalt",bemalt,PixelWand.Breite*PixelWand.Hoehe);
                if(txt==zuletzt) return;zuletzt=txt;
                Zeile(status,!st.Aktuell.pixel.aktiv?Grau:PixelWand.Gestoppt?Gelb:Gruen,txt);});

            // pos is read by the address lambda on each call, so the address follows the chip that
            // is currently chosen.
            string pos="mitte";
            stapel.Children.Add(Feld(T("Position"),Chips(new[]{"mitte"}.Concat(Ecken4).ToArray(),new[]{T("Mitte")}.Concat(Ecken4Namen.Select(T)).ToArray(),pos,v=>pos=v,true)));
            // The middle position gives the bare page. Any corner adds its key and a cell size,
            // e.g. "pixelwand.html?pos=ol&zelle=10" if "ol" is one of Ecken4.
            stapel.Children.Add(AdressZeile(()=>Basis()+"pixelwand.html"+(pos=="mitte"?"":"?pos="+pos+"&zelle=10")));
            return Karte(T("Pixel-Wand"),T("der Chat malt gemeinsam mit !px"),stapel,false);
        }

        /// <summary>
        /// Asks for a file name, then draws the wall into a BGRA byte buffer and encodes it as PNG.
        /// It returns a status text for the card in every case, including cancel.
        /// </summary>
        private string PixelPng()
        {
            var dlg=new Microsoft.Win32.SaveFileDialog
            {
                FileName=$"pixelwand-{DateTime.Now.ToString("yyyy-MM-dd-HHmm",CultureInfo.InvariantCulture)}.png",
                Filter="PNG|*.png"
            };
            // ShowDialog returns a nullable bool, so anything but true (cancel or closing the
            // dialog) ends here.
            if(dlg.ShowDialog(this)!=true)return T("abgebrochen");
            // Das Bild wird direkt aus den Pixel-Zeichen gerechnet; ein Feld ist 16 Punkte groß.
            const int zelle=16;
            // The image size is the wall size times the cell size, e.g. 64 × 16 = 1024 by 36 × 16
            // = 576 points.
            int b=PixelWand.Breite*zelle,h=PixelWand.Hoehe*zelle;
            // Four bytes per point, one row after another, which matches the stride b*4 passed to
            // BitmapSource.Create.
            byte[] daten=new byte[b*h*4];
            string bild=PixelWand.Pixel;
            for(int i=0;i<bild.Length;i++)
            {
                // The character's position in this list gives the colour number: '0' gives 0 and
                // 'g' gives 16. A character not in the list gives -1.
                int f="0123456789abcdefg".IndexOf(bild[i]);
                // Zero and -1 both give a fully transparent point. Numbers 1 to 16 look up the
                // colour string at index f-1 in Farben.
                Color farbe=f<=0?Color.FromArgb(0,0,0,0):(Color)ColorConverter.ConvertFromString(PixelWand.Farben[f-1]);
                // Field i lies at column i % Breite and row i / Breite. With a width of 64, field
                // 65 is column 1, row 1, so it starts at point 16,16.
                int sx=(i%PixelWand.Breite)*zelle,sy=(i/PixelWand.Breite)*zelle;
                for(int y=sy;y<sy+zelle;y++)for(int x=sx;x<sx+zelle;x++)
                {
                    // This is the byte offset of point x,y. The four bytes are written in B, G, R,
                    // A order to match PixelFormats.Bgra32.
                    int n=(y*b+x)*4;
                    daten[n]=farbe.B;daten[n+1]=farbe.G;daten[n+2]=farbe.R;daten[n+3]=farbe.A;
                }
            }
            var bmp=System.Windows.Media.Imaging.BitmapSource.Create(b,h,96,96,System.Windows.Media.PixelFormats.Bgra32,null,daten,b*4);
            var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using(var f=File.Create(dlg.FileName))enc.Save(f);
            return T("Gespeichert: {0}",Path.GetFileName(dlg.FileName));
        }

        /// <summary>
        /// Card for the boss fight: settings for name, duration, health and damage, buttons to
        /// start and cancel, and a live status line.
        /// </summary>
        private UIElement KarteBoss()
        {
            BossEinst bo=st.Aktuell.boss;
            var stapel=new StackPanel();
            stapel.Children.Add(Leise(T("Ein Boss erscheint, und der ganze Chat kämpft: „!hit“ macht 1 Schaden (je Person in der eingestellten Zeit), jede Unterstützung trifft mit ihren Punkten mal dem Faktor. Die Lebenspunkte richten sich nach den aktiven Chattern der letzten 10 Minuten. Läuft die Zeit ab, entkommt er."),12));
            stapel.Children.Add(new Border{Height=8});
            stapel.Children.Add(Zeile2(
                Feld(T("Name (leer = „Glitch-Drache“)"),Eingabe(bo.name,40,v=>st.Aendern(x=>x.boss.name=v))),
                Feld(T("Dauer (Minuten, 0 = bis Beenden)"),NeuesZahlfeld(bo.dauerMin,0,240,1,v=>st.Aendern(x=>x.boss.dauerMin=v)))));
            // Health settings: a base value plus an amount for each active chatter; damage per
            // point is a plain number input.
            stapel.Children.Add(Zeile3(
                Feld(T("Lebenspunkte (Grundwert)"),NeuesZahlfeld(bo.basisHp,1,1000000,10,v=>st.Aendern(x=>x.boss.basisHp=v))),
                Feld(T("dazu je aktivem Chatter"),NeuesZahlfeld(bo.hpJeChatter,0,100000,5,v=>st.Aendern(x=>x.boss.hpJeChatter=v))),
                Feld(T("Schaden je Punkt (Unterstützung)"),ZahlEingabe(bo.schadenJePunkt,0,100000,v=>st.Aendern(x=>x.boss.schadenJePunkt=v)))));
            stapel.Children.Add(Feld(T("„!hit“ je Person höchstens alle (Sekunden)"),NeuesZahlfeld(bo.hitSek,1,600,1,v=>st.Aendern(x=>x.boss.hitSek=v))));

            TextBlock status=StatusZeile();
            status.Margin=new Thickness(0,6,0,4);
            stapel.Children.Add(status);
            // Both buttons show the text that ChatBoss returns in green, whatever that text says.
            stapel.Children.Add(Knopfreihe(
                Knopf(T("Boss erscheinen lassen"),()=>Zeile(status,Gruen,ChatBoss.Starten()),primaer:true),
                Knopf(T("Abbrechen"),()=>Zeile(status,Gruen,ChatBoss.Beenden("abbruch")))));

            string zuletzt=null;
            laufendeAnzeigen.Add(()=>{
            	// The status is read from the boss's dictionary, so the casts depend on "laeuft"
            	// being a bool and "hp" and "max" being doubles.
            	Dictionary<string,object> o=ChatBoss.Objekt();
                var k=Sprache.Kultur;
                // Health is shown with at most one decimal and the maximum without any, e.g. 12.4
                // / 50. Both use the culture of the chosen UI language.
                string txt=(bool)o["laeuft"]
                    ?T("Kampf läuft · {0} / {1} Lebenspunkte · Phase {2}",((double)o["hp"]).ToString("0.#",k),((double)o["max"]).ToString("0",k),o["phase"])
                    :T("kein Boss aktiv · {0} aktive Chatter",ChatBoss.AktiveChatter);
                if(txt==zuletzt)return;zuletzt=txt;
                Zeile(status,(bool)o["laeuft"]?Gruen:Grau,txt);
            });
            string pos="om";
            stapel.Children.Add(Feld(T("Position"),Chips(new[]{"om","um"},new[]{T("oben"),T("unten")},pos,v=>pos=v,true)));
            // Only "um" adds a query to the address; "om" gives the bare page.
            stapel.Children.Add(AdressZeile(()=>Basis()+"boss.html"+(pos=="om"?"":"?pos=um")));
            return Karte("ChatBoss",T("der Chat kämpft gemeinsam gegen einen Boss"),stapel,false);
        }

        /// <summary>
        /// Card for a battle between two channels: create a battle or join one with a code, leave
        /// it, and watch phase, scores and the own code.
        /// </summary>
        private UIElement KarteBattle()
        {
            BattleEinst ba=st.Aktuell.battle;
            var stapel=new StackPanel();
            stapel.Children.Add(Leise(T("Deine Community gegen die eines anderen Kanals: Eine Seite legt das Battle an und gibt den Code weiter (z. B. per Discord, nicht im Stream), die andere tritt damit bei. Jede Unterstützung zählt mit ihren Punkten für deine Seite. Übertragen werden nur Anzeigename, Dauer und Punktzahl über battle-dienst.example – keine Daten deiner Zuschauer."),12));
            stapel.Children.Add(new Border{Height=8});
            stapel.Children.Add(Zeile2(
                Feld(T("Dein Name im Battle (leer = Twitch-Name)"),Eingabe(ba.name,40,v=>st.Aendern(x=>x.battle.name=v))),
                Feld(T("Dauer (Minuten)"),NeuesZahlfeld(ba.dauerMin,1,60,1,v=>st.Aendern(x=>x.battle.dauerMin=v)))));

            TextBlock status=StatusZeile();
            status.Margin=new Thickness(0,8,0,4);
            stapel.Children.Add(status);

            // Den eigenen Code direkt zeigen und zum Kopieren anbieten – der steht sonst nur im
            // Overlay, wo ihn die andere Seite nie sieht, weil das nicht im Stream zu sein hat.
            var codeAnzeige=new TextBox{IsReadOnly=true,FontSize=26,FontWeight=FontWeights.Bold,Width=220,HorizontalAlignment=HorizontalAlignment.Left,Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,8)};
            stapel.Children.Add(codeAnzeige);

            string eingabe="";
            // Runs a create or join call off the UI thread. "Verbinde …" is shown first, and the
            // result text goes back to the UI through Dispatcher.BeginInvoke. An ArgumentException
            // turns its message into a yellow status.
            Action<Func<string>> tun=f=>{
                Zeile(status,Grau,T("Verbinde …"));
                System.Threading.ThreadPool.QueueUserWorkItem(delegate{
                    string txt;bool ok=true;
                    try{txt=f();}catch(ArgumentException e){txt=e.Message;ok=false;}
                    Dispatcher.BeginInvoke((Action)(()=>Zeile(status,ok?Gruen:Gelb,txt)));
                });
            };
            stapel.Children.Add(Knopfreihe(
                Knopf(T("Battle anlegen"),()=>tun(StreamBattle.Anlegen),primaer:true)));
            stapel.Children.Add(Feld(T("Code vom Gegenüber"),Eingabe("",8,v=>eingabe=v)));
            // Join reads eingabe when the button is clicked, so the code typed last is used.
            // Leaving is called directly on the UI thread.
            stapel.Children.Add(Knopfreihe(
                Knopf(T("Beitreten"),()=>tun(()=>StreamBattle.Beitreten(eingabe))),
                Knopf(T("Battle verlassen"),()=>StreamBattle.Verlassen())));

            string zuletzt=null;
            laufendeAnzeigen.Add(()=>{
                Dictionary<string,object> o=StreamBattle.Objekt();
                string phase=(string)o["phase"];
                // The sides arrive as a plain sequence and are cast to dictionaries so they can be
                // read by index.
                List<Dictionary<string,object>> seiten=((System.Collections.IEnumerable)o["seiten"]).Cast<Dictionary<string,object>>().ToList();
                var k=Sprache.Kultur;
                // Gives "name points" for side i, "…" if the name is missing, and an empty string
                // if there is no such side yet.
                Func<int,string> punkte=i=>i<seiten.Count
                    ? (seiten[i]["name"] as string ?? "…")+" "+((double)seiten[i]["punkte"]).ToString("0.#",k)
                    : "";
                // Each known phase has its own text. Any other phase shows Fehler, or "Battle
                // beendet" when there is no error.
                string txt=phase=="aus"?T("kein Battle aktiv")
                    :phase=="warten"?T("Warte auf das Gegenüber – Code: {0}",StreamBattle.Code)
                    :phase=="countdown"?T("Gleich geht's los: {0} gegen {1}",punkte(0),punkte(1))
                    :phase=="laeuft"?T("Läuft: {0} gegen {1}",punkte(0),punkte(1))
                    :phase=="ende"?T("Vorbei: {0} gegen {1}",punkte(0),punkte(1))
                    :(StreamBattle.Fehler??T("Battle beendet"));
                // The error is added to the text unless the phase is "weg", where it may already
                // be the whole text.
                if(StreamBattle.Fehler!=null && phase!="weg")txt+=" · "+StreamBattle.Fehler;
                // The code is part of the compare key, so a new code updates the code box even
                // when the status text stays the same.
                string schluessel=txt+"|"+StreamBattle.Code;
                if(schluessel==zuletzt)return;zuletzt=schluessel;
                codeAnzeige.Text=StreamBattle.Code??"";
                codeAnzeige.Visibility=phase=="warten"?Visibility.Visible:Visibility.Collapsed;
                if(txt!=null)Zeile(status,StreamBattle.Fehler!=null?Gelb:Gruen,txt);
            });
            string pos="om";
            stapel.Children.Add(Feld(T("Position"),Chips(new[]{"om","um"},new[]{T("oben"),T("unten")},pos,v=>pos=v,true)));
            stapel.Children.Add(AdressZeile(()=>Basis()+"battle.html"+(pos=="om"?"":"?pos=um")));
            return Karte("StreamBattle",T("deine Community gegen die eines anderen Kanals"),stapel,false);
        }

        /// <summary>
        /// Card for the world that grows across streams: on/off switch, mission bonus, level
        /// thresholds and a reset.
        /// </summary>
        private UIElement KarteWelt()
        {
            WeltEinst w=st.Aktuell.welt;
            CultureInfo k=CultureInfo.InvariantCulture;
            var stapel=new StackPanel();
            stapel.Children.Add(Leise(T("Eine kleine Welt, die über alle Streams wächst: Jede Unterstützung bringt Punkte, jede geschaffte Mission einen Bonus. Mit jeder der zehn Stufen kommt ein Bauwerk dazu – vom Lagerfeuer bis zum Glow-Turm. Anders als das Overlay-Level beginnt die Welt nicht mit jedem Stream neu."),12));
            stapel.Children.Add(new Border{Height=8});
            stapel.Children.Add(Zeile2(
                Schalter(T("StreamWorld einschalten"),w.aktiv,v=>
                {
                    // Melden runs after the setting has been changed, on every flip of the switch.
                    st.Aendern(x=>x.welt.aktiv=v);StreamWelt.Melden();
                }),
                Feld(T("Bonus je geschaffter Mission (Punkte)"),ZahlEingabe(w.questBonus,0,100000,v=>st.Aendern(x=>x.welt.questBonus=v)))));

            TextBlock status=StatusZeile();
            status.Margin=new Thickness(0,6,0,4);
            stapel.Children.Add(status);
            // The thresholds are printed with invariant culture and no decimals, joined by " · ".
            stapel.Children.Add(Leise(T("Stufen 2 bis 10 ab: {0} Punkten",string.Join(" · ",w.schwellen.Select(x=>x.ToString("0",k)))),11.5));
            stapel.Children.Add(Knopfreihe(
                Knopf(T("Welt zurücksetzen"),()=>{ if(MessageBox.Show(this,T("Die Welt auf Stufe 1 zurücksetzen? Alle gesammelten Punkte gehen verloren."),"ValdeRel",MessageBoxButton.OKCancel,MessageBoxImage.Warning)==MessageBoxResult.OK) StreamWelt.Zuruecksetzen(); })));

            string zuletzt=null;
            laufendeAnzeigen.Add(()=>{
                CultureInfo kultur=Sprache.Kultur;
                var o=StreamWelt.Objekt();
                // Points use the UI language's culture with up to one decimal, unlike the
                // threshold line above.
                string txt=!(bool)o["aktiv"]?T("aus"):T("Stufe {0} von 10 · {1} Punkte",o["stufe"],StreamWelt.Xp.ToString("0.#",kultur));
                if(txt==zuletzt)return;zuletzt=txt;
                Zeile(status,(bool)o["aktiv"]?Gruen:Grau,txt);
            });
            string pos="ul";
            stapel.Children.Add(Feld(T("Position"),Chips(Ecken4,Ecken4Namen.Select(T).ToArray(),pos,v=>pos=v,true)));
            // The default corner "ul" gives the bare page; other corners add "?pos=" and their
            // key.
            stapel.Children.Add(AdressZeile(()=>Basis()+"welt.html"+(pos=="ul"?"":"?pos="+pos)));
            return Karte("StreamWorld",T("eine Welt, die über alle Streams wächst"),stapel,false);
        }

        // Design-Wahl: Ein kleines Popup mit den Varianten als Kacheln.
        private static string DesignName(string v)
        {
            // Maps a variant key to the display name at the same index in VariantenNamen; a key
            // that is not found is returned unchanged.
            int n=Array.IndexOf(Einstellungen.Varianten,v);
            return n>=0?ObsSteuerpult.VariantenNamen[n]:v;
        }

        private FrameworkElement DesignWaehler(string aktuell,string leerText,Action<string> setzen)
        {
            // Der Knopf zeigt den Namen und klappt ein Popup auf, in dem die Kacheln sitzen. Das ist
            // eine eigene Gruppe je Knopf, sonst gingen mehrere solcher Wähler aufeinander.
            var knopf=new Button{Content=string.IsNullOrEmpty(aktuell)?leerText:DesignName(aktuell),MinWidth=150,HorizontalAlignment=HorizontalAlignment.Left};
            // Holds the tiles inside the popup; it is fixed at 560 wide, so the tiles wrap into
            // rows.
            var panel=new WrapPanel{Width=560,Margin=new Thickness(12)};
            var popup=new Popup
            {
                PlacementTarget=knopf,Placement=PlacementMode.Bottom,StaysOpen=false,AllowsTransparency=true,
                Child=new Border
                {
                    Background=new SolidColorBrush(Color.FromRgb(23,18,48)),BorderBrush=(Brush)Resources["NeonVerlauf"],
                    BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),
                    Child=new ScrollViewer{MaxHeight=380,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=panel}
                }
            };
            List<string> liste=new List<string>();
            // A non-null leerText adds an empty entry at the front that stands for "no variant".
            if(leerText!=null)liste.Add("");
            // Only variants that Lizenz.VarianteFrei lets through become tiles.
            liste.AddRange(Einstellungen.Varianten.Where(Lizenz.VarianteFrei));
            foreach(string v in liste)
            {
                string wert=v;
                // IsChecked is set in the initializer, before the Checked handler is attached, so
                // the tile chosen at the start does not call setzen.
                var kachel=new RadioButton
                {
                    Content=wert.Length==0?leerText:DesignName(wert),
                    GroupName="dw"+GetHashCode()+knopf.GetHashCode(),IsChecked=wert==(aktuell??""),
                    Style=(Style)Resources["Chip"],Margin=new Thickness(0,0,6,6)
                };
                // Choosing a tile copies its label to the button, closes the popup, and then
                // passes the key to setzen. The empty entry passes "".
                kachel.Checked+=delegate{knopf.Content=kachel.Content;popup.IsOpen=false;setzen(wert);};
                panel.Children.Add(kachel);
            }
            // The button only opens the popup; StaysOpen=false closes it again on a click outside.
            knopf.Click+=delegate{popup.IsOpen=true;};
            return knopf;
        }
    }
}
