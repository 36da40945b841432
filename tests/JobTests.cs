/*
 * Runs user jobs end to end in the host against the started portal, mostly after Phone.Login.
 * Screen commands such as tap, type, pick, back, yes, push and scan drive it. Tap and Number find
 * an element by the number printed before its line, so each tap depends on the screen left by the
 * command before it. Do runs several commands in order and returns only the last screen. State
 * carries between steps through the data folder (token.txt, config.txt, cached answers and
 * downloads) and the static App.token.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Plugin.Geolocator;
using Xunit;

namespace TelroRel.Tests
{
    /// <summary>
    /// The jobs of shared/JOBS.md, each run in the host as a user would, against the portal.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsGuestStartPage()
        {
            // No token file is written, so the app starts as a guest.
            using (var phone = new Phone(server: true))
            {
                Assert.Contains("Willkommen im Vereinsportal", phone.Text);
                Assert.Contains("Knopf: Anmelden", phone.Text);
            }
        }

        [Fact]
        public void LoginKeepsTokenAndShowsMemberLayout()
        {
            using (var phone = new Phone(server: true))
            {
                // On the login page, 1 is the user field, 2 the password field and 3 the button,
                // the same numbers Login uses. Tapping with both fields empty gives the
                // missing-input error.
                Assert.Contains("Meldung Fehler: Bitte Benutzer und Passwort eingeben.", phone.Do("tap 3"));
                Assert.Contains("Meldung Fehler: Benutzer oder Passwort falsch.", phone.Do("type 1 anna", "type 2 falsch", "tap 3"));
                // The user field keeps the value from the previous command, so only the password
                // is typed again.
                Assert.Contains("Angemeldet als:", phone.Do("type 2 verein", "tap 3"));
                // After login the token file must hold the same non-empty token as App.token.
                Assert.Equal(App.token, File.ReadAllText(Path.Combine(phone.Data, "token.txt")));
                Assert.NotEqual("", App.token);
            }
        }

        [Fact]
        public void LogoutAfterConfirmShowsGuestLayout()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Kontextmenü: Abmelden");
                // Logout asks first; only the "yes" answer leads back to the guest layout.
                Assert.Contains("Frage Abmelden: Wirklich abmelden?", phone.Text);
                Assert.Contains("Knopf: Anmelden", phone.Do("yes"));
                // File.ReadAllText would throw on a missing file, so this also proves the token
                // file is emptied rather than deleted.
                Assert.Equal("", File.ReadAllText(Path.Combine(phone.Data, "token.txt")));
            }
        }

        [Fact]
        public void FormPostsItsControlsAndShowsThemAgain()
        {
            using (var phone = new Phone(server: true).Login())
            {
                // Right after opening, the text field under its label shows an empty value.
                Assert.Matches(@"Nachricht an den Vorstand:\n\[\d+\] Textfeld: \n", phone.Tap("Knopf: Formular"));
                // An empty name is typed and saving is confirmed, so the server's name error must
                // come back.
                phone.Do("type 1 ", "tap " + phone.Number("Knopf: Speichern"), "yes");
                Assert.Contains("Meldung Fehler: Bitte einen Namen eingeben", phone.Text);
                // A pick command takes an element number and the text of the option to choose.
                phone.Do("type 1 Anna B.", "pick " + phone.Number("Auswahl: Fußball") + " Tennis", "pick " + phone.Number("Auswahl: Mittel") + " Groß");
                phone.Do("tap " + phone.Number("Vegetarisch"), "type " + phone.Number("Textfeld") + " Hallo", "tap " + phone.Number("Newsletter"));
                // The regex takes the number of the first star after "Bewertung:". Tapping it sets
                // a rating of one, so the reopened form shows one filled star, then an empty one.
                phone.Do("tap " + Regex.Match(phone.Text, @"Bewertung: \[(\d+)\]").Groups[1].Value);
                phone.Tap("Knopf: Speichern");
                Assert.Contains("Frage Speichern: Daten speichern?", phone.Text);
                Assert.Contains("Meldung Hinweis: Daten von Anna B. gespeichert", phone.Do("yes"));
                // Reopening the form must show every value that was posted.
                var text = phone.Tap("Knopf: Formular");
                foreach (var shown in new[] { "Feld: Anna B.", "Auswahl: Tennis", "Auswahl: Groß", "(•) Vegetarisch", "Textfeld: Hallo", "[x] Newsletter" })
                    Assert.Contains(shown, text);
                Assert.Matches(@"Bewertung: \[\d+\] ★ \[\d+\] ☆", text);
            }
        }
    
        [Fact]
        public void FormAnswersSelectionErrorsAndCloseActions()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Mitglied suchen");
                // On the member search page, 1 is the number field and 2 the button. An unknown
                // number gives the error; a known one opens that member.
                Assert.Contains("Meldung Fehler: Kein Mitglied mit der Nummer 999", phone.Do("type 1 999", "tap 2"));
                Assert.Contains("=== Clara Dorn ===", phone.Do("type 1 1003", "tap 2"));
                phone.Back().Back().Tap("Knopf: Umfragen");
                // Voting before an answer is chosen must give the selection error.
                Assert.Contains("Meldung Fehler: Bitte wählen Sie eine Antwort", phone.Tap("Knopf: Abstimmen"));
                Assert.Contains("Meldung Hinweis: Danke für Ihre Stimme: See", phone.Do("tap " + phone.Number("See"), "tap " + phone.Number("Knopf: Abstimmen")));
                phone.Tap("Zur Abstimmung");
                // This vote is over, so the error comes with the web content that the answer
                // carries.
                var text = phone.Tap("Knopf: Abstimmen");
                Assert.Contains("Meldung Fehler: Die Abstimmung ist beendet.", text);
                Assert.Contains("Web: https://www.example.org/abstimmung", text);
                phone.Back().Back().Back().Tap("Knopf: Termine");
                // This row stays hidden until the training is accepted. Tap 1 on the detail page
                // accepts it, and the list shown afterwards must include the row.
                Assert.DoesNotContain("Vorstandssitzung", phone.Text);
                text = phone.Do("tap " + phone.Number("Zeile | Training"), "tap 1");
                Assert.Contains("Meldung Hinweis: Zusage gespeichert", text);
                Assert.Contains("Zeile | Vorstandssitzung", text);
            }
        }

        [Fact]
        public void SavedProfileKeepsTokenAndRebuildsStart()
        {
            using (var phone = new Phone(server: true).Login())
            {
                // The token is kept so it can be compared after the profile save rebuilds the
                // start page.
                var token = App.token;
                phone.Tap("Knopf: Profil");
                var text = phone.Do("type 1 Anna Maria Berger", "tap 3");
                Assert.Contains("Meldung Hinweis: Profil gespeichert", text);
                // The saved name comes back in a locked field.
                Assert.Contains("Feld (gesperrt): Anna Maria Berger", text);
                Assert.Equal(token, File.ReadAllText(Path.Combine(phone.Data, "token.txt")));
            }
        }

        [Fact]
        public void ListRowOpensDetailWithItsPlaceholdersStatusAndNumbers()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var text = phone.Tap("Knopf: Mitglieder");
                // A row line joins its icon, texts and badge with " | ".
                Assert.Contains("Zeile | Icon person | Bernd Christ | Kassenwart", text);
                Assert.Contains("Clara Dorn | Jugendtrainerin | Badge 3", text);
                text = phone.Tap("Anna Berger");
                Assert.Contains("=== Anna Berger ===", text);
                // Number, status and link come from the row's data filled into the detail page's
                // placeholders.
                Assert.Contains("Nr. 1, Status vorstand|mitglied, Link https://www.example.org/anna", text);
                Assert.Contains("Fußball 1001 Vorstand seit 2010 Ehrennadel", text);
                Assert.Contains("Web: Seit 2010 im Verein.", text);
                Assert.Contains("Knopf: Nur für den Vorstand", text);
                // The menu entry for the mobile number dials it.
                Assert.Contains("Wähle 0171 2345678", phone.Tap("Menü: Mobil: 0171 2345678"));
                Assert.Contains("Kontostand", phone.Tap("Kontextmenü: Kasse"));
                // Two backs return to the list. A member without board status must not get the
                // board-only button or the call entry.
                text = phone.Back().Back().Tap("Dieter Engel");
                Assert.DoesNotContain("Vorstand", text);
                Assert.DoesNotContain("anrufen", text);
                Assert.Contains("Web: https://www.example.org/ehrenmitglieder", phone.Back().Tap("Eva Fink"));
            }
        }

        [Fact]
        public void ListAnswersInfoAndErrorWithAction()
        {
            using (var phone = new Phone(server: true))
            {
                // This logs in by hand as a different account, not through Login. The rest of the
                // test expects that account to get an info answer for honours and a permission
                // error for the cash list.
                phone.Do("type 1 bernd", "type 2 tennis", "tap 3");
                phone.Tap("Knopf: Mehr");
                Assert.Contains("Zurzeit stehen keine Ehrungen an.", phone.Tap("Knopf: Ehrungen"));
                phone.Do("back", "back");
                phone.Tap("Knopf: Mitglieder");
                phone.Tap("Anna Berger");
                var text = phone.Tap("Kontextmenü: Kasse");
                Assert.Contains("Meldung Fehler: Keine Berechtigung für diese Liste.", text);
                // After the error, the detail page stays on the screen.
                Assert.Contains("=== Anna Berger ===", text);
            }
        }

        [Fact]
        public void SearchPostsSucheAndFiltersCachedListByName()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Abteilungen");
                // The query is typed in capitals, and the name written in mixed case must still
                // match.
                var text = phone.Do("tap " + phone.Number("Tennis"), "type 1 CHRIST");
                Assert.Contains("Bernd Christ", text);
                Assert.DoesNotContain("Dieter Engel", text);
                phone.Back().Back().Tap("Knopf: Mitglieder");
                // The member list opens its search from the context menu, and a search must filter
                // by name.
                text = phone.Do("tap " + phone.Number("Kontextmenü: Suchen"), "type 1 dorn");
                Assert.Contains("Clara Dorn", text);
                Assert.DoesNotContain("Anna Berger", text);
            }
        }

        [Fact]
        public void ChatShowsUnreadMessagesAndAppendsWhatIsWritten()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var text = phone.Tap("Knopf: Chat");
                // Messages are grouped under a line with their date; today's messages get today's
                // date.
                Assert.Contains("-- " + System.DateTime.Today.ToString("dd.MM.yyyy") + " --", text);
                Assert.Contains("-- Der Vereinschat ist eröffnet. --", text);
                Assert.Contains("« 18:30 Bernd Christ - NEUE NACHRICHT! Hallo zusammen!", text);
                Assert.Contains("» 21:00 Anna Berger Danke, Clara!", text);
                Assert.Contains("Link: Galerie", text);
                Assert.Contains("Chat-Bilder/sommer1.png", text);
                // The view scrolls to the first unread message.
                Assert.Contains("(gescrollt zu: 18:30 Bernd Christ", text);
                // A poll inside the chat takes its answer like a vote.
                Assert.Contains("Meldung Hinweis: Danke für Ihre Stimme", phone.Do("tap " + phone.Number("Ich fahre mit"), "tap " + phone.Number("Knopf: Antworten")));
                phone.Tap("Knopf: Schreiben");
                text = phone.Do("type 1 Bis gleich!", "tap 2");
                // The message just written is added at the end with its time, and the view scrolls
                // to the end.
                Assert.Matches(@"» \d\d:\d\d Anna Berger Bis gleich!\n\(gescrollt zu: Ende\)", text);
                // A push reloads the chat, after which nothing is marked as new any longer.
                text = phone.Do("push");
                Assert.DoesNotContain("NEUE NACHRICHT", text);
                Assert.Contains("Anna Berger Bis gleich!", text);
            }
        }

        [Fact]
        public void GalleryShowsEachPictureCachedWithItsText()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Galerie");
                var text = phone.Tap("Sommerfest");
                Assert.Contains("Bild 2 / 3", text);
                Assert.Contains("Web: Das Büfett\n    Fotos: Clara Dorn", text);
                // Each picture is downloaded into the Bildergalerie folder. The third one is
                // checked to show that pictures beyond the one on screen are stored too.
                Assert.True(File.Exists(Path.Combine(phone.Data, "Bildergalerie", "sommer3.png")));
            }
        }

        [Fact]
        public void HtmlFillsPlaceholdersAndLoadsWebservice()
        {
            using (var phone = new Phone(server: true).Login())
            {
                File.WriteAllText(Path.Combine(phone.Data, "config.txt"), "ansicht=gross\n");
                // The setting is written to config.txt and also set on the running page's
                // configuration, so the info page can show it without a restart.
                App.masterMainPage.configuration = new Ini("ansicht=gross\n");
                var text = phone.Tap("Menü: Info");
                Assert.Contains("Web: Hallo Gast", text);
                Assert.Contains("Version:  " + typeof(App).Assembly.GetName().Version, text);
                Assert.Contains("Token: " + App.token, text);
                Assert.Contains("Konto: 0", text);
                Assert.Contains("Einstellungen: ansicht: gross", text);
                Assert.Contains("Offline-Dateien:", text);
                Assert.Contains("Web: Die Geschäftsstelle ist dienstags", text);
                // The webservice answer is cached in the data folder as "hinweise".
                Assert.True(File.Exists(Path.Combine(phone.Data, "hinweise")));
            }
        }

        [Fact]
        public void QrCodeEncodesFieldValueAndText()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var text = phone.Tap("Knopf: Ausweis");
                // The QR code is drawn as block characters on the lines after its value.
                Assert.Contains("QR-Code: 1001\n██████████████ ", text);
                Assert.Contains("QR-Code: Vereinsportal\n", text);
            }
        }

        [Fact]
        public void ScannedCodesGoIntoTheirFieldsAndArePosted()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Scannen");
                Assert.Contains("Scanner: Align the barcode within the frame", phone.Tap("Knopf: Code scannen"));
                // "scan 1" passes the code to scanner element 1, which writes it into the field.
                Assert.Contains("Feld: T-4711", phone.Do("scan 1 T-4711"));
                Assert.Contains("Meldung Hinweis: Code T-4711 erfasst", phone.Tap("Knopf: Code senden"));
                // The scanner marked as scanning posts its code at once. The server's answer and
                // the filled field both show.
                var text = phone.Do("scan " + phone.Number("Scanner (scannt)") + " KARTE-42");
                Assert.Contains("Meldung Hinweis: Eintrittskarte KARTE-42 ist gültig", text);
                Assert.Contains("Feld: KARTE-42", text);
            }
        }

        [Fact]
        public void PhotoIsPostedAsBase64AndShownFromServer()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Kamera");
                // The host has no camera, so taking a photo gives an info message.
                Assert.Contains("Meldung Info: keine Kamera verfügbar", phone.Tap("Knopf: Foto aufnehmen"));
                phone.Back().Tap("Knopf: Foto");
                Assert.Contains("Meldung Fehler: Bitte zuerst ein Foto wählen", phone.Tap("Knopf: Foto hochladen"));
                var picture = Path.Combine(phone.Data, "bild.png");
                // A four-byte file is handed over with the picture command, and the page then
                // shows the image from a stream.
                File.WriteAllBytes(picture, new byte[] { 137, 80, 78, 71 });
                Assert.Contains("Bild: (Bild aus Datenstrom)", phone.Do("picture " + picture, "tap 1"));
                Assert.Contains("Meldung Hinweis: Foto gespeichert", phone.Tap("Knopf: Foto hochladen"));
                // After the upload, the photo page loads the image from the portal's fotosklein
                // path.
                Assert.Contains("Bild: " + phone.Portal.Url + "fotosklein/anna.png", phone.Back().Tap("Knopf: Foto"));
                phone.Back().Tap("Knopf: Kamera");
                Assert.Contains("Bild: (Bild aus Datenstrom)", phone.Do("tap 1"));
            }
        }

        [Fact]
        public void OpenFileDownloadsIntoDateienAndRefusesOtherFolders()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Dokumente");
                // Tapping a document asks first. "yes" downloads it into Dateien and opens it with
                // its MIME type.
                var text = phone.Do("tap " + phone.Number("Satzung"), "yes");
                Assert.Contains("Öffne Datei Satzung.pdf mit application/pdf: " + Path.Combine(phone.Data, "Dateien", "Satzung.pdf"), text);
                // A file that would land outside Dateien is refused, and nothing is written to the
                // data folder.
                Assert.Contains("Meldung Fehler: Download nicht möglich", phone.Do("tap " + phone.Number("Altes Protokoll"), "yes"));
                Assert.False(File.Exists(Path.Combine(phone.Data, "Protokoll.txt")));
                Assert.Contains("Meldung Fehler: Download nicht möglich", phone.Do("tap " + phone.Number("Kassenbericht"), "yes"));
                // From here the port returns one fixed answer that claims 1000 bytes but sends far
                // fewer before the connection closes. The incomplete download must fail.
                phone.Answer("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\nDie Beitragsordnung");
                Assert.Contains("Meldung Fehler: Download nicht möglich", phone.Do("tap " + phone.Number("Beitragsordnung"), "yes"));
                // The Satzung is already in Dateien, so it still opens while the port sends only
                // that broken answer.
                Assert.Contains("Öffne Datei Satzung.pdf", phone.Do("tap " + phone.Number("Satzung"), "yes"));
                foreach (var name in new[] { "Kassenbericht.pdf", "Beitragsordnung.txt" })
                    Assert.False(File.Exists(Path.Combine(phone.Data, "Dateien", name)));
                // The downloaded file must equal the portal's copy in the test output folder.
                Assert.Equal(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Portal", "dateien", "Satzung.pdf")), File.ReadAllText(Path.Combine(phone.Data, "Dateien", "Satzung.pdf")));
            }
        }

        [Fact]
        public void LinksOpenInAppOrOutside()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Mehr");
                // The website opens inside the app, while the PDF link is handed out with its full
                // portal address.
                Assert.Contains("=== Website ===\nWeb: https://www.example.org/verein", phone.Tap("Knopf: Website"));
                Assert.Contains("Öffne Adresse: " + phone.Portal.Url + "dateien/Satzung.pdf", phone.Back().Tap("Satzung (PDF)"));
                phone.Back().Tap("Knopf: Chat");
                Assert.Contains("Öffne Adresse: https://www.example.org/training", phone.Tap("Link: https://www.example.org/training"));
                Assert.Contains("Öffne Adresse: " + phone.Portal.Url + "bilder/sommer1.png", phone.Tap("Bild: "));
            }
        }

        [Fact]
        public void SettingsAreSavedToConfigAndShown()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Einstellungen");
                // Settings page elements: 1 is the size choice, 2 the note and 3 save. The choice
                // is stored as key=value lines in config.txt.
                phone.Do("pick 1 Groß", "type 2 Bitte anrufen", "tap 3");
                Assert.Equal("ansicht=gross\nnotiz=Bitte anrufen\n", File.ReadAllText(Path.Combine(phone.Data, "config.txt")));
                Assert.Contains("Gespeichert: ansicht: gross notiz: Bitte anrufen", phone.Tap("Knopf: Einstellungen").Replace("\n", " "));
                Assert.Contains("Auswahl: Groß", phone.Text);
                // The C# literal holds backslash-n pairs as text. Saving such a note must give no
                // error, and a restart must still read the config and reach the member page.
                Assert.DoesNotContain("Fehler", phone.Do("type 2 Bitte anrufen\\n\\nab 18 Uhr\\n\\nDanke", "tap 3"));
                Assert.Contains("Angemeldet als:", phone.Restart().Text);
            }
        }

        [Fact]
        public void ClearCacheDeletesAnswersAndReloadsLayout()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Do("tap " + phone.Number("Knopf: Mitglieder"), "back");
                // Opening the member list caches its answer as "mitglieder".
                Assert.True(File.Exists(Path.Combine(phone.Data, "mitglieder")));
                phone.Do("tap " + phone.Number("Cache löschen"), "yes");
                // Clearing the cache deletes cached answers. The layout is loaded again and saved,
                // so the member page still shows.
                Assert.False(File.Exists(Path.Combine(phone.Data, "mitglieder")));
                Assert.True(File.Exists(Path.Combine(phone.Data, "layout")));
                Assert.Contains("Angemeldet als:", phone.Text);
            }
        }

        [Fact]
        public void OtherActionsOfButtons()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var text = phone.Tap("Knopf: Mehr");
                // A layout element of an unknown type shows as a text line instead of breaking the
                // page.
                Assert.Contains("Unbekannter Typ: schieberegler", text);
                Assert.Contains("Alert Hinweis: Dies ist ein Hinweis.", phone.Tap("Knopf: Hinweis"));
                Assert.Contains("Meldung Fehler: Seite gibtsnicht nicht gefunden", phone.Tap("Unbekannte Seite"));
                Assert.Contains("Diese Seite hat die vorige ersetzt.", phone.Tap("Seite ersetzen"));
                Assert.Contains("Knopf: Start neu laden", phone.Tap("Zurück zu Mehr"));
                Assert.Contains("Angemeldet als:", phone.Tap("Start neu laden"));
                phone.Tap("Knopf: Mehr");
                phone.Tap("Beenden");
                // Quitting waits for the confirmation, so Quit is still false until "yes".
                Assert.False(phone.Screen.Quit);
                phone.Do("yes");
                Assert.True(phone.Screen.Quit);
            }
        }

        [Fact]
        public void ShortcutsTakeCaptionAndIconFromAnswer()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Mehr");
                // The shortcut takes its caption and icon from the server's answer.
                Assert.Contains("Verknüpfung angelegt: Termine (termine.png)", phone.Tap("Verknüpfung anlegen"));
                Assert.Contains("Verknüpfung entfernt: Termine", phone.Tap("Verknüpfung entfernen"));
            }
        }

        [Fact]
        public void BadgePageCountsRowsAndRowBadgeWidens()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var text = phone.Tap("Knopf: Nachrichten");
                Assert.Contains("App-Badge: 3", text);
                // The row count becomes both the app badge and the page title.
                Assert.Contains("===  (3) ===", text);
                // A three-digit badge is wider than a one-digit badge.
                Assert.Contains("Hallenbelegung | Neue Zeiten | Badge 123 (Breite 33.2)", text);
                Assert.Contains("Beitrag fällig | Bitte bis 31.01. überweisen | Badge 1 (Breite 20)", text);
            }
        }

        [Fact]
        public void RefreshPageReloadsOnPushAndWhenShownAfterTwoSeconds()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Nachrichten");
                Assert.Contains("Hallenbelegung\n    Die Halle ist neu belegt.", phone.Tap("Hallenbelegung"));
                Assert.Contains("Hallenbelegung", phone.Do("back"));
                // A push reloads the page, and the row just read is gone. The app badge drops from
                // three to two.
                var text = phone.Do("push");
                Assert.DoesNotContain("Hallenbelegung", text);
                Assert.Contains("App-Badge: 2", text);
                phone.Tap("Beitrag fällig");
                // Sleeping just over two seconds makes the page reload when it is shown again, so
                // the second row read is gone too.
                Thread.Sleep(2100);
                Assert.DoesNotContain("Beitrag fällig", phone.Do("back"));
            }
        }

        [Fact]
        public void FailingPageShowsErrorPageAndExceptionsAreReported()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Mehr");
                var text = phone.Tap("Defekte Seite");
                // A page the portal does not have leads to an error page that carries the HTTP
                // status text.
                Assert.Contains("Meldung Fehler: keine Daten empfangen, Not Found NotFound", text);
                Assert.Contains("Die Seite konnte nicht geladen werden.", text);
                Assert.Contains("Knopf: Start neu laden", phone.Tap("Knopf: Zurück"));
                Assert.Contains("Alert Fehler: The input string 'X' was not in a correct format.", phone.Tap("Fehlerhafte Seite"));
                // The exception is shown as an alert and also sent to the portal, whose log lines
                // Phone gathers in Reports.
                Assert.Contains("Fehlerbericht der App: The input string 'X'", phone.Reports);
            }
        }

        [Fact]
        public void ThemeChangeWhileAsleepSwitchesColoursOnIOS()
        {
            using (var phone = new Phone(server: true))
            {
                // Without iOS, a theme change while asleep leaves the colours unchanged.
                Assert.DoesNotContain("[dunkel]", phone.Do("sleep", "theme dark", "resume"));
                Assert.DoesNotContain("[dunkel]", phone.Restart(iOS: true).Text);
                // After a restart as iOS, the same steps switch to the dark colours, and switching
                // back to light removes them.
                Assert.Contains("[dunkel]", phone.Do("sleep", "theme dark", "resume"));
                Assert.DoesNotContain("[dunkel]", phone.Do("sleep", "theme light", "resume"));
            }
        }

        [Fact]
        public void PositionAnswersOnlyWithTokenAndService()
        {
            using (var phone = new Phone(server: true))
            {
                // Before login, a position request answers with the no-token error.
                Assert.Contains("Position: error:no token", phone.Do("position 48.1/11.5/520"));
                phone.Login();
                Assert.Contains("Position: 48.1/11.5/520", phone.Do("position 48.1/11.5/520"));
                string answer = null;
                CrossGeolocator.Current.IsGeolocationEnabled = false;
                // Geolocation is switched on again before the assertion, so a failing check cannot
                // leave it off for later tests. The answer is read right after the call, so the
                // callback must already have run.
                Common.GetGeoPos(result => answer = result);
                CrossGeolocator.Current.IsGeolocationEnabled = true;
                Assert.Equal("error:not enabled", answer);
                // With no position to hand, GetGeoPos reports that none is available.
                CrossGeolocator.Current.Position = null;
                Common.GetGeoPos(result => answer = result);
                Assert.Equal("error:not available", answer);
            }
        }

        [Fact]
        public void OfflineStartUsesCachedAnswersAndDownloads()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Dokumente");
                phone.Do("tap " + phone.Number("Satzung"), "yes");
                // The document is downloaded before the portal is stopped, so the restart, the
                // document list and the opened file all come from the data folder.
                phone.Portal.Dispose();
                var text = phone.Restart().Text;
                Assert.Contains("Angemeldet als:", text);
                Assert.Contains("Satzung", phone.Tap("Knopf: Dokumente"));
                Assert.Contains("Öffne Datei Satzung.pdf", phone.Do("tap " + phone.Number("Satzung"), "yes"));
                // The gallery was never opened while online, so no cached answer exists and no
                // rows show.
                Assert.DoesNotContain("Zeile", phone.Back().Tap("Knopf: Galerie"));
                // A portal that takes the call and never answers: after HttpClient's 100 s the
                // cached layout shows.
                phone.Answer(null).Restart().Screen.Pump(90000);
                Assert.Contains("Menü: Info", phone.Screen.Output());
            }
        }
    }
}
