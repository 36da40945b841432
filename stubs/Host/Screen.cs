// Stand-in for the phone's screen and touch: it starts the app, shows the page on top as text,
// numbers every element that a user can act on, and takes typed commands for what a finger, the
// camera, the gallery or the location service would do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace TelroRel.Host
{
    public class Screen : IDisposable
    {
        public readonly MainThread Main = new MainThread();
        public readonly PlatformServices Platform;
        public readonly Phone Phone = new Phone();
        public readonly App App;
        private readonly StringBuilder log = new StringBuilder();
        private readonly List<Action<string>> targets = new List<Action<string>>();
        private readonly HashSet<ScrollView> scrollViews = new HashSet<ScrollView>();
        private readonly Dictionary<ScrollView, string> scrolledTo = new Dictionary<ScrollView, string>();
        private AlertArguments question;
        private Page shownPage;

        /// <summary>
        /// Starts the app against the web service at url, with its data in dataFolder.
        /// </summary>
        public Screen(string url, string dataFolder, bool iOS = false)
        {
            Directory.CreateDirectory(dataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(dataFolder));
            Config.Url = url;
            SynchronizationContext.SetSynchronizationContext(Main);
            Main.Failed = ex => Print("Ausnahme: " + ex.Message);
            Platform = new PlatformServices(Main) { Print = Print, Platform = iOS ? Device.iOS : Device.Android };
            Device.PlatformServices = Platform;
            Phone.Print = Print;
            Plugin.Media.CrossMedia.Current.Picture = null;
            Plugin.Geolocator.CrossGeolocator.Current.Position = null;
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.RegisterSingleton<ITelroRel>(Phone);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
            App = new App();
            App.SendStart();
            Pump();
        }

        public bool Quit
        {
            get { return Platform.Quit; }
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        }

        private void Print(string line)
        {
            lock (log)
                log.AppendLine("> " + line);
        }

        private void OnAlert(Page page, AlertArguments args)
        {
            if (args.Accept == null || args.Cancel == null)
            {
                Print("Meldung " + args.Title + ": " + args.Message);
                // A one-button alert is answered true at once and only printed, while a phone
                // keeps it open until the user taps; a two-button question is kept until the yes
                // or no command sets its result.
                args.SetResult(true);
            }
            else
            {
                question = args;
                Print("Frage " + args.Title + ": " + args.Message + " (yes: " + args.Accept + ", no: " + args.Cancel + ")");
            }
        }

        /// <summary>
        /// Runs the app's main thread until it is idle: nothing queued, and no call open unless a
        /// question waits for the user.
        /// </summary>
        public void Pump(int timeout = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(timeout);
            while (!Quit && DateTime.Now < end)
            {
                Attach();
                bool idle = Main.Operations == 0 || question != null;
                if (!Main.RunOne(idle ? 50 : 100) && idle)
                    return;
            }
        }

        private Page TopPage()
        {
            var main = App.MainPage as NavigationPage;
            if (main == null)
                return App.MainPage;
            return main.Navigation.ModalStack.LastOrDefault() ?? main.CurrentPage;
        }

        /// <summary>
        /// What a renderer does: the page on top appears and is enabled, and scroll requests are
        /// carried out.
        /// </summary>
        private void Attach()
        {
            App.MainPage.IsPlatformEnabled = true;
            var top = TopPage();
            if (top != shownPage)
            {
                shownPage?.SendDisappearing();
                shownPage = top;
                if (top != null)
                {
                    top.IsPlatformEnabled = true;
                    top.SendAppearing();
                }
            }
            foreach (var page in App.MainPage.Navigation.NavigationStack)
                AttachScrollViews(page is ContentPage ? (page as ContentPage).Content : null);
        }

        private void AttachScrollViews(Element element)
        {
            if (element == null)
                return;
            if (element is ScrollView scroll && scrollViews.Add(scroll))
            {
                ((IScrollViewController)scroll).ScrollToRequested += (sender, e) =>
                {
                    // Nothing scrolls: the request only records the target label's text, or "Ende"
                    // for any other target, and reports the scroll finished at once, where a
                    // phone's renderer moves the view first.
                    scrolledTo[scroll] = e.Element is Label lbl ? LabelText(lbl) : "Ende";
                    ((IScrollViewController)scroll).SendScrollFinished();
                };
                ((IScrollViewController)scroll).SendScrollFinished();
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                AttachScrollViews(child);
        }

        /// <summary>
        /// Carries out one command line and returns what the phone printed and then the screen.
        /// </summary>
        public string Execute(string line)
        {
            try
            {
                Command(line.Trim());
            }
            catch (Exception ex)
            {
                Print("Befehl nicht ausgeführt: " + ex.Message);
            }
            Pump();
            return Output();
        }

        public string Output()
        {
            string printed;
            lock (log)
            {
                printed = log.ToString();
                log.Clear();
            }
            return printed + Render();
        }

        private void Command(string line)
        {
            var parts = line.Split(' ', 3);
            string arg = parts.Length > 1 ? line.Substring(parts[0].Length + 1) : "";
            switch (parts[0])
            {
                case "tap":
                    Target(parts[1])(null);
                    break;
                case "type":
                case "pick":
                case "scan":
                    Target(parts[1])(parts.Length > 2 ? parts[2].Replace("\\n", "\n") : "");
                    break;
                case "back":
                    App.MainPage.Navigation.PopAsync();
                    break;
                case "yes":
                case "no":
                    var answer = question;
                    question = null;
                    answer?.SetResult(parts[0] == "yes");
                    break;
                case "picture":
                    var picture = File.ReadAllBytes(arg);
                    Phone.Picture = picture;
                    Plugin.Media.CrossMedia.Current.Picture = picture;
                    break;
                case "position":
                    var pos = arg.Split('/').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    Plugin.Geolocator.CrossGeolocator.Current.Position = new Plugin.Geolocator.Abstractions.Position { Latitude = pos[0], Longitude = pos[1], Altitude = pos[2] };
                    Common.GetGeoPos(result => Print("Position: " + result));
                    break;
                case "push":
                    App.layoutPage?.RefreshListView();
                    break;
                case "sleep":
                    App.SendSleep();
                    break;
                case "resume":
                    App.SendResume();
                    break;
                case "theme":
                    Platform.Theme = arg == "dark" ? OSAppTheme.Dark : OSAppTheme.Light;
                    break;
                case "quit":
                    Platform.QuitApplication();
                    break;
                default:
                    Print("Unbekannter Befehl: " + parts[0]);
                    break;
            }
        }

        private Action<string> Target(string number)
        {
            int n = Convert.ToInt32(number);
            if (n < 1 || n > targets.Count)
                throw new ArgumentException("kein Element " + number);
            return targets[n - 1];
        }

        private string Number(Action<string> target)
        {
            targets.Add(target);
            return "[" + targets.Count + "] ";
        }

        /// <summary>
        /// The page on top as text; every element that a user can act on gets a number.
        /// </summary>
        public string Render()
        {
            targets.Clear();
            var sb = new StringBuilder();
            var page = TopPage();
            if (page == null)
                return sb.AppendLine("(keine Seite)").ToString();
            Phone.Badges.TryGetValue(page, out var badge);
            sb.AppendLine("=== " + page.Title + (string.IsNullOrEmpty(badge) ? "" : " (" + badge + ")") + (page.BackgroundColor != Color.Default && page.BackgroundColor.Luminosity < 0.5 ? " [dunkel]" : "") + " ===");
            foreach (var item in page.ToolbarItems)
            {
                var menu = item;
                sb.AppendLine(Number(_ => ((IMenuItemController)menu).Activate()) + (menu.Order == ToolbarItemOrder.Secondary ? "Kontextmenü: " : "Menü: ") + menu.Text);
            }
            if (page is ZXingScannerPage scanner)
                sb.AppendLine(Number(code => scanner.Scanned(new ZXing.Result(code, null, null, ZXing.BarcodeFormat.QR_CODE))) + "Scanner: " + scanner.DefaultOverlayTopText);
            else if (page is CarouselPage carousel)
            {
                foreach (var child in carousel.Children)
                    RenderView(sb, child.Content, "");
            }
            else if (page is ContentPage content)
                RenderView(sb, content.Content, "");
            return sb.ToString();
        }

        private void RenderView(StringBuilder sb, View view, string indent)
        {
            if (view == null || !view.IsVisible)
                return;
            switch (view)
            {
                case ActivityIndicator waiting:
                    if (waiting.IsRunning)
                        sb.AppendLine(indent + "(lädt …)");
                    break;
                case Label label:
                    RenderLabel(sb, label, indent);
                    break;
                case Button button:
                    sb.AppendLine(indent + Number(_ => button.SendClicked()) + "Knopf: " + button.Text.Replace("\n", " ") + (button.IsEnabled ? "" : " (gesperrt)"));
                    break;
                case ImageButton imageButton:
                    sb.AppendLine(indent + Number(_ => imageButton.SendClicked()) + "Bildknopf: " + SourceText(imageButton.Source));
                    break;
                case ZXingBarcodeImageView qrcode:
                    sb.AppendLine(indent + "QR-Code: " + qrcode.BarcodeValue);
                    DrawMatrix(sb, qrcode.Matrix, indent);
                    break;
                case Image image:
                    var tap = image.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    sb.AppendLine(indent + (tap == null ? "" : Number(_ => tap.SendTapped(image))) + "Bild: " + SourceText(image.Source));
                    break;
                case Entry entry:
                    sb.AppendLine(indent + Number(text => entry.Text = text ?? entry.Text) + "Feld" + (entry.IsPassword ? " (Passwort)" : "") + (entry.IsEnabled ? "" : " (gesperrt)") + ": " + entry.Text);
                    break;
                case Editor editor:
                    sb.AppendLine(indent + Number(text => editor.Text = text ?? editor.Text) + "Textfeld: " + editor.Text);
                    break;
                case SearchBar search:
                    sb.AppendLine(indent + Number(text => search.Text = text ?? search.Text) + "Suche: " + search.Text);
                    break;
                case Picker picker:
                    var options = picker.ItemsSource == null ? new List<object>() : picker.ItemsSource.Cast<object>().ToList();
                    // Options are shown and matched by ToString, ignoring ItemDisplayBinding,
                    // which a phone's picker uses for its labels.
                    sb.AppendLine(indent + Number(text => picker.SelectedItem = options.First(o => o.ToString() == text)) + "Auswahl: " + picker.SelectedItem + " (" + string.Join(" | ", options) + ")");
                    break;
                case DatePicker date:
                    // The date is shown and typed as dd.MM.yyyy whatever the picker's Format,
                    // which a phone's date picker uses for its display.
                    sb.AppendLine(indent + Number(text => date.Date = DateTime.ParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture)) + "Datum: " + date.Date.ToString("dd.MM.yyyy"));
                    break;
                case RadioButton radio:
                    sb.AppendLine(indent + Number(_ => radio.IsChecked = true) + (radio.IsChecked ? "(•) " : "( ) ") + radio.Content);
                    break;
                case RatingBar rating:
                    sb.AppendLine(indent + "Bewertung: " + string.Concat(rating.Children.OfType<Button>().Select(star => Number(_ => star.SendClicked()) + star.Text + " ")));
                    break;
                case Xamarin.Plugin.Calendar.Controls.Calendar calendar:
                    var days = (calendar.Content as StackLayout).Children;
                    sb.AppendLine(indent + "Kalender " + (days[0] as Label).Text + " (* Termin):");
                    var line = new StringBuilder(indent);
                    foreach (var day in days.OfType<Button>())
                    {
                        var date = new DateTime(calendar.MonthYear.Year, calendar.MonthYear.Month, Convert.ToInt32(day.Text));
                        line.Append(Number(_ => day.SendClicked()) + day.Text + (calendar.Events.ContainsKey(date) ? "* " : " "));
                    }
                    sb.AppendLine(line.ToString());
                    break;
                case ZXingScannerView scanview:
                    sb.AppendLine(indent + Number(code => scanview.Scanned(new ZXing.Result(code, null, null, ZXing.BarcodeFormat.QR_CODE))) + "Scanner" + (scanview.IsScanning ? " (scannt)" : ""));
                    break;
                case WebView web:
                    if (web.Source is HtmlWebViewSource html)
                        sb.AppendLine(indent + "Web: " + HtmlText(html.Html));
                    else if (web.Source is UrlWebViewSource url)
                        sb.AppendLine(indent + "Web: " + url.Url);
                    break;
                case ListView list:
                    RenderList(sb, list, indent);
                    break;
                case TableView table:
                    foreach (var section in table.Root)
                        foreach (var cell in section.OfType<SwitchCell>())
                            sb.AppendLine(indent + Number(_ => cell.On = !cell.On) + (cell.On ? "[x] " : "[ ] ") + cell.Text);
                    break;
                case ScrollView scroll:
                    RenderView(sb, scroll.Content, indent);
                    if (scrolledTo.TryGetValue(scroll, out var target))
                        sb.AppendLine(indent + "(gescrollt zu: " + target + ")");
                    break;
                case Badge badge:
                    sb.AppendLine(indent + "Badge: " + badge.Text + " (Breite " + badge.WidthRequest + ")");
                    break;
                case ContentView contentView:
                    RenderView(sb, contentView.Content, indent);
                    break;
                case Grid grid:
                    foreach (var child in grid.Children)
                        RenderView(sb, child, indent + (Grid.GetColumnSpan(child) == 2 ? (Grid.GetColumn(child) == 0 ? "« " : "» ") : ""));
                    break;
                case Layout<View> layout:
                    foreach (var child in layout.Children)
                        RenderView(sb, child, indent);
                    break;
            }
        }

        private void RenderLabel(StringBuilder sb, Label label, string indent)
        {
            sb.AppendLine(indent + LabelText(label));
            if (label.FormattedText == null)
                return;
            foreach (var span in label.FormattedText.Spans)
            {
                var tap = span.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                    sb.AppendLine(indent + "  " + Number(_ => tap.SendTapped(label)) + "Link: " + span.Text);
            }
        }

        private static string LabelText(Label label)
        {
            if (label.FormattedText != null)
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text)).Replace("\n", " ");
            return (label.HorizontalTextAlignment == TextAlignment.Center ? "-- " + label.Text + " --" : label.Text);
        }

        private void RenderList(StringBuilder sb, ListView list, string indent)
        {
            if (list.ItemsSource == null)
                return;
            int index = 0;
            foreach (var item in list.ItemsSource)
            {
                int row = index++;
                // A phone draws the whole cell; here a fresh cell is made for each item on every
                // render, and only Labels with text, visible Badges and Images with a source
                // placed directly in the template's Grid are listed, so the template's view has to
                // be a Grid.
                var cell = list.ItemTemplate.CreateContent() as ViewCell;
                cell.BindingContext = item;
                var texts = new StringBuilder();
                foreach (var child in (cell.View as Grid).Children)
                {
                    if (child is Label label && !string.IsNullOrEmpty(label.Text))
                        texts.Append(" | " + label.Text);
                    else if (child is Badge badge && badge.IsVisible)
                        texts.Append(" | Badge " + badge.Text + " (Breite " + badge.WidthRequest + ")");
                    else if (child is Image icon && icon.Source != null)
                        texts.Append(" | Icon " + SourceText(icon.Source));
                }
                sb.AppendLine(indent + Number(_ => list.NotifyRowTapped(row, null)) + "Zeile" + texts);
            }
        }

        private static string SourceText(ImageSource source)
        {
            if (source is UriImageSource uri)
                return uri.Uri.ToString();
            if (source is FileImageSource file)
                return file.File;
            if (source is StreamImageSource)
                return "(Bild aus Datenstrom)";
            return "";
        }

        private static string HtmlText(string html)
        {
            // A phone's WebView renders the markup; here br, hr, closing h3 and closing p become
            // line breaks, all other tags are dropped and entities stay as written, so
            // "<p>A</p><b>B</b>" gives "A" with an indented "B" on the next line.
            html = Regex.Replace(html, "<br>|<hr>|</h3>|</p>", "\n", RegexOptions.IgnoreCase);
            return Regex.Replace(html, "<.*?>", "").Trim().Replace("\n", "\n    ");
        }

        /// <summary>
        /// Draws the code one character a module, read off its finder pattern's width.
        /// </summary>
        private static void DrawMatrix(StringBuilder sb, ZXing.Common.BitMatrix matrix, string indent)
        {
            if (matrix == null)
                return;
            int x0 = -1, y0 = 0;
            for (y0 = 0; y0 < matrix.Height && x0 < 0; y0++)
                for (int x = 0; x < matrix.Width && x0 < 0; x++)
                    if (matrix[x, y0])
                        x0 = x;
            y0--;
            int run = 0;
            while (matrix[x0 + run, y0])
                run++;
            int module = Math.Max(1, run / 7);
            for (int y = y0 + module / 2; y < matrix.Height - x0 + module / 2; y += module)
            {
                var line = new StringBuilder(indent);
                for (int x = x0 + module / 2; x < matrix.Width - x0 + module / 2; x += module)
                    line.Append(matrix[x, y] ? "██" : "  ");
                sb.AppendLine(line.ToString());
            }
        }
    }
}
