/*
 * Builds a Xamarin.Forms page's content at runtime from a PageItem description. Each entry in its
 * controls list becomes a view appended to a StackLayout, and each input view is recorded in
 * postFields. Buttons and toolbar items later turn those values into a JSON object and post it
 * through Common.CallWebservice. Server replies are plain strings: an "ERROR:" prefix shows an
 * alert and may name a follow-up "|ACTION:", "INFO:" swaps content for a label, and anything else
 * is JSON that fills a ListView, a chat grid or field values. ExecuteAction dispatches "#"
 * commands, URLs and page names, pushing child pages that keep this one as ParentPage so they can
 * reload it. Replace fills #...# placeholders in webservice names, captions and actions with
 * values from the selected item Auswahl, the token, the configuration and current field values.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Newtonsoft.Json;
using Xamarin.Plugin.Calendar.Models;
using System.ComponentModel;
using ZXing.Net.Mobile.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

namespace TelroRel
{
    public class LayoutPage
    {
        /// <summary>
        /// The page this object fills. Its Content is replaced on every build, and its Navigation
        /// is used for every push and pop.
        /// </summary>
        private Page Page;
        /// <summary>
        /// The ListView created by the most recent "listview" control. The reload paths assign its
        /// ItemsSource.
        /// </summary>
        private ListView listview;
        /// <summary>
        /// The control whose webservice feeds either the ListView or the chat grid. Both "listview"
        /// and "chat" controls set it, and RefreshListView and ListViewWebservice read its
        /// webservice name.
        /// </summary>
        private ControlItem listviewControlItem;
        /// <summary>
        /// Maps post keys to input views such as Entry, Picker, RadioButton or SwitchCell.
        /// InitBuildControls recreates it, BuildControls fills it and GetPostFields reads it. Keys
        /// must be unique within one build, because Dictionary.Add throws on a duplicate and ends
        /// the build in the catch.
        /// </summary>
        private Dictionary<string, object> postFields;
        private MainPage MainPage;
        /// <summary>
        /// The LayoutPage that pushed this one. #closereload, #closereloadlistview and #refreshchat
        /// call back into it after popping.
        /// </summary>
        private LayoutPage ParentPage;
        private PageItem PageItem;
        /// <summary>
        /// The selected list item. Its fields replace the #ID#, #CAPTION# and similar placeholders,
        /// and it also supplies the carousel links and the dial numbers.
        /// </summary>
        private ListItem Auswahl;
        /// <summary>
        /// Set while a "calendar" control is present. While it is non-null, ListViewBuildList
        /// collects event dates from extra4 and filters by today's date.
        /// </summary>
        private Xamarin.Plugin.Calendar.Controls.Calendar Cal;
        /// <summary>
        /// The chat grid that ChatAddRow appends rows to, one Auto row per entry.
        /// </summary>
        private Grid grid;
        /// <summary>
        /// Preview image for a photo control. The #bildauswahl and #camera actions replace its
        /// source after a picture is taken or chosen.
        /// </summary>
        private Image fotoimage;
        /// <summary>
        /// The ScrollView of either a "scrollview" page or a chat control. ScrollToGridEnd and
        /// ScrollToControl only scroll when it is set.
        /// </summary>
        private ScrollView view;
        /// <summary>
        /// The spinner that ShowWaiting toggles. It is null until a top-level build or a webservice
        /// load creates one.
        /// </summary>
        private ActivityIndicator waiting;
        /// <summary>
        /// The layout currently being built. BuildControls overwrites it on every call, nested
        /// calls included, so after a nested build it points at the nested layout. ShowWaiting
        /// enables and disables the Buttons among its direct children.
        /// </summary>
        private StackLayout stackLayout;
        private long AccountID;
        /// <summary>
        /// DateTime ticks of the last Init call. Zero means the page has never been built.
        /// </summary>
        private long lasttick;

        /// <summary>
        /// Only stores state and sets up the toolbar here: menu entries become primary items and
        /// context entries secondary ones. The content is built later, when the page first appears.
        /// </summary>
        public LayoutPage(Page page, PageItem item, MainPage mainPage, LayoutPage parentPage, ListItem auswahl = null, long accountid = 0)
        {
            Page = page;
            this.PageItem = item;
            this.Auswahl = auswahl;
            this.MainPage = mainPage;
            this.ParentPage = parentPage;
            this.AccountID = accountid;
            lasttick = 0;
            Page.BackgroundColor = AppColors.Back;
            Page.ToolbarItems.Clear();
            AddToolbarItems(item.menu, ToolbarItemOrder.Primary);
            AddToolbarItems(item.context, ToolbarItemOrder.Secondary);
            page.Appearing += Page_Appearing;
        }

        /// <summary>
        /// Registers this object as the app's current layout page each time the page is shown, then
        /// decides whether to rebuild.
        /// </summary>
        private void Page_Appearing(object sender, EventArgs e)
        {
            App.layoutPage = this;
            // Always builds on the first appearance. After that, only pages whose name starts with
            // "refresh" rebuild, and only when more than 20,000,000 ticks have passed since the
            // last build; at 100 ns per tick that is two seconds. Reappearing 1.5 s after a build
            // does nothing.
            if (lasttick == 0 || (PageItem.name.StartsWith("refresh") && DateTime.Now.Ticks - lasttick > 20000000L))
            {
                Init();
            }
        }

        /// <summary>
        /// Picks where the initial field values come from: a webservice load, the saved
        /// configuration for the "config" page, or no values at all. It then hands off to
        /// InitBuildControls.
        /// </summary>
        private void Init()
        {
            // The time is stored before the asynchronous load starts, so an Appearing during the
            // load sees a recent build and does not start a second one.
            lasttick = DateTime.Now.Ticks;

            // Clearing the spinner makes ShowWaiting a no-op on the paths without a webservice,
            // until BuildControls creates a new indicator.
            waiting = null;
            try
            {
                if (!string.IsNullOrEmpty(this.PageItem.webservice))
                {
                    // A temporary layout with a running spinner is shown while the values load.
                    // InitBuildControls replaces the whole Content once the reply arrives.
                    stackLayout = new StackLayout();
                    stackLayout.Margin = new Thickness(10);
                    stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                    waiting = new ActivityIndicator();
                    ShowWaiting(true);
                    waiting.Color = AppColors.Waiting;
                    stackLayout.Children.Add(waiting);
                    (Page as ContentPage).Content = stackLayout;
                    Common.CallWebservice(
                        Replace(this.PageItem.webservice),
                        (result) => {
                            // An empty reply means no values. Otherwise the reply must be a flat
                            // JSON object of strings. For example, {"name":"A"} prefills every
                            // control whose value is "name" with "A".
                            Dictionary<string, string> fields = result == "" ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                            InitBuildControls(this.PageItem, fields);
                        },
                        (result) => {
                            // On failure the message is shown, and the page named "error" is built
                            // in place of this one, without values.
                            Page.DisplayAlert("Fehler", result, "OK");
                            PageItem fehlerpage = Common.GetPage("error");
                            InitBuildControls(fehlerpage);
                        },
                        true
                    );
                }
                else if (this.PageItem.name == "config")
                {
                    // The config page takes its initial values straight from the parsed
                    // configuration file, with no server call.
                    InitBuildControls(this.PageItem, this.MainPage.configuration.data);
                }
                else
                {
                    InitBuildControls(this.PageItem);
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported to the server as a webservice name that starts with
                // "exeption:", followed by the message and stack trace. It is then shown through
                // the platform Alert, if the dependency service resolves. The same pattern recurs
                // throughout this class.
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                ITelroRel interf = DependencyService.Get<ITelroRel>();
                interf?.Alert("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Creates a fresh postFields and chooses the outer container by item.type: a set of
        /// carousel child pages, a ScrollView, or the plain built layout.
        /// </summary>
        private void InitBuildControls(PageItem item, Dictionary<string, string> fields = null)
        {
            try
            {
                // A new dictionary per build keeps keys from an earlier build from colliding with
                // the Add calls below.
                postFields = new Dictionary<string, object>();

                // The page must be a CarouselPage here. It gets one child per newline-separated
                // entry in Auswahl.link, so "a\nb" gives two picture pages.
                if (item.type == "carousel")
                {
                    var links = Auswahl.link.Split('\n');
                    var page = Page as CarouselPage;
                    foreach (string link in links)
                    {
                        var picpage = new ContentPage();
                        page.Children.Add(picpage);
                        // On iOS each picture page is built lazily when it first appears. The
                        // StackLayout check stops it from being rebuilt on later appearances. On
                        // other platforms all pages are built up front.
                        if (Common.iOS)
                        {
                            picpage.Appearing += (sender, e) =>
                            {
                                if (!(picpage.Content is StackLayout))
                                    ShowBildAusBildergalerie(picpage, links, link);
                            };
                        }
                        else
                        {
                            ShowBildAusBildergalerie(picpage, links, link);
                        }
                    }
                }
                else if (item.type == "scrollview")
                {
                    // Stored in the view field, so the scroll helpers can act on this page's
                    // ScrollView.
                    view = new ScrollView();
                    view.Content = BuildControls(new StackLayout(), item.controls, fields);
                    (Page as ContentPage).Content = view;
                }
                else
                {
                    (Page as ContentPage).Content = BuildControls(new StackLayout(), item.controls, fields);
                }
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                ITelroRel interf = DependencyService.Get<ITelroRel>();
                interf?.Alert("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Fills one carousel page with a "Bild n / total" header, the image, and a WebView with
        /// the entry's text and the selected item's html.
        /// </summary>
        private void ShowBildAusBildergalerie(ContentPage picpage, string[] links, string link)
        {
            picpage.Padding = new Thickness(10, 10, 10, 0);
            var layout = new StackLayout();
            // Computes the 1-based position of link within links. With links [a, b, c] and link b,
            // nr is 2. If an entry appears twice, the first match counts.
            int nr = 0;
            foreach (var l in links)
            {
                nr++;
                if (l == link)
                    break;
            }
            // Common.Parse is handed link by reference. Its return value becomes the image
            // request, and whatever it leaves in link becomes the text shown above the HTML.
            string rest = Common.Parse(ref link, "#");
            string filepart = rest;
            // Extracts the text between "&file=" and the next "&" as the local cache file name.
            // For a rest of "x&file=a.jpg&w=1", filename is "a.jpg".
            Common.Parse(ref filepart, "&file=");
            string filename = Common.Parse(ref filepart, "&");
            layout.Children.Add(GetLabel("Bild " + nr.ToString() + " / " + links.Length.ToString(), false, true));
            // A height of 200 and no full-size Uri, so the image gets no tap handler.
            layout.Children.Add(GetImage(Common.GetUri("action=" + rest), null, "Bildergalerie", filename, 200));

            var web = GetWebView();
            // The <HR> separator is only inserted when link still has text. Placeholders are
            // replaced before FormatHtml wraps everything in a styled HTML body.
            web.Source = new HtmlWebViewSource { Html = FormatHtml(Replace(link + (link == "" ? "" : "<HR>") + Auswahl.html)) };
            layout.Children.Add(web);
            picpage.Content = layout;
        }

        /// <summary>
        /// Walks controls in order, appends one view per control, and registers inputs in
        /// postFields. A non-null postprefix marks a nested build, from a "controls" item or a chat
        /// row: its keys get the prefix and no spinner is added. The layout is returned even after
        /// an exception, holding the controls built so far.
        /// </summary>
        private StackLayout BuildControls(StackLayout stacklayout, List<ControlItem> controls, Dictionary<string, string> fields = null, string postprefix = null)
        {
            // Assigning the field rather than a local means nested calls redirect stackLayout.
            // ChatAddRow relies on this to pick up the nested layout after its call.
            stackLayout = stacklayout;
            try
            {
                stackLayout.Margin = new Thickness(10);
                stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;

                // Only top-level builds add a new spinner. It starts hidden, because
                // ShowWaiting(false) runs before it is added.
                if (postprefix == null)
                {
                    waiting = new ActivityIndicator();
                    ShowWaiting(false);
                    waiting.Color = AppColors.Waiting;
                    stackLayout.Children.Add(waiting);
                }
                foreach (ControlItem ctl in controls)
                {
                    // IsActionVisible returns null to hide the control. A non-empty result is a
                    // phone number from a DIAL: action, which is appended to the caption on a
                    // second line.
                    string p = IsActionVisible(ctl);
                    if (p == null)
                        continue;
                    if (ctl.type == "button")
                    {
                        if (p != "")
                            p = "\n" + p;
                        var button = GetButton(Replace(ctl.caption) + p, ctl);
                        // The handler captures postprefix, so a button inside a nested group posts
                        // only that group's fields, with the prefix stripped.
                        button.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
                        stackLayout.Children.Add(button);

                        // Photo actions add a hidden "foto" Entry that later receives the picture
                        // as base64. The preview shows the existing photo from the server's
                        // fotosklein folder when the loaded values contain "foto". A page can hold
                        // one photo control, since a second Add of "foto" throws.
                        if (ctl.action == "#bildauswahl" || ctl.action == "#camera")
                        {
                            postFields.Add("foto", new Entry());
                            string foto = fields != null && fields.ContainsKey("foto") ? fields["foto"] : "";
                            fotoimage = new Image();
                            if (!string.IsNullOrEmpty(foto))
                                fotoimage.Source = Common.Url + "fotosklein/" + foto;
                            stackLayout.Children.Add(fotoimage);
                        }

                        // The #scan action needs a hidden Entry keyed by the bare ctl.name,
                        // without prefix. ExecuteAction writes the scanned text into it and makes
                        // it visible.
                        if (ctl.action == "#scan")
                        {
                            var field = new Entry();
                            field.IsVisible = false;
                            stackLayout.Children.Add(field);
                            postFields.Add(ctl.name, field);
                        }
                    }
                    else if (ctl.type == "buttonimage")
                    {
                        var bnimage = new ImageButton();
                        bnimage.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack);
                        // The caption is used as the image source after placeholder replacement,
                        // so it holds an image path or URL rather than text.
                        bnimage.Source = Replace(ctl.caption);
                        bnimage.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
                        stackLayout.Children.Add(bnimage);
                    }
                    else if (ctl.type == "buttonbild")
                    {
                        // Two equal-width buttons share one ControlItem. Each one sets ctl.action
                        // before calling ButtonClick, so the object keeps whichever action was
                        // tapped last.
                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                        var button1 = GetButton("Bildauswahl", ctl);
                        button1.Clicked += (sender, e) => { ctl.action = "#bildauswahl"; ButtonClick(ctl, postprefix); };

                        var button2 = GetButton("Kamera", ctl);
                        button2.Clicked += (sender, e) => { ctl.action = "#camera"; ButtonClick(ctl, postprefix); };

                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                        stackLayout.Children.Add(grid);
                        grid.Children.Add(button1, 0, 0);
                        grid.Children.Add(button2, 1, 0);

                        // Same hidden "foto" field and preview as the photo buttons above, with
                        // the same limit of one per page.
                        postFields.Add("foto", new Entry());
                        string foto = fields != null && fields.ContainsKey("foto") ? fields["foto"] : "";
                        fotoimage = new Image();
                        if (!string.IsNullOrEmpty(foto))
                            fotoimage.Source = Common.Url + "fotosklein/" + foto;
                        stackLayout.Children.Add(fotoimage);
                    }
                    else if (ctl.type == "image")
                    {
                        var image = new Image();
                        // ctl.value becomes the image source through the implicit string
                        // conversion. No placeholder replacement is applied here.
                        image.Source = ctl.value;
                        stackLayout.Children.Add(image);
                    }
                    else if (ctl.type == "label")
                    {
                        var lbl = GetLabel(Replace(ctl.caption), false, false, ctl);
                        stackLayout.Children.Add(lbl);
                    }
                    else if (ctl.type == "html")
                    {
                        var web = GetWebView();
                        HtmlWebViewSource htmlSource = new HtmlWebViewSource();
                        // With a webservice, the HTML arrives asynchronously and the WebView is
                        // added empty first. No failure callback is given, so a failed call leaves
                        // it blank.
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            Common.CallWebservice(Replace(ctl.webservice),
	                            (result) => {
	                                htmlSource.Html = FormatHtml(result);
	                                web.Source = htmlSource;
	                            },
	                            null,
	                            true
							);
                        }
                        else
                        {
                            htmlSource.Html = FormatHtml(Replace(ctl.caption));
                            web.Source = htmlSource;
                        }
                        stackLayout.Children.Add(web);
                    }
                    else if (ctl.type == "calendar")
                    {
                        // Dates before today cannot be picked. Event dates are filled in later by
                        // ListViewBuildList from the list's extra4 values.
                        Cal = new Xamarin.Plugin.Calendar.Controls.Calendar();
                        Cal.MonthYear = DateTime.Now;
                        Cal.MinimumDate = DateTime.Now;
                        Cal.VerticalOptions = LayoutOptions.FillAndExpand;
                        Cal.HorizontalOptions = LayoutOptions.FillAndExpand;
                        Cal.BackgroundColor = AppColors.Back;
                        Cal.YearLabelColor = AppColors.ButtonText;
                        Cal.MonthLabelColor = AppColors.ButtonText;
                        Cal.TodayFillColor = Color.White;
                        Cal.TodayOutlineColor = AppColors.TitleBack;
                        Cal.SelectedDayBackgroundColor = AppColors.ListViewSelected;
                        Cal.EventIndicatorType = Xamarin.Plugin.Calendar.EventIndicatorType.BackgroundFull;
                        Cal.EventTemplate = new DataTemplate();
                        Cal.SelectedDateColor = AppColors.Back;
                        Cal.EventIndicatorColor = Color.LightGray;
                        Cal.EventIndicatorSelectedColor = Color.LightGray;
                        Cal.SelectedDayTextColor = Color.Yellow;
                        Cal.Culture = System.Globalization.CultureInfo.CurrentCulture;
                        // Choosing a date writes it as dd.MM.yyyy into every SearchBar in
                        // postFields. For a fieldsearch control that raises TextChanged, which
                        // posts the new search through ButtonClick.
                        Cal.PropertyChanged += (sender, e) =>
                        {
                            if (e.PropertyName == "SelectedDate")
                            {
                                foreach (KeyValuePair<string, object> pair in postFields)
                                {
                                    if (pair.Value is SearchBar)
                                        (pair.Value as SearchBar).Text = (sender as Xamarin.Plugin.Calendar.Controls.Calendar).SelectedDate.ToString("dd.MM.yyyy");
                                }
                            }
                        };
                        stackLayout.Children.Add(Cal);
                    }
                    else if (ctl.type.StartsWith("hidden"))
                    {
                        Entry field = new Entry();
                        field.Text = fields != null && ctl.value != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                        var key = (postprefix == null ? "" : postprefix) + ctl.name;
                        this.postFields.Add(key, field);
                    }
                    else if (ctl.type.StartsWith("field"))
                    {
                        // Nested builds prefix every key. For a prefix "7_", a control named
                        // "name" is stored as "7_name".
                        string key = (postprefix == null ? "" : postprefix) + ctl.name;
                        if (ctl.type.StartsWith("fieldrating"))
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            // The rest of the type after "fieldrating" is the star count. For
                            // example, "fieldrating5" gives 5. A type with no number fails the
                            // conversion and ends the build in the catch.
                            int anzahl = Convert.ToInt32(ctl.type.Substring("fieldrating".Length));
                            // The loaded or literal value must be empty or an integer string.
                            // Otherwise Convert.ToInt32 below throws and the build stops in the
                            // catch.
                            string sel;
                            if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
                                sel = fields[ctl.value];
                            else
                                sel = Replace(ctl.value);
                            Entry field = new Entry();
                            field.Text = sel;
                            this.postFields.Add(key, field);
                            RatingBar ratingBar = new RatingBar(anzahl, field, string.IsNullOrEmpty(sel) ? 0 : Convert.ToInt32(sel));
                            stackLayout.Children.Add(ratingBar);
                        }
                        else if (ctl.type == "fieldcombo")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            // The combo's items come from a webservice reply holding a JSON list
                            // of ListItem. The field is registered immediately, and its items
                            // arrive later.
                            var field = new Picker();
                            field.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            field.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            Common.SetFont(field);
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(field, true);
                                // The accessibility help text drops one trailing colon, so a
                                // caption "Name:" is read as "Name".
                                AutomationProperties.SetHelpText(field, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }
                            Common.CallWebservice(Replace(ctl.webservice),
                                (result) => {
                                    // An "INFO:" reply clears whatever layout stackLayout points
                                    // to when the reply arrives, and shows only the info text
                                    // there.
                                    if (result.StartsWith("INFO:"))
                                    {
                                        stackLayout.Children.Clear();
                                        stackLayout.Children.Add(GetLabel(result.Substring(5)));
                                    }
                                    else
                                    {
                                        List<ListItem> list = result == "" ? new List<ListItem>() : JsonConvert.DeserializeObject<List<ListItem>>(result);
                                        field.ItemsSource = list;
                                        string sel;
                                        if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
                                            sel = fields[ctl.value];
                                        else
                                            sel = Replace(ctl.value);
                                        // The initial selection is matched by ListItem.id. No
                                        // match leaves SelectedItem null, and the field then posts
                                        // "".
                                        field.SelectedItem = list.Find(k => k.id == sel);
                                    }   
                                },
                                null,
                                true
                            );
                            this.postFields.Add(key, field);
                            stackLayout.Children.Add(field);
                        }
                        else if (ctl.type == "fielddropdown")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var field = new Picker();
                            Common.SetFont(field);
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(field, true);
                                AutomationProperties.SetHelpText(field, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }
                            // The options come from ctl.confirm as a comma list of "id=caption" or
                            // bare entries. For example, "1=Ja,2=Nein,x" gives ids 1, 2 and x with
                            // captions Ja, Nein and x.
                            List<ListItem> list = new List<ListItem>();
                            foreach (var c in ctl.confirm.Split(','))
                            {
                                if (c.Contains("="))
                                    list.Add(new ListItem() { id = c.Substring(0, c.IndexOf("=")), caption = c.Substring(c.IndexOf("=") + 1) });
                                else
                                    list.Add(new ListItem() { id = c, caption = c });
                            }
                            field.ItemsSource = list;
                            string sel;
                            if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
                                sel = fields[ctl.value];
                            else
                                sel = Replace(ctl.value);
                            field.SelectedItem = list.Find(k => k.id == sel);
                            field.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            field.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            field.TitleColor = AppColors.Text;
                            this.postFields.Add(key, field);
                            stackLayout.Children.Add(field);
                        }
                        else if (ctl.type == "fieldradio")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            // Builds one RadioButton per comma-separated label in ctl.confirm,
                            // grouped by ctl.name. Each is stored under key_1, key_2 and so on. A
                            // button starts checked when its label equals the loaded or literal
                            // value. GetPostFields posts only the checked one, under its
                            // GroupName.
                            var labels = ctl.confirm.Split(',');
                            string sel;
                            if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
                                sel = fields[ctl.value];
                            else
                                sel = Replace(ctl.value);
                            int n = 0;
                            foreach (var c in labels)
                            {
                                n++;
                                var r = new RadioButton();
                                r.Content = c;
                                r.GroupName = ctl.name;
                                r.IsChecked = c == sel;
                                r.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                                r.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                                this.postFields.Add(key + "_" + n.ToString(), r);
                                stackLayout.Children.Add(r);
                            }
                        }
                        else if (ctl.type == "fielddate")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var field = new DatePicker();
                            Common.SetFont(field);
                            // A stored date is parsed with the current culture by
                            // Convert.ToDateTime. An empty value, or no value name, shows today.
                            string date = fields != null && ctl.value != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : "";
                            field.Date = date == "" || ctl.value == null ? DateTime.Now : Convert.ToDateTime(date);
                            field.Format = "dd.MM.yyyy";
                            field.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            field.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            // With an action set, picking a date runs that action straight away,
                            // with the current selection as context.
                            if (!string.IsNullOrEmpty(ctl.action))
                            {
                                field.DateSelected += (sender, e) =>
                                {
                                    ExecuteAction(ctl, Auswahl);
                                };
                            }
                            this.postFields.Add(key, field);
                            stackLayout.Children.Add(field);
                        }
                        else if (ctl.type.StartsWith("fieldtext"))
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            ExtendedEditorControl field = new ExtendedEditorControl();
                            Common.SetFont(field);
                            field.IsExpandable = true;
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(field, true);
                                AutomationProperties.SetHelpText(field, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0,ctl.caption.Length-1) : ctl.caption);
                            }
                            field.Text = fields != null && ctl.value != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : "";
                            field.TextColor = AppColors.EntryText;
                            field.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 0);
                            field.PlaceholderColor = GetItemColor(ctl, AppColors.PlaceholdersText, 1);
                            if (Common.iOS)
                                field.HeightRequest = ctl.type == "fieldtext" ? 200 : Convert.ToInt32(ctl.type.Substring("fieldtext".Length));
                            this.postFields.Add(key, field);
                            stackLayout.Children.Add(field);
                        }
                        else if (ctl.type == "fieldsearch")
                        {
                            var field = new SearchBar();
                            field.Placeholder = "Suchbegriff";
                            field.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            field.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            // A calendar built earlier in the same pass prefills the search with
                            // today's date, matching the filter that ListViewBuildList applies
                            // while a calendar is present.
                            if (Cal != null)
                                field.Text = DateTime.Now.ToString("dd.MM.yyyy");
                            Common.SetFont(field);
                            field.PlaceholderColor = AppColors.PlaceholdersText;
                            AutomationProperties.SetIsInAccessibleTree(field, true);
                            AutomationProperties.SetHelpText(field, "Suchbegriff");
                            this.postFields.Add(key, field);
                            // Every keystroke runs ButtonClick without a prefix, so all fields are
                            // posted with the current search text.
                            field.TextChanged += (sender, e) => ButtonClick(ctl);
                            stackLayout.Children.Add(field);
                        }
                        else if (ctl.type == "fieldscan")
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var scanview = new ZXingScannerView();
                            scanview.IsScanning = true;
                            stackLayout.Children.Add(scanview);
                            var field = new Entry();
                            field.IsVisible = false;
                            Common.SetFont(field);
                            stackLayout.Children.Add(field);
                            this.postFields.Add(ctl.name, field);
                            // The callback stops scanning before doing anything else. It then
                            // switches to the main thread to hide the scanner, show the scanned
                            // text, and post it if a webservice is set.
                            scanview.OnScanResult += (result) =>
                            {
                                scanview.IsScanning = false;
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    scanview.IsVisible = false;
                                    field.Text = result.Text;
                                    field.IsVisible = true;
                                    if (!string.IsNullOrEmpty(ctl.webservice))
                                        ButtonClick(ctl);
                                });
                            };
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(ctl.caption))
                                stackLayout.Children.Add(GetLabel(ctl.caption, true));
                            var field = new Entry();
                            field.TextColor = GetItemColor(ctl, AppColors.Text, 0);
                            field.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
                            field.PlaceholderColor = AppColors.PlaceholdersText;
                            Common.SetFont(field);
                            if (!string.IsNullOrEmpty(ctl.caption))
                            {
                                AutomationProperties.SetIsInAccessibleTree(field, true);
                                AutomationProperties.SetHelpText(field, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
                            }
                            // The text is only set when ctl.value is present. It is
                            // fields[ctl.value] if loaded, otherwise ctl.value after placeholder
                            // replacement.
                            if (ctl.value != null)
                                field.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                            field.IsPassword = ctl.type == "fieldpassword";
                            field.IsEnabled = ctl.type != "fielddisabled";
                            if (ctl.type == "fieldemail")
                                field.Keyboard = Keyboard.Email;
                            if (ctl.type == "fieldzahl")
                                field.Keyboard = Keyboard.Numeric;
                            if (ctl.type == "fieldtelefon")
                                field.Keyboard = Keyboard.Telephone;
                            if (ctl.type == "fieldurl")
                                field.Keyboard = Keyboard.Url;
                            if (ctl.type == "fieldchat")
                                field.Keyboard = Keyboard.Chat;
                            if (ctl.type == "fieldplain")
                                field.Keyboard = Keyboard.Plain;
                            this.postFields.Add(key, field);
                            stackLayout.Children.Add(field);
                        }
                    }
                    else if (ctl.type == "listview")
                    {
                        listview = new ListView();
                        listview.HasUnevenRows = true;
                        listviewControlItem = ctl;
                        if (!string.IsNullOrEmpty(ctl.action))
                            listview.ItemTapped += (sender, e) => { if (e.Item is ListItem) ExecuteAction(ctl, e.Item as ListItem, true); };
                        listview.ItemTemplate = ListViewDataTemplate();
                        listview.SeparatorColor = AppColors.ListViewSeparatorColor;
                        listview.Margin = new Thickness(0, 20, 0, 0);
                        stackLayout.Children.Add(listview);

                        // The count right after Add is the 1-based position of this ListView in
                        // the layout. An "INFO:" reply can therefore replace just the list; for
                        // example, with 3 children the list sits at index 2.
                        ListViewWebservice(stackLayout.Children.Count);
                    }
                    else if (ctl.type == "controls")
                    {
                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            string webservice = Replace(ctl.webservice);
                            ShowWaiting(true);
                            // Unlike the other loaders, this call blocks until the reply arrives,
                            // so the nested controls are in place before later controls are built.
                            string result = Common.CallWebserviceSync(webservice);
                            ShowWaiting(false);
                            List<ListItem> list = ListViewBuildList(result);
                            foreach (ListItem li in list)
                            {
                                // Each returned item's controls are built into the same layout
                                // with the item id plus "_" as key prefix. An item with id 7
                                // therefore yields keys like "7_name", which its own buttons post
                                // without the prefix.
                                if (li.controls != null && li.controls.Count > 0)
                                    BuildControls(stackLayout, li.controls, null, li.id + "_");
                            }
                        }
                    }
                    else if (ctl.type == "chat")
                    {
                        listviewControlItem = ctl;
                        // Builds a three-column grid of 40, star and 40 inside its own ScrollView.
                        // ChatAddRow places messages from others in columns 0 to 1 and own
                        // messages in columns 1 to 2.
                        grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                        view = new ScrollView();
                        view.Content = grid;
                        stackLayout.Children.Add(view);

                        if (!string.IsNullOrEmpty(ctl.webservice))
                        {
                            string webservice = Replace(ctl.webservice);
                            ShowWaiting(true);
                            Common.CallWebservice(webservice, (result) => {
                                try
                                {
                                    ShowWaiting(false);
                                    // Splits "ERROR:text|ACTION:x" into the message "text" and the
                                    // follow-up action "x". For example, "ERROR:abc|ACTION:#close"
                                    // shows "abc" and then closes the page. The same parsing
                                    // appears in the other reply handlers.
                                    if (result.StartsWith("ERROR:"))
                                    {
                                        string msg = "", action = "";
                                        msg = result.Substring(6);
                                        if (msg.Contains("|ACTION:"))
                                        {
                                            action = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                                            msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                                        }
                                        Page.DisplayAlert("Fehler", msg, "OK");
                                        if (action != "")
                                        {
                                            ControlItem item = new ControlItem();
                                            item.action = action;
                                            ExecuteAction(item);
                                        }
                                    }
                                    else
                                    {
                                        List<ListItem> list = ListViewBuildList(result);
                                        string vor = "";
                                        Label last = null;
                                        // Remembers the label of the first message whose link
                                        // contains "u". The view scrolls to that message, or to
                                        // the end when there is none.
                                        foreach (var itm in list)
                                        {
                                            var lbl = ChatAddRow(itm, ref vor);
                                            if (last == null && itm.link.Contains("u"))
                                                last = lbl;
                                        }
                                        if (last == null)
                                            ScrollToGridEnd();
                                        else
                                            ScrollToControl(last);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ShowWaiting(false);
                                    Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                                }
                            },
                            (result) =>
                            {
                                ShowWaiting(false);
                                Common.CallWebservice("exeption:" + result);
                            },
                            true,
                            true
                            );
                        }
                    }
                    else if (ctl.type == "checkboxes")
                    {
                        // Adds one switch per returned item, starting on when the item's details
                        // are non-empty. Each switch is keyed by the bare item id and posts "1" or
                        // "".
                        var tableView = new TableView { Intent = TableIntent.Data };
                        var tableSectionChk = new TableSection();
                        tableView.Root.Add(tableSectionChk);
                        Common.CallWebservice(Replace(ctl.webservice),
                          (result) =>
                          {
                              List<ListItem> list = result == "" ? new List<ListItem>() : JsonConvert.DeserializeObject<List<ListItem>>(result);
                              foreach (ListItem itm in list)
                              {
                                  var cell = new SwitchCell();
                                  cell.Text = itm.caption;
                                  cell.On = !string.IsNullOrEmpty(itm.details);
                                  this.postFields.Add(itm.id, cell);
                                  tableSectionChk.Add(cell);
                              }
                          },
                          (result) => { Page.DisplayAlert("Fehler", result, "OK"); }
                        );
                        stackLayout.Children.Add(tableView);
                    }
                    else if (ctl.type == "qrcode")
                    {
                        // The value is looked up in the loaded values first, then taken as literal
                        // text after Replace. It is drawn as a 350x350 QR code.
                        string value = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
                        var qrcode = GenerateQR(value);
                        stackLayout.Children.Add(qrcode);

                    }
                    else
                    {
                        // An unrecognised type still produces a visible label naming that type,
                        // rather than being skipped.
                        stackLayout.Children.Add(GetLabel("Unbekannter Typ: " + ctl.type));
                    }
                }
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                ITelroRel interf = DependencyService.Get<ITelroRel>();
                interf?.Alert("Fehler", ex.Message);
            }
            return stackLayout;
        }

        /// <summary>
        /// Each ListView row is a grid. The icon spans two rows in a 60-wide first column, caption
        /// and details sit in the middle column, and a badge spans the 30-wide last column. The
        /// bindings name ListItem properties that ListViewBuildList prepares: captioncolor,
        /// detailscolor and tintcolor.
        /// </summary>
        private DataTemplate ListViewDataTemplate()
        {
            return new DataTemplate(() =>
            {
                var root = new Grid();
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = 60 });
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = 30 });
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                var label1 = new Label();
				// The caption is bold only when no custom font is configured.
				if (Config.Font == "")
					label1.FontAttributes = FontAttributes.Bold;
                label1.VerticalOptions = LayoutOptions.Start;
                label1.Margin = new Thickness(0, 6, 0, 0);
				label1.SetBinding(Label.TextProperty, "caption");
                label1.SetBinding(Label.TextColorProperty, "captioncolor");
                Common.SetFont(label1);

                var label2 = new Label();
                label2.FontSize = 12;
                label2.VerticalOptions = LayoutOptions.StartAndExpand;
                label2.Margin = new Thickness(0, 0, 0, 6);
                label2.SetBinding(Label.TextProperty, "details");
                label2.SetBinding(Label.TextColorProperty, "detailscolor");
                Common.SetFont(label2);

                var badge = new Badge(20, 10);
                badge.SetBinding(Badge.TextProperty, "badge");

                var image = new Plugin.CrossPlatformTintedImage.Abstractions.TintedImage();
                image.Margin = new Thickness(7, 6, 15, 6);
                image.Aspect = Aspect.AspectFit;
                image.MinimumWidthRequest = 30;
                image.WidthRequest = 30;
                image.MinimumHeightRequest = 40;
                image.HeightRequest = 50;
                image.VerticalOptions = LayoutOptions.Start;
                image.SetBinding(Image.SourceProperty, "icon");
                image.SetBinding(Plugin.CrossPlatformTintedImage.Abstractions.TintedImage.TintColorProperty, "tintcolor");

                root.Children.Add(image, 0, 0);
                root.Children.Add(label1, 1, 0);
                root.Children.Add(label2, 1, 1);
                root.Children.Add(badge, 2, 0);
                Grid.SetRowSpan(image, 2);
                Grid.SetRowSpan(badge, 2);

                return new ExtendedViewCell
                {
                    View = root,
                    SelectedBackgroundColor = AppColors.ListViewSelected,
                    UnSelectedBackgroundColor = AppColors.Back
                };
            });
        }

        /// <summary>
        /// Renders codeValue as a QR code with encoder size and requested view size both set to
        /// 350.
        /// </summary>
        private ZXingBarcodeImageView GenerateQR(string codeValue)
        {
            var qrCode = new ZXingBarcodeImageView
            {
                BarcodeFormat = ZXing.BarcodeFormat.QR_CODE,
                BarcodeOptions = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Height = 350,
                    Width = 350
                },
            };

            qrCode.BarcodeValue = codeValue;
            qrCode.VerticalOptions = LayoutOptions.CenterAndExpand;
            qrCode.HorizontalOptions = LayoutOptions.CenterAndExpand;
            qrCode.WidthRequest = 350;
            qrCode.HeightRequest = 350;
            return qrCode;
        }

        /// <summary>
        /// Loads the list's webservice and handles its reply. stackPos is the 1-based position of
        /// the list in stackLayout. When it is 0 or beyond the current child count, an "INFO:"
        /// reply replaces the whole layout instead of just the list.
        /// </summary>
        private void ListViewWebservice(int stackPos = 0)
        {
            if (!string.IsNullOrEmpty(listviewControlItem.webservice))
            {
                ShowWaiting(true);
                Common.CallWebservice(Replace(listviewControlItem.webservice), (result) => {
                    try
                    {
                        ShowWaiting(false);
                        if (result.StartsWith("INFO:"))
                        {
                            Label lblinfo = GetLabel(result.Substring(5));
                            if (stackPos == 0 || stackPos > stackLayout.Children.Count)
                            {
                                stackLayout.Children.Clear();
                                stackLayout.Children.Add(lblinfo);
                            }
                            else
                            {
                                // For stackPos 3 this replaces Children[2], the ListView itself,
                                // with the info label.
                                stackLayout.Children[stackPos - 1] = lblinfo;
                            }
                        }
                        else if (result.StartsWith("ERROR:"))
                        {
                            string msg = "", action = "";
                            msg = result.Substring(6);
                            if (msg.Contains("|ACTION:"))
                            {
                                action = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                                msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                            }
                            Page.DisplayAlert("Fehler", msg, "OK");
                            if (action != "")
                            {
                                ControlItem item = new ControlItem();
                                item.action = action;
                                ExecuteAction(item);
                            }
                        }
                        else
                        {
                            List<ListItem> list = null;
                            try
                            {
                                list = ListViewBuildList(result);
                                listview.ItemsSource = list;
                            }
                            catch (Exception ex)
                            {
                                Page.DisplayAlert("Fehler", ex.Message, "OK");
                            }

                            // On pages of type "badge", the number of entries becomes the page
                            // badge and the app badge, with "" shown on the page when the list is
                            // empty.
                            if (this.PageItem.type == "badge")
                            {
                                ITelroRel interf = DependencyService.Get<ITelroRel>();
                                interf.SetBadge(Page, list.Count > 0 ? list.Count.ToString() : "");
                                interf.SetAppBadge(list.Count);
                            }
                            stackLayout.ForceLayout();

                        }
                    }
                    catch (Exception ex)
                    {
                        Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                    }
                },
                (result) => {
                    ShowWaiting(false);
                },
                true);
            }
        }

        /// <summary>
        /// Turns postFields into string key/value pairs. With a prefix, only keys starting with it
        /// are kept and the prefix is cut off, so "7_name" with prefix "7_" becomes "name". Empty
        /// or null values become "".
        /// </summary>
        private Dictionary<string, string> GetPostFields(string postprefix = null)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> pair in postFields)
            {
                string key = pair.Key;
                if (postprefix != null)
                {
                    if (!key.StartsWith(postprefix))
                        continue;
                    key = key.Substring(postprefix.Length);
                }
                // A radio button posts only when checked, under its GroupName, which is the bare
                // ctl.name, with its label as the value. The key_n keys themselves are never
                // posted.
                if (pair.Value is RadioButton)
                {
                    RadioButton rb = pair.Value as RadioButton;
                    if (rb.IsChecked)
                        fields.Add(rb.GroupName, rb.Content.ToString());
                }
                else
                {
                    string value = GetFieldValue(pair.Value);
                    fields.Add(key, string.IsNullOrEmpty(value) ? string.Empty : value);
                }
            }
            return fields;
        }

        /// <summary>
        /// Reads one input view's value as text. Pickers yield the id of the selected ListItem,
        /// switches "1" or "", and date pickers the short date of the current culture. Unknown view
        /// types yield "".
        /// </summary>
        private string GetFieldValue(object field)
        {
            if (field == null)
                return string.Empty;
            if (field is ExtendedEditorControl)
            {
                return (field as ExtendedEditorControl).Text;
            }
            if (field is Editor)
            {
                return (field as Editor).Text;
            }
            if (field is Entry)
            {
                return (field as Entry).Text;
            }
            if (field is Picker)
            {
                if ((field as Picker).SelectedItem != null)
                    return ((field as Picker).SelectedItem as ListItem).id;
                return "";
            }
            if (field is SwitchCell)
            {
                return (field as SwitchCell).On ? "1" : "";
            }
            if (field is EntryCell)
            {
                return (field as EntryCell).Text;
            }
            if (field is SearchBar)
            {
                return (field as SearchBar).Text;
            }
            if (field is DatePicker)
            {
                return (field as DatePicker).Date.ToShortDateString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes text into editor and entry views. Any other view type is left unchanged.
        /// </summary>
        private void SetFieldValue(object field, string text)
        {
            if (field is ExtendedEditorControl)
            {
                (field as ExtendedEditorControl).Text = text;
            }
            if (field is Editor)
            {
                (field as Editor).Text = text;
            }
            if (field is Entry)
            {
                (field as Entry).Text = text;
            }
        }

        /// <summary>
        /// Runs on the main thread and reloads only the parts that change on the server. On
        /// "refresh" pages the ListView is reloaded silently, and an "ERROR:" reply is ignored. On
        /// pages whose name ends in "chat", the whole grid is rebuilt.
        /// </summary>
        public void RefreshListView()
        {
            Device.BeginInvokeOnMainThread(() => {
                try
                {
                    if (PageItem.name.StartsWith("refresh"))
                    {
                        if (listviewControlItem == null)
                            return;
                        if (listview == null)
                            return;
                        Common.CallWebservice(Replace(listviewControlItem.webservice), (result) =>
                        {
                            if (result.StartsWith("ERROR:"))
                            {
                                return;
                            }
                            else
                            {
                                var list = ListViewBuildList(result);
                                listview.ItemsSource = list;
                                if (this.PageItem.type == "badge")
                                {
                                    ITelroRel interf = DependencyService.Get<ITelroRel>();
                                    interf.SetBadge(Page, list.Count > 0 ? list.Count.ToString() : "");
                                    interf.SetAppBadge(list.Count);
                                }
                            }
                        },
                        null,
	                    false
                        );
                    }
                    else if (PageItem.name.EndsWith("chat"))
                    {
                        if (listviewControlItem == null)
                            return;
                        Common.CallWebservice(Replace(listviewControlItem.webservice), (result) =>
                        {
                            if (result.StartsWith("ERROR:"))
                            {
                                return;
                            }
                            else
                            {
                                var list = ListViewBuildList(result);
                                // Clears both the children and the row definitions, so the rows
                                // that ChatAddRow adds start again at row 0.
                                grid.Children.Clear();
                                grid.RowDefinitions.Clear();
                                string vor = "";
                                foreach (var itm in list)
                                    ChatAddRow(itm, ref vor);
                                ScrollToGridEnd();
                            }
                        },
                        null,
                        true,
                        true
                        );
                    }
                }
                catch (Exception ex)
                {
                    Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Handles taps on buttons, toolbar items and search changes. It asks for confirmation if
        /// set, then either posts the fields to ctl.webservice and acts on the reply, or runs a
        /// local action when there is no webservice.
        /// </summary>
        private async void ButtonClick(ControlItem ctl, string postprefix = null)
        {
            try
            {
                // Normalising a null action to "" lets the StartsWith and equality checks below
                // run without a null check.
                if (ctl.action == null)
                    ctl.action = "";
                if (!string.IsNullOrEmpty(ctl.confirm))
                {
                    bool answer = await Page.DisplayAlert(ctl.caption, ctl.confirm, "Ja", "Nein");
                    if (!answer)
                        return;
                }
                if (!string.IsNullOrEmpty(ctl.webservice))
                {
                    IDictionary<string, string> fields = GetPostFields(postprefix);
                    // Only closing and chat-refresh actions show the spinner, which also disables
                    // the layout's buttons during the call.
                    bool showWaiting = ctl.action == "#close" || ctl.action == "#closereload" || ctl.action == "#refreshchat";
                    if (showWaiting)
                        ShowWaiting(true);
                    string data = JsonConvert.SerializeObject(fields);
                    Common.CallWebservice(
                        Replace(ctl.webservice), 
                        data,
                        (result) =>
                        {    
                            if (showWaiting)
                                ShowWaiting(false);
                            if (result.StartsWith("ERROR:"))
                            {
                                string msg = "", action = "";
                                msg = result.Substring(6);
                                if (msg.Contains("|ACTION:"))
                                {
                                    action = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                                    msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                                }
                                Page.DisplayAlert("Fehler", msg, "OK");
                                if (action != "")
                                {
                                    ControlItem item = new ControlItem();
                                    item.action = action;
                                    ExecuteAction(item);
                                }
                            }
                            else
                            {
                                // On success, #refreshlistview loads the reply into the ListView.
                                // #refreshchat pops this page and appends the reply to the
                                // parent's chat. Otherwise the reply is read as a JSON object of
                                // strings.
                                if (ctl.action == "#refreshlistview")
                                {
                                    listview.ItemsSource = ListViewBuildList(result);
                                }
                                else if (ctl.action == "#refreshchat")
                                {
                                    Page.Navigation.PopAsync();
                                    ParentPage?.RefreshChat(result);
                                }
                                else
                                {
                                    Dictionary<string, string> resultfields = result == "" ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                                    if (resultfields.ContainsKey("ok"))
                                    {
                                        Page.DisplayAlert("Hinweis", resultfields["ok"], "OK");
                                    }
                                    // An "auswahl" entry holds a JSON ListItem. That item becomes
                                    // the selection for running the control's action, for example
                                    // opening a page about a record the server just created.
                                    if (resultfields.ContainsKey("auswahl"))
                                    {
                                        ListItem auswahl = JsonConvert.DeserializeObject<ListItem>(resultfields["auswahl"]);
                                        ExecuteAction(ctl, auswahl);
                                    }
                                    else
                                    {
                                        // The login and saveprofil webservices store a returned
                                        // token in token.txt and rebuild the main layout. Login
                                        // then stops, so its action never runs.
                                        if (ctl.webservice == "login")
                                        {
                                            if (resultfields.ContainsKey("token"))
                                            {
                                                App.token = resultfields["token"];
                                                Common.Write("token.txt", App.token);
                                                MainPage.RefreshLayout();
                                            }
                                            return;
                                        }
                                        else if (ctl.webservice == "saveprofil")
                                        {
                                            if (resultfields.ContainsKey("token"))
                                            {
                                                App.token = resultfields["token"];
                                                Common.Write("token.txt", App.token);
                                                MainPage.RefreshLayout();
                                            }
                                        }
                                        // Shortcut actions need "caption" in the reply, and
                                        // #addshortcut also needs "icon". A missing key throws and
                                        // is reported through the catch below.
                                        if (ctl.action == "#addshortcut")
                                        {
                                            ITelroRel interf = DependencyService.Get<ITelroRel>();
                                            interf?.CreateShortcut(
                                                resultfields["caption"],
                                                resultfields["icon"]
                                            );
                                        }
                                        else if (ctl.action == "#delshortcut")
                                        {
                                            ITelroRel interf = DependencyService.Get<ITelroRel>();
                                            interf?.RemoveShortcut(
                                                resultfields["caption"]
                                            );

                                        }
                                        else
                                        {
                                            ExecuteAction(ctl);
                                        }
                                    }
                                }
                            }
                        },
                        (result) =>
                        {
                            if (showWaiting)
                                ShowWaiting(false);
                            // When the call fails, #refreshlistview falls back to locally stored
                            // JSON read under the webservice's name. That JSON is filtered by the
                            // lower-cased "suche" field, so "MAI" matches a caption containing
                            // "Mai".
                            if (ctl.action == "#refreshlistview")
                            {
                                string json = Common.Read(Replace(ctl.webservice));
                                var suche = fields.ContainsKey("suche") ? fields["suche"].ToLower() : null;
                                listview.ItemsSource = ListViewBuildList(json, suche);
                            }
                            else
                                Page.DisplayAlert("Fehler", result, "OK");
                        });
                }
                else
                {
                    // "#refreshlistview:name" reads the list only from local storage under that
                    // name, for example Common.Read("kunden") for "#refreshlistview:kunden",
                    // filtered like the fallback above.
                    if (ctl.action.StartsWith("#refreshlistview:"))
                    {
                        string webservice = ctl.action.Substring("#refreshlistview:".Length);
                        IDictionary<string, string> fields = GetPostFields();
                        string json = Common.Read(Replace(webservice));
                        var suche = fields.ContainsKey("suche") ? fields["suche"].ToLower() : null;
                        listview.ItemsSource = ListViewBuildList(json, suche);
                    }
                    else if (ctl.action == "#cacheloeschen")
                    {
                        // Clears the cache, returns to the root page, and then rebuilds the main
                        // layout.
                        this.MainPage.CacheLoeschen();
                        await Page.Navigation.PopToRootAsync();
                        this.MainPage.RefreshLayout();
                    }
                    else if (ctl.action == "#saveconfig")
                    {
                        // Saves every non-empty field as a key=value line in config.txt and
                        // reloads the configuration from the same text. For example, fields {a:
                        // "1", b: ""} produce "a=1\n".
                        string result = "";
                        IDictionary<string, string> fields = GetPostFields();
                        foreach (var pair in fields)
                        {
                            if (!string.IsNullOrEmpty(pair.Value))
                            {
                                result += pair.Key + "=" + pair.Value + "\n";
                            }
                        }
                        Common.Write("config.txt", result);
                        this.MainPage.configuration = new Ini(result);
                        await Page.Navigation.PopAsync();
                    }
                    else
                    {
                        ExecuteAction(ctl, Auswahl);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                ITelroRel interf = DependencyService.Get<ITelroRel>();
                interf?.Alert("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Appends the reply rows to the existing chat grid without clearing it. The reply must be
        /// a JSON list, or deserialising throws to the caller. Since vor starts empty, the first
        /// appended row always gets a date header.
        /// </summary>
        public void RefreshChat(string result)
        {
            List<ListItem> list = JsonConvert.DeserializeObject<List<ListItem>>(result);
            string vor = "";
            foreach (var itm in list)
                ChatAddRow(itm, ref vor);
            ScrollToGridEnd();
        }

        /// <summary>
        /// Chooses the action from the selected item, if it has one, else from the control, and
        /// applies Replace. It then dispatches exact "#" commands, then prefixes, and finally looks
        /// the action up as a page name. checkconfirm is only true for ListView taps, where the
        /// tapped item's caption titles the dialog.
        /// </summary>
        private async void ExecuteAction(ControlItem ctl, ListItem auswahl = null, bool checkconfirm = false)
        {
            if (checkconfirm && !string.IsNullOrEmpty(ctl.confirm))
            {
                bool answer = await Page.DisplayAlert(auswahl.caption, ctl.confirm, "Ja", "Nein");
                if (!answer)
                    return;
            }
            string action = Replace(auswahl == null || string.IsNullOrEmpty(auswahl.action) ? ctl.action : auswahl.action);
            if (!string.IsNullOrEmpty(action))
            {
                if (action == "#close")
                {
                    await Page.Navigation.PopAsync();
                }
                else if (action == "#closereload")
                {
                    // Pops this page and then rebuilds the parent completely, including its
                    // webservice load.
                    await Page.Navigation.PopAsync();
                    ParentPage?.Init();
                }
                else if (action == "#closereloadlistview")
                {
                    await Page.Navigation.PopAsync();
                    // Pops this page and reloads only the parent's ListView. stackPos stays 0, so
                    // an "INFO:" reply would replace the parent's whole layout.
                    ParentPage?.ListViewWebservice();
                }
                else if (action == "#refreshstart")
                {
                    this.MainPage.RefreshLayout();
                }
                else if (action == "#exit")
                {
                    this.MainPage.Exit();
                }
                else if (action == "#alert")
                {
                    ITelroRel interf = DependencyService.Get<ITelroRel>();
                    interf?.Alert(ctl.name, ctl.value);
                }
                else if (action == "#logout")
                {
                    this.MainPage.Logout();
                }
                else if (action == "#bildauswahl")
                {
                    // Copies the picked image stream into memory in 16 KB chunks. It stores the
                    // bytes as base64 in the hidden "foto" Entry for posting, then rewinds the
                    // memory stream so the preview reads it from the start. The page needs a photo
                    // control, or the "foto" lookup throws.
                    ShowWaiting(true);
                    ITelroRel interf = DependencyService.Get<ITelroRel>();
                    System.IO.Stream stream = await interf.GetImageStreamAsync();
                    if (stream != null)
                    {
                        var buffer = new byte[16384];
                        var ms = new System.IO.MemoryStream();
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, read);
                        }
                        stream.Dispose();
                        (postFields["foto"] as Entry).Text = Convert.ToBase64String(ms.ToArray());
                        ms.Position = 0;
                        fotoimage.Source = ImageSource.FromStream(() => ms);
                    }
                    ShowWaiting(false);
                }
                else if (action == "#camera")
                {
                    // Checks camera support before taking a photo. The picture goes through the
                    // same base64 and preview path as #bildauswahl, and the media file is disposed
                    // afterwards.
                    await Plugin.Media.CrossMedia.Current.Initialize();
                    if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                    {
                        await Page.DisplayAlert("Info", "keine Kamera verfügbar", "OK");
                    }
                    else
                    {
                        ShowWaiting(true);
                        var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions());
                        if (file != null)
                        {
                            System.IO.Stream stream = file.GetStream();
                            if (stream != null)
                            {
                                var buffer = new byte[16384];
                                var ms = new System.IO.MemoryStream();
                                int read;
                                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    ms.Write(buffer, 0, read);
                                }
                                stream.Dispose();
                                (postFields["foto"] as Entry).Text = Convert.ToBase64String(ms.ToArray());
                                ms.Position = 0;
                                fotoimage.Source = ImageSource.FromStream(() => ms);
                            }
                            file.Dispose();
                        }
                        ShowWaiting(false);
                    }
                }
                else if (action == "#scan")
                {
                    // Pushes a full-screen scanner. The first result stops scanning, and on the
                    // main thread it fills and shows the hidden Entry named by ctl.name and pops
                    // the scanner page.
                    var scanPage = new ZXingScannerPage();
                    scanPage.DefaultOverlayTopText = "Align the barcode within the frame";
                    scanPage.DefaultOverlayBottomText = "xxx";
                    scanPage.IsScanning = true;
                    scanPage.Title = "Scan QrCode";
                    scanPage.OnScanResult += result =>
                    {
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(async () => {
                            Entry field = postFields[ctl.name] as Entry;
                            field.Text = result.Text;
                            field.IsVisible = true;
                            await Page.Navigation.PopAsync();
                        });
                    };
                    await Page.Navigation.PushAsync(scanPage);
                }
                else if (action == "#reloadlistview")
                {
                    ListViewWebservice();
                }
                else if (action.StartsWith("#openfile:"))
                {
                    ITelroRel interf = DependencyService.Get<ITelroRel>();
                    if (interf.HasPermissionFilesystem())
                    {
                        // Splits "#openfile:id&file=name&type=app" into its parts. The whole
                        // remainder after the prefix is passed to the server as the download
                        // request.
                        string rest = action.Substring("#openfile:".Length);
                        string id = Common.Parse(ref rest, "&file=");
                        string name = Common.Parse(ref rest, "&type=");
                        string application = rest;
                        string downloadfolder = interf.GetDownloadPath("Dateien", true);
                        string tmpfile = System.IO.Path.Combine(downloadfolder, name);
                        // Refuses file names that resolve outside the download folder. For
                        // example, "../x" in folder /d/Dateien resolves to /d/x and triggers the
                        // alert.
                        if (!IsInFolder(downloadfolder, tmpfile))
                        {
                            await Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                            return;
                        }
                        ShowWaiting(true);
                        Common.DownloadFile(Common.GetUri("action=" + action.Substring("#openfile:".Length)), tmpfile,
                            // OK
                            () =>
                            {
                                // After the download, the platform opens the file. A non-empty
                                // return value is an error message to show.
                                string ret = interf.OpenFile(name, application, tmpfile);
                                ShowWaiting(false);
                                if (ret != "")
                                    Page.DisplayAlert("Fehler", ret, "OK");
                            },
                            // Fail
                            () =>
                            {
                                ShowWaiting(false);
                                Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                            }
                        );
                    }
                    else
                    {
                        await Page.DisplayAlert("Fehler", "Zugriff auf Dateisystem nicht erlaubt", "OK");
                    }
                }
                else if (action.StartsWith(":"))
                {
                    // ":name" reuses this page for another description. It cancels App.cts, whose
                    // token the scroll helpers check, installs a fresh one, optionally switches
                    // the selection, and rebuilds.
                    App.cts.Cancel();
                    App.cts = new CancellationTokenSource();
                    this.PageItem = Common.GetPage(action.Substring(1));
                    if (auswahl != null)
                        Auswahl = auswahl;
                    this.Init();
                }
                else if (action.StartsWith("https://") || action.StartsWith("http://"))
                {
                    ContentPage webpage = new ContentPage();
                    // The web page title is the control's caption, else the selected item's
                    // caption, else empty.
                    webpage.Title = string.IsNullOrEmpty(ctl.caption) ? (auswahl == null || string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption) : ctl.caption;

                    StackLayout stackLayout = new StackLayout();

                    WebView web = GetWebView();
                    web.Source = action;
                    stackLayout.Children.Add(web);
                    webpage.Content = stackLayout;

                    await Page.Navigation.PushAsync(webpage);
                }
                else if (action.StartsWith("pdf:"))
                {
                    Common.OpenUrl(action.Substring(4));
                }
                else if (action.StartsWith("DIAL:"))
                {
                    // "DIAL:n" uses n as a 0-based index into the '~'-separated numbers of the
                    // Auswahl field, not the auswahl argument. For example, dial "111~222" with
                    // "DIAL:1" dials "222".
                    var calls = Auswahl.dial.Split('~');
                    int id = Convert.ToInt32(action.Substring(5));
                    ITelroRel interf = DependencyService.Get<ITelroRel>();
                    interf?.Dial(calls[id]);
                }
                else
                {
                    // Any other action is a page name. The new page gets this page as its parent,
                    // plus the selection and account id. An unknown name shows an alert.
                    PageItem pageitem = Common.GetPage(action);
                    if (pageitem != null)
                    {
                        Page page = MainPage.CreatePage(pageitem, this.MainPage, this, auswahl, null, this.AccountID);
                        await Page.Navigation.PushAsync(page);
                    }
                    else
                    {
                        await Page.DisplayAlert("Fehler", "Seite " + action + " nicht gefunden", "OK");
                    }
                }
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when App.cts has been cancelled, so callers must be
        /// inside a try. Otherwise it scrolls to the end of the chat grid on the main thread.
        /// </summary>
        private void ScrollToGridEnd()
        {
            if (view != null)
            {
                App.cts.Token.ThrowIfCancellationRequested();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await view.ScrollToAsync(grid, ScrollToPosition.End, false);
                });
            }
        }

        private void ScrollToControl(Label lbl)
        {
            if (view != null)
            {
                App.cts.Token.ThrowIfCancellationRequested();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await view.ScrollToAsync(lbl, ScrollToPosition.MakeVisible, false);
                });
            }
        }

        /// <summary>
        /// Parses a JSON list of ListItem and prepares each item for display: null caption and
        /// details become "", and colors and icons are set. Only items matching suche are returned,
        /// and suche must already be lower case. Any failure returns a single "Fehler" item
        /// carrying the message, instead of throwing.
        /// </summary>
        private List<ListItem> ListViewBuildList(string json, string suche = null)
        {
            EventCollection Events = Cal == null ? null : new EventCollection();
            // While a calendar is present, the search text passed in is ignored and replaced by
            // today's date, so only entries mentioning today are listed.
            if (Cal != null)
                suche = DateTime.Now.ToString("dd.MM.yyyy");
            List<ListItem> daten = new List<ListItem>();
            try
            {
				if (!string.IsNullOrEmpty(json))
				{
					List<ListItem> list = JsonConvert.DeserializeObject<List<ListItem>>(json);
                    bool loadingicon = false;
            foreach (ListItem itm in list)
            {
                        if (itm.caption == null)
                            itm.caption = "";
                        if (itm.details == null)
                            itm.details = "";
                if (Cal != null)
                {
                    if (!string.IsNullOrEmpty(itm.extra4))
                    {
                        foreach(var d in itm.extra4.Split('|'))
                        {
                            // Each '|'-separated part of extra4 must parse as a DateTime. Every
                            // distinct date gets an empty event list, which marks that day in the
                            // calendar.
                            DateTime termin = DateTime.Parse(d);
                            if (!Events.ContainsKey(termin))
                                Events.Add(termin, new List<string>());
                        }
                    }
                }
                // Matching is a substring test on the lower-cased caption or details. A null or
                // empty suche keeps every item.
                if (string.IsNullOrEmpty(suche) || itm.caption.ToLower().Contains(suche) || itm.details.ToLower().Contains(suche))
                {
                    // The item's color string holds a "caption,details" pair of hex colors. Either
                    // part can be missing, and a missing part falls back to the text color.
                    itm.captioncolor = GetItemColor(itm.color, AppColors.Text, 0);
                    itm.detailscolor = GetItemColor(itm.color, AppColors.Text, 1);
                    // Icons without "/" are tinted with the text color. Paths and URLs keep their
                    // own colors through a transparent tint.
                    if (itm.icon == null || !itm.icon.Contains("/"))
                        itm.tintcolor = AppColors.Text;
                    else
                        itm.tintcolor = Color.Transparent;
                    // URL icons use a cached file when one exists. If any icon is missing,
                    // loadingicon starts a background download pass afterwards.
                    if (!string.IsNullOrEmpty(itm.icon) && itm.icon.StartsWith("http"))
                    {
                        string fn = GetImageFileName(itm.icon, "Icons");
                                if (fn != null)
                        {
                            itm.icon = fn;
                        }
                        else
                                    loadingicon = true;
                    }
                    daten.Add(itm);
                }
            }
                    if (loadingicon)
                    {
                        // Runs on a thread-pool task and downloads each missing icon synchronously
                        // through GetImageFile. It then points the item's icon at the local file,
                        // after the list has already been returned.
                        var task = new Task(() =>
                        {
                            foreach (ListItem itm in daten)
                            {
                                if (itm.icon != null && itm.icon.StartsWith("http"))
                                {
                                    itm.icon = GetImageFile(itm.icon, "Icons");
                                }
                            }
                        });
                        task.Start();
                    }
                }
                if (Cal != null)
                {
                    Cal.Events = Events;
                    // Clearing Cal here also disables the date prefill for search bars for later
                    // builds.
                    Cal = null;
                }
            }
            catch (Exception ex)
            {
                ListItem itm = new ListItem();
                itm.caption = "Fehler";
                itm.details = ex.Message;
                Common.CallWebservice("exeption:" + json + "\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                daten.Add(itm);
            }
            return daten;
        }

        /// <summary>
        /// Resolves a color from a string or from a ControlItem's color. pos -1 reads the whole
        /// string as one hex color, and any other pos picks that comma-separated entry. For
        /// example, "#FF0000,#FFFFFF" with pos 1 gives white. An empty entry or invalid hex falls
        /// back to defaultcolor.
        /// </summary>
        private Color GetItemColor(object parameter, Color defaultcolor, int pos = -1)
        {
            if (parameter == null)
                return defaultcolor;
            string v;
            if (parameter is string)
                v = parameter as string;
            else if (parameter is ControlItem)
                v = (parameter as ControlItem).color;
            else
                return defaultcolor;
            if (string.IsNullOrEmpty(v))
                return defaultcolor;
            try
            {
                if (pos == -1)
                {
                    if (v != "")
                        return Color.FromHex(v);
                }
                else
                {
                    var col = v.Split(',');
                    if (col.Length > pos && !string.IsNullOrEmpty(col[pos]))
                        return Color.FromHex(col[pos]);
                }
            }
            catch (Exception)
            {
            }
            return defaultcolor;
        }

        /// <summary>
        /// Reduces the URL to the text after its last "/", so "x/y/a.png" gives "a.png". It returns
        /// the cached path in the subfolder when that file exists, else null.
        /// </summary>
        private string GetImageFileName(string url, string subpfad)
        {
            ITelroRel interf = DependencyService.Get<ITelroRel>();
            string file = url;
            while (file.Contains("/"))
                file = file.Substring(file.IndexOf("/") + 1);
            string pfad = System.IO.Path.Combine(interf.GetDownloadPath(subpfad, true), file);
            if (Common.Exists(pfad))
                return pfad;
            return null;
        }

        /// <summary>
        /// Returns "" without filesystem permission. Otherwise it downloads the URL into the
        /// subfolder if the file is missing, and returns the local path even if that download
        /// failed.
        /// </summary>
        private string GetImageFile(string url, string subpfad)
        {
            ITelroRel interf = DependencyService.Get<ITelroRel>();
            if (!interf.HasPermissionFilesystem())
            {
                return "";
            }
            string file = url;
            while (file.Contains("/"))
                file = file.Substring(file.IndexOf("/") + 1);
            string filename = GetFilename(subpfad, file);

            if (!Common.Exists(filename))
            {
                try
                {
                    using (WebClient wc = new WebClient())
                        wc.DownloadFile(url, filename);
                }
                catch (Exception ex)
                {
                    Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
            return filename;
        }

        /// <summary>
        /// Appends one chat message. The first ten characters of the caption are a grouping key,
        /// and a centered header row is added whenever that key differs from vor. So the caption
        /// must be at least ten characters long. For example, "ABCDEFGHIJ xyz" heads the group
        /// "ABCDEFGHIJ" and shows "xyz" in the message.
        /// </summary>
        private Label ChatAddRow(ListItem itm, ref string vor)
        {
            if (vor == "" || vor != itm.caption.Substring(0, 10))
            {
                AddRowToGrid(grid, GetLabelCenter(itm.caption.Substring(0, 10)), 0, 3);
            }
            vor = itm.caption.Substring(0, 10);
            Label lbl = GetLabel();
            lbl.LineBreakMode = LineBreakMode.WordWrap;
            lbl.Margin = new Thickness(3);
            // A link of "i" marks an info line shown centered across all three columns. Other link
            // codes: "l" puts the message left in columns 0 to 1, otherwise it goes right in
            // columns 1 to 2, and "u" adds the new-message mark.
            if (itm.link == "i")
            {
                lbl.Text = itm.details;
                lbl.HorizontalTextAlignment = TextAlignment.Center;
                AddRowToGrid(grid, lbl, 0, 3);
            }
            else
            {
                var details = itm.details;
                string img = null;
                if (details.StartsWith("#BILD:"))
                {
                    // "#BILD:p.jpg|Hallo" yields the image "p.jpg" and the text "Hallo". Without a
                    // '|', the IndexOf result makes Substring throw.
                    img = details.Substring(6, details.IndexOf('|') - 6);
                    details = details.Substring(details.IndexOf('|') + 1);
                }
                bool left = itm.link.Contains("l");
                lbl.FormattedText = new FormattedString();

                if (!string.IsNullOrEmpty(itm.caption) && itm.caption.Length>10)
                    lbl.FormattedText.Spans.Add(AddSpan(itm.caption.Substring(10).Trim(), 14, left ? "" : "r", AppColors.ChatDate));
                if (itm.link.Contains("u"))
                {
                    lbl.FormattedText.Spans.Add(AddSpan(" - NEUE NACHRICHT!", 16, "b", AppColors.ChatNewMark));
                }
                if (!string.IsNullOrEmpty(details))
                {
                    lbl.FormattedText.Spans.Add(AddSpan("\n", 18));
                    // The message text is split into plain and link sections, and each link
                    // section becomes a tappable span.
                    foreach (StringSection section in ProcessString(details))
                    {
                        lbl.FormattedText.Spans.Add(AddSpan(section));
                    }
                }
                lbl.BackgroundColor = left ? AppColors.ChatOther : AppColors.ChatMe;
                AddRowToGrid(grid, lbl, (left ? 0 : 1), 2);
                if (itm.controls != null && itm.controls.Count > 0)
                {
                    // A message with controls builds them with the prefix "chat" plus the current
                    // row count, for example "chat4_". The built layout is then read back from the
                    // stackLayout field that this call just set.
                    BuildControls(new StackLayout(), itm.controls, null, "chat" + grid.RowDefinitions.Count.ToString() + "_");
                    AddRowToGrid(grid, stackLayout, 0, 3);
                }
                if (img != null)
                {
                    // The preview is requested at the main page's current width, and tapping it
                    // opens the full image. Its SizeChanged handler scrolls to the end, so the
                    // chat stays at the bottom once the image loads.
                    AddRowToGrid(grid, GetImage(new Uri(Common.Url + "?bild=" + img + "&width=" + App.Current.MainPage.Width.ToString()), new Uri(Common.Url + "bilder/" + img), "Chat-Bilder", img, 200, (sender, e) =>
                    {
                        ScrollToGridEnd();
                    }), 0, 3);
                }
            }
            return lbl;
        }

        /// <summary>
        /// Builds the local path in the platform download subfolder. Outside iOS it first ensures
        /// an empty ".nomedia" file exists there, which makes Android's media scanner skip the
        /// folder.
        /// </summary>
        private string GetFilename(string subpfad, string filename)
        {
            ITelroRel interf = DependencyService.Get<ITelroRel>();
            string pfad = interf.GetDownloadPath(subpfad, true);
            if (!Common.iOS)
            {
                string fn = System.IO.Path.Combine(pfad, ".nomedia");
                if (!Common.Exists(fn))
                {
                    Common.Write(fn, "");
                }
            }
            return System.IO.Path.Combine(pfad, filename);
        }

        /// <summary>
        /// Compares full paths by ordinal prefix after adding a trailing separator, so "/a/bc" is
        /// not counted as inside "/a/b". An empty folder means the current directory.
        /// </summary>
        private static bool IsInFolder(string folder, string path)
        {
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                basePath += System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns an image view, or a label when filesystem access is denied. A file that would
        /// land outside the subfolder is loaded straight from the preview URI, a cached file from
        /// disk, and otherwise it is downloaded first. The size handler and tap only attach once a
        /// source is set.
        /// </summary>
        private View GetImage(Uri uriPreview, Uri uriFull, string subpfad, string filename, long height, EventHandler handler = null)
        {
            ITelroRel interf = DependencyService.Get<ITelroRel>();
            if (!interf.HasPermissionFilesystem())
            {
                return GetLabel("Zugriff auf Dateisystem nicht erlaubt");
            }
            string file = GetFilename(subpfad, filename);

            var img = new Image();
            img.Aspect = Aspect.AspectFit;
            if (height > 0)
                img.MinimumHeightRequest = height;
            if (height > 0)
                img.HeightRequest = height;
            img.HorizontalOptions = LayoutOptions.FillAndExpand;
            img.VerticalOptions = LayoutOptions.FillAndExpand;
            TapGestureRecognizer tap = null;
            if (uriFull != null)
            {
                tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) =>
                {
                    Common.OpenUrl(uriFull);
                };
            }
            if (!IsInFolder(interf.GetDownloadPath(subpfad, true), file))
            {
                img.Source = ImageSource.FromUri(uriPreview);
                if (handler != null)
                    img.SizeChanged += handler;
                if (uriFull != null)
                    img.GestureRecognizers.Add(tap);
            }
            else if (Common.Exists(file))
            {
                img.Source = ImageSource.FromFile(file);
                if (handler != null)
                    img.SizeChanged += handler;
                if (uriFull != null)
                    img.GestureRecognizers.Add(tap);
            }
            else
            {
                Common.DownloadFile(uriPreview, file,
                    () => {
                        img.Source = ImageSource.FromFile(file);
                        if (handler != null)
                            img.SizeChanged += handler;
                        if (uriFull != null)
                            img.GestureRecognizers.Add(tap);
                    },
                    null
                );
            }
            return img;
        }

        /// <summary>
        /// Adds an Auto-height row and places the view in it. The new row's index is the row count
        /// minus one, so rows stack in the order they are added.
        /// </summary>
        private void AddRowToGrid(Grid grid, View view, int left = 0, int span = 3)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(view, left, grid.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(view, span);
        }

        /// <summary>
        /// setStandard gives field captions bold text and a 10-point top margin on iOS. The
        /// control's color string supplies "text,background". The help text is the text at creation
        /// and does not follow later changes.
        /// </summary>
        private Label GetLabel(string text = null, bool setStandard = false, bool center = false, ControlItem ctl = null)
        {
            Label lbl = new Label();
            if (text != null)
                lbl.Text = text;
            if (setStandard)
            {
                lbl.FontAttributes = Common.iOS ? FontAttributes.Bold : FontAttributes.None;
            }
            if (setStandard)
            {
                double topdelta = Common.iOS ? 10 : 0;
                lbl.Margin = new Thickness(0, topdelta, 0, 0);
            }
            if (center)
            {
                lbl.HorizontalOptions = LayoutOptions.Center;
            }
            lbl.TextColor = GetItemColor(ctl, AppColors.LabelText, 0);
            lbl.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
            Common.SetFont(lbl);
            AutomationProperties.SetIsInAccessibleTree(lbl, true);
            AutomationProperties.SetHelpText(lbl, lbl.Text);
            return lbl;
        }

        /// <summary>
        /// Used for the chat date headers: centered, wrapped text in the standard text and
        /// background colors.
        /// </summary>
        private Label GetLabelCenter(string text)
        {
            var lbl = new Label();
            lbl.LineBreakMode = LineBreakMode.WordWrap;
            lbl.Margin = new Thickness(3);
            lbl.Text = text;
            lbl.HorizontalTextAlignment = TextAlignment.Center;
            lbl.TextColor = AppColors.Text;
            lbl.BackgroundColor = AppColors.Back;
            Common.SetFont(lbl);
            return lbl;
        }

        private Button GetButton(string caption, ControlItem ctl = null)
        {
            var button = new Button();
            button.Text = caption;
            AutomationProperties.SetIsInAccessibleTree(button, true);
            AutomationProperties.SetHelpText(button, caption);
            button.TextColor = GetItemColor(ctl, AppColors.ButtonText, 0);
            button.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack, 1);
            Common.SetFont(button);
            return button;
        }

        /// <summary>
        /// art may contain "b" for bold or "i" for italic. If it contains both, the later
        /// assignment makes the span italic only. Without a color, the span uses the chat text
        /// color.
        /// </summary>
        private Span AddSpan(string text, int fontsize, string art = "", Color? color = null)
        {
            Span span = new Span();
            span.Text = text;
            span.FontSize = fontsize;
            Common.SetFont(span);
            if (art.Contains("b"))
                span.FontAttributes = FontAttributes.Bold;
            if (art.Contains("i"))
                span.FontAttributes = FontAttributes.Italic;
            if (color.HasValue)
                span.ForegroundColor = color.Value;
            else
                span.ForegroundColor = AppColors.ChatText;
            return span;
        }

        /// <summary>
        /// Splits raw chat text into sections: each &lt;a ...&gt;...&lt;/a&gt; element becomes its
        /// inner text plus its href, and the text between elements is scanned for bare URLs. For
        /// example, 'see &lt;a href="x"&gt;doc&lt;/a&gt; end' gives "see ", ("doc", "x") and "
        /// end". Upper-case A tags are lower-cased first, because the pattern is case sensitive.
        /// </summary>
        public IList<StringSection> ProcessString(string rawText)
        {
            rawText = rawText.Replace("<A", "<a").Replace("</A", "</a");
            var matches = System.Text.RegularExpressions.Regex.Matches(rawText, "(<a.*?>.*?</a>)", System.Text.RegularExpressions.RegexOptions.Singleline);
            IList<StringSection> sections = new List<StringSection>();
            int lastIndex = 0;
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                var value = match.Value;

                if (match.Index > lastIndex)
                    ProcessStringText(ref sections, rawText.Substring(lastIndex, match.Index - lastIndex));
                lastIndex = match.Index + match.Length;

                sections.Add(new StringSection(
                    System.Text.RegularExpressions.Regex.Replace(match.Value, "<.*?>", string.Empty),
                    System.Text.RegularExpressions.Regex.Match(match.Value, @"(?<=href=\"")[\S]+(?=\"")").Value
                ));
            }
            if (lastIndex < rawText.Length)
                ProcessStringText(ref sections, rawText.Substring(lastIndex));
            return sections;
        }

        private void ProcessStringText(ref IList<StringSection> sections, string text)
        {
            while (text.Length > 0)
            {
                var pos = GetFirst(text, new string[] { "http://", "https://" });
                if (pos < 0)
                {
                    sections.Add(new StringSection(text));
                    return;
                }
                if (pos > 0)
                {
                    sections.Add(new StringSection(text.Substring(0, pos)));
                }
                var next = GetFirst(text, new string[] { " ", "\r", "\n","<" }, pos);
                string link = next < 0 ? text.Substring(pos) : text.Substring(pos, next - pos);
                text = next < 0 ? "" : text.Substring(next);
                sections.Add(new StringSection(link, link));
            }
        }

        /// <summary>
        /// Returns the smallest index at or after startPos where any needle occurs, or -1 when none
        /// of them do.
        /// </summary>
        private int GetFirst(string text, string[] find, int startPos = 0)
        {
            int first = -1;
            foreach (var f in find)
            {
                var pos = text.IndexOf(f, startPos);
                if (pos >= 0)
                {
                    if (pos < first || first == -1)
                        first = pos;
                }
            }
            return first;
        }

        /// <summary>
        /// Link sections get a tap command that opens their URL and the chat link color. Other
        /// sections stay plain 18-point chat text.
        /// </summary>
        private Span AddSpan(StringSection section)
        {
            Span span = new Span();
            span.Text = section.Text;
            span.FontSize = 18;
            Common.SetFont(span);
            span.ForegroundColor = AppColors.ChatText;
            if (!string.IsNullOrEmpty(section.Link))
            {
                span.GestureRecognizers.Add(
                    new TapGestureRecognizer()
                    {
                        Command = new Command((url) => Common.OpenUrl(url as string)),
                        CommandParameter = section.Link,
                    }
                );
                span.TextColor = AppColors.ChatLink;
            }
            return span;
        }

        /// <summary>
        /// Null becomes "". Each selection placeholder becomes the matching Auswahl field, or ""
        /// when there is no selection or the field is empty. Account id, token and configuration
        /// text follow, and #STATUS# and #INFO# are only computed when present.
        /// </summary>
        private string Replace(string txt)
        {
            if (txt == null)
                return "";
            txt = txt.Replace("#ID#", Auswahl == null || string.IsNullOrEmpty(Auswahl.id) ? "" : Auswahl.id);
            txt = txt.Replace("#CAPTION#", Auswahl == null || string.IsNullOrEmpty(Auswahl.caption) ? "" : Auswahl.caption);
            txt = txt.Replace("#DETAILS#", Auswahl == null || string.IsNullOrEmpty(Auswahl.details) ? "" : Auswahl.details);
            txt = txt.Replace("#HTML#", Auswahl == null || string.IsNullOrEmpty(Auswahl.html) ? "" : Auswahl.html);
            txt = txt.Replace("#LINK#", Auswahl == null || string.IsNullOrEmpty(Auswahl.link) ? "" : Auswahl.link);
            txt = txt.Replace("#DEBUGSTATUS#", Auswahl == null || string.IsNullOrEmpty(Auswahl.status) ? "" : Auswahl.status);
            txt = txt.Replace("#EXTRA1#", Auswahl == null || string.IsNullOrEmpty(Auswahl.extra1) ? "" : Auswahl.extra1);
            txt = txt.Replace("#EXTRA2#", Auswahl == null || string.IsNullOrEmpty(Auswahl.extra2) ? "" : Auswahl.extra2);
            txt = txt.Replace("#EXTRA3#", Auswahl == null || string.IsNullOrEmpty(Auswahl.extra3) ? "" : Auswahl.extra3);
            txt = txt.Replace("#EXTRA4#", Auswahl == null || string.IsNullOrEmpty(Auswahl.extra4) ? "" : Auswahl.extra4);
            txt = txt.Replace("#EXTRA5#", Auswahl == null || string.IsNullOrEmpty(Auswahl.extra5) ? "" : Auswahl.extra5);
            txt = txt.Replace("#ACCOUNTID#", AccountID.ToString());
            txt = txt.Replace("#TOKEN#", App.token);
            txt = txt.Replace("#CONFIG#", this.MainPage.configuration.Text());
            if (txt.Contains("#STATUS#"))
            {
                ITelroRel interf = DependencyService.Get<ITelroRel>();
                txt = txt.Replace("#STATUS#", App.status + " " + interf.GetAppVersion());
            }
            if (txt.Contains("#INFO#"))
            {
                txt = txt.Replace("#INFO#", GetInfo());
            }
            // "#FIELD:name#" is replaced by the current value of that field, using unprefixed
            // lookup over all fields built so far. For example, "a#FIELD:x#b" with x = "5" gives
            // "a5b". An unknown name is dropped.
            if (txt.Contains("#FIELD:"))
            {
                IDictionary<string, string> fields = GetPostFields();
                string result = "";
                while (txt.Contains("#FIELD:"))
                {
                    result += Common.Parse(ref txt, "#FIELD:");
                    string name = Common.Parse(ref txt, "#");
                    if (fields.ContainsKey(name))
                        result += fields[name];
                }
                txt = result + txt;
            }

            return txt;
        }

        /// <summary>
        /// Builds an HTML diagnostic text with the push token, app and download folders, and file
        /// names with sizes. A failing lookup shows its exception message in place of the value.
        /// </summary>
        private string GetInfo()
        {
            string pushtoken = "?", downloadpath = "?", otherpath = "?";
            ITelroRel interf = DependencyService.Get<ITelroRel>();
            try
            {
                pushtoken = interf == null ? "NULL" : (Common.iOS ? Common.Read("pushtoken.txt") : interf.GetToken());
            }
            catch (Exception ex)
            {
                pushtoken = ex.Message;
            }
            try
            {
                downloadpath = interf == null ? "NULL" : interf.GetDownloadPath("Dateien", true);
            }
            catch (Exception ex)
            {
                downloadpath = ex.Message;
            }
            try
            {
                otherpath = interf == null ? "NULL" : interf.GetDownloadPath("Dateien", false);
            }
            catch (Exception ex)
            {
                otherpath = ex.Message;
            }
            string r = "<B>Push-Token:</B><BR>" + pushtoken + "<BR>";
            r += "<BR>";
            r += "<B>App-Verzeichnis:</B><BR>";
            r += Common.ConfigPath + " (" + (System.IO.Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";
            r += "<BR>";
            r += "<B>Download-Verzeichnis:</B><BR>";
            r += downloadpath + " (" + (System.IO.Directory.Exists(downloadpath) ? "existiert" : "existiert nicht") + ")<BR>";
            try
            {
                if (System.IO.Directory.Exists(downloadpath))
                {
                    System.IO.DirectoryInfo downloaddir = new System.IO.DirectoryInfo(downloadpath);
                    foreach (var f in downloaddir.GetFiles())
                    {
                        r += f.Name + " (" + f.Length.ToString() + ")<BR>";
                    }
                }
                if (!Common.iOS)
                {
                    string v = System.IO.Path.Combine(interf.GetDownloadPath("Icons", true), ".nomedia");
                    r += v + " (" + (Common.Exists(v)? "existiert" : "existiert nicht") + ")<BR>";
                }
                if (downloadpath != otherpath)
                {
                    r += otherpath + " (" + (System.IO.Directory.Exists(otherpath) ? "existiert" : "existiert nicht") + ")<BR>";
                    if (System.IO.Directory.Exists(otherpath))
                    {
                        System.IO.DirectoryInfo downloaddir = new System.IO.DirectoryInfo(otherpath);
                        foreach (var f in downloaddir.GetFiles())
                        {
                            r += f.Name + " (" + f.Length.ToString() + ")<BR>";
                        }
                    }
                }
                r += "<BR>";
                r += "<B>Offline-Dateien:</B><BR>";
                System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(Common.ConfigPath);
                foreach (var f in dir.GetFiles())
                {
                    r += f.Name + " (" + f.Length.ToString() + ")<BR>";
                }
            }
            catch (Exception ex)
            {
                r += ex.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns null to hide a control, "" to show it as is, or a phone number for "DIAL:n".
        /// DIAL controls hide when the selection has no number at index n. Other controls with a
        /// status only show when ctl.status contains at least one '|'-separated part of
        /// Auswahl.status; for example, "offen,neu" against "neu|x" shows the control.
        /// </summary>
        private string IsActionVisible(ControlItem ctl)
        {
            if (ctl.action != null && ctl.action.StartsWith("DIAL:"))
            {
                if (Auswahl == null || string.IsNullOrEmpty(Auswahl.dial))
                    return null;
                var calls = Auswahl.dial.Split('~');
                int nr = Convert.ToInt32(ctl.action.Substring(5));
                if (calls.Length <= nr || string.IsNullOrEmpty(calls[nr]))
                    return null;
                return calls[nr];
            }
            else
            {
                if (!string.IsNullOrEmpty(ctl.status) && Auswahl != null && Auswahl.status != null)
                {
                    bool ok = false;
                    var statuses = Auswahl.status.Split('|');
                    foreach (string status in statuses)
                        ok = ok || ctl.status.Contains(status);
                    if (!ok)
                        return null;
                }
            }
            return "";
        }

        /// <summary>
        /// Adds one toolbar item per visible control. A dial number is appended as ": number". iOS
        /// items run through a Command and other platforms use the Clicked event, both ending in
        /// ButtonClick.
        /// </summary>
        private void AddToolbarItems(List<ControlItem> list, ToolbarItemOrder order)
        {
            if (list != null)
            {
                foreach (ControlItem ctl in list)
                {
                    string caption = IsActionVisible(ctl);
                    if (caption == null)
                        continue;
                    if (caption != "")
                        caption = ": " + caption;
                    var item = new ToolbarItem();
                    item.Text = ctl.caption + caption;
                    item.Order = order;
                    if (!Common.iOS)
                    {
                        item.Clicked += delegate (object _sender, EventArgs _e)
                        {
                            ButtonClick(ctl);
                        };
                    }
                    else
                    {
                        item.Command = new Command((sender) => ButtonClick(ctl));
                    }
                    Page.ToolbarItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Shows or hides the spinner and disables buttons while it runs. Only Buttons that are
        /// direct children of stackLayout are affected, not buttons inside grids or nested layouts.
        /// </summary>
        private void ShowWaiting(bool show)
        {
            if (waiting != null)
            {
                waiting.IsVisible = show;
                waiting.IsRunning = show;
            }
            if (stackLayout != null)
            {
                foreach (View control in stackLayout.Children)
                {
                    if (control is Button)
                        (control as Button).IsEnabled = !show;
                }
            }
        }

        /// <summary>
        /// The 1000x1000 size request gives the WebView room inside the stack layout, where it
        /// would otherwise get little height.
        /// </summary>
        private WebView GetWebView()
        {
            WebView web = new WebView();
            web.BackgroundColor = AppColors.Back;
            web.WidthRequest = 1000;
            web.HeightRequest = 1000;
            return web;

        }
        /// <summary>
        /// Wraps HTML in a body styled with the app's background and text colors, using larger
        /// Arial text on iOS. ToHex returns "#AARRGGBB", so Substring(3) keeps RRGGBB; for example,
        /// "#FF112233" becomes "112233".
        /// </summary>
        private string FormatHtml(string html)
        {
            string style = Common.iOS ? "font-family:Arial;font-size:24pt;" : "font-size:12pt;";
            style = style + "background-color:#" + AppColors.Back.ToHex().Substring(3) + ";";
            style = style + "color:#" + AppColors.Text.ToHex().Substring(3) + ";";
            return "<HTML><BODY style=\"" + style + "\">" + html + "</BODY></HTML>";
        }

    }
}
