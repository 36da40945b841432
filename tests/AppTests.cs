/*
 * Checks app parts that need no running portal: the start error, the rating bar, cache clearing
 * and logout. Without server: true the Phone builds the portal on a free port but never starts it,
 * so every request the app makes is refused. App.token and App.masterMainPage are static, so the
 * tests read them only after the Phone has started the app.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace TelroRel.Tests
{
    public class AppTests
    {
        [Fact]
        public void StartWithoutServerShowsError()
        {
            using (var phone = new Phone())
            {
                // The first load is refused, so the screen shows the connection error and has no
                // page to show.
                Assert.Contains("Meldung Fehler: Connection refused", phone.Text);
                Assert.Contains("(keine Seite)", phone.Text);
            }
        }

        [Fact]
        public void RatingBarFillsTappedStarsAndWritesField()
        {
            using (var phone = new Phone())
            {
                var field = new Entry();
                var rating = new RatingBar(5, field, 2);
                Assert.Equal("★★☆☆☆", string.Concat(rating.Children.Select(star => (star as Button).Text)));
                (rating.Children[3] as Button).SendClicked();
                Assert.Equal("4", field.Text);
                Assert.Equal("★★★★☆", string.Concat(rating.Children.Select(star => (star as Button).Text)));
            }
        }

        [Fact]
        public void CacheLoeschenKeepsTokenAndConfig()
        {
            using (var phone = new Phone(token: "t1"))
            {
                File.WriteAllText(Path.Combine(phone.Data, "config.txt"), "a=1\n");
                File.WriteAllText(Path.Combine(phone.Data, "liste"), "[]");
                App.masterMainPage.CacheLoeschen();
                // GetFiles returns names in no fixed order, so they are sorted first. The cached
                // answer "liste" must be gone, and the config and token files must stay.
                Assert.Equal(new[] { "config.txt", "token.txt" }, Directory.GetFiles(phone.Data).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void LogoutDropsToken()
        {
            using (var phone = new Phone(token: "t1"))
            {
                Assert.Equal("t1", App.token);
                App.masterMainPage.Logout();
                phone.Screen.Pump();
                // The checks follow Pump, so anything Logout left queued on the screen has run
                // first. The token file must be emptied, not deleted.
                Assert.Equal("", App.token);
                Assert.Equal("", File.ReadAllText(Path.Combine(phone.Data, "token.txt")));
            }
        }
    }
}
