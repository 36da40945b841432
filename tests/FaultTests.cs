/*
 * Regression tests for LayoutPage, each run logged in against the started portal. Every step goes
 * through Phone: an element is tapped by the number printed before its line, and the assertions
 * read the text that the last command left on the screen.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TelroRel.Tests
{
    /// <summary>
    /// The faults of LayoutPage that stopped jobs, each on the server's layout.
    /// </summary>
    public class FaultTests
    {
        [Fact]
        public void CalendarDayPickedAfterListLoadedSearchesThatDay()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var month = phone.Tap("Knopf: Termine");
                Assert.Contains("Zeile | Weihnachtsfeier", month);
                Assert.DoesNotContain("Vorstandssitzung", month);
                // Today's day number carries an asterisk in the month view.
                Assert.Matches(@"\] " + DateTime.Today.Day + @"\* ", month);
                // A day of this month without the Weihnachtsfeier (today and in ten days).
                var day = DateTime.Today.AddDays(DateTime.Today.AddDays(2).Month == DateTime.Today.Month ? 2 : -1);
                // The regex takes the element number printed before that day. The asterisk is
                // optional, so the match works whether or not the day is marked.
                var text = phone.Do("tap " + Regex.Match(phone.Text, @"\[(\d+)\] " + day.Day + @"\*? ").Groups[1].Value);
                Assert.Contains("Suche: " + day.ToString("dd.MM.yyyy"), text);
                Assert.DoesNotContain("Weihnachtsfeier", text);
            }
        }

        [Fact]
        public void IconsAfterRowWithoutIconAreDownloaded()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Mitglieder");
                // Icons load beside the main thread, so the file is polled every 50 ms, 100 times
                // at most, for about five seconds.
                Assert.True(Phone.Eventually(() => File.Exists(Path.Combine(phone.Data, "Icons", "ehre.png"))));
            }
        }

        [Fact]
        public void CheckboxWithoutDetailsStartsOff()
        {
            using (var phone = new Phone(server: true).Login())
            {
                var text = phone.Tap("Knopf: Formular");
                Assert.Contains("[x] Vereinsreisen", text);
                Assert.Contains("[ ] Newsletter", text);
            }
        }

        [Fact]
        public void SearchWithoutServerFiltersCachedListOfSelection()
        {
            using (var phone = new Phone(server: true).Login())
            {
                phone.Tap("Knopf: Abteilungen");
                phone.Tap("Zeile | Fußball");
                // The portal is stopped only after the list was opened and cached. The search must
                // then filter that cached list instead of asking the server.
                phone.Portal.Dispose();
                var text = phone.Do("type " + phone.Number("Suche:") + " dorn");
                Assert.Contains("Clara Dorn", text);
                Assert.DoesNotContain("Anna Berger", text);
            }
        }
    }
}
