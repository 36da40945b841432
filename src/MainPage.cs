/*
 * The constructor registers the page in App.masterMainPage, applies the title colours, reads the
 * token and the configuration through Common, and then calls RefreshLayout. RefreshLayout asks the
 * web service for "layout". Its success callback stores the parsed Layout in App.layout and builds
 * the start page, which SetRootPage puts in place of the pages on the stack. Logout empties the
 * saved token and reloads the layout the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// The app's root page. It loads the layout from the web service and shows its page "start";
    /// LayoutPage pushes the other pages onto it.
    /// </summary>
    public class MainPage : NavigationPage
    {
        public Ini configuration;

        public MainPage()
        {
            // Set before RefreshLayout runs, so App.masterMainPage already refers to this page
            // when the layout callbacks build pages.
            App.masterMainPage = this;
            Common.SetStdColors();
            BarBackgroundColor = AppColors.TitleBack;
            BarTextColor = AppColors.TitleText;
            App.token = Common.Read("token.txt");
            configuration = new Ini(Common.Read("config.txt"));
            RefreshLayout();
        }

        /// <summary>
        /// The layout is cached, so a start without the web service uses the last copy.
        /// </summary>
        public void RefreshLayout()
        {
            Common.CallWebservice("layout",
                (result) => {
                    try
                    {
                        // A reply with the prefix "ERROR:" carries its message after it;
                        // Substring(6) drops those six characters, so "ERROR:timeout" shows
                        // "timeout".
                        if (result.StartsWith("ERROR:"))
                        {
                            DisplayAlert("Fehler", result.Substring(6), "OK");
                            return;
                        }
                        // Exceptions from parsing or from CreatePage end in the alert of the catch
                        // below, and the stack keeps its current pages.
                        App.layout = JsonConvert.DeserializeObject<Layout>(result);
                        SetRootPage(CreatePage(Common.GetPage("start"), this, null, null, null, 0));
                    }
                    catch (Exception ex)
                    {
                        DisplayAlert("Fehler", ex.Message, "OK");
                    }
                },
                (result) => {
                    DisplayAlert("Fehler", result, "OK");
                },
                true
            );
        }

        private async void SetRootPage(Page page)
        {
            // The old stack is copied before the push, so only the pages from before the new root
            // are removed; pushing first makes the new page current before RemovePage takes the
            // old ones off.
            var oldPages = new List<Page>(Navigation.NavigationStack);
            await PushAsync(page, false);
            foreach (var oldPage in oldPages)
                Navigation.RemovePage(oldPage);
        }

        public static Page CreatePage(PageItem item, MainPage mainPage, LayoutPage parentPage, ListItem auswahl, string title, long accountid)
        {
            // Only the type "carousel" gives a CarouselPage; any other type, null included, gives
            // a ContentPage.
            Page page = item.type == "carousel" ? (Page)new CarouselPage() : new ContentPage();
            new LayoutPage(page, item, mainPage, parentPage, auswahl, accountid);
            // A non-empty title wins, else the selected row's caption, else "": title null and a
            // row captioned "Kunden" give "Kunden".
            page.Title = !string.IsNullOrEmpty(title) ? title : (auswahl == null ? "" : auswahl.caption);
            return page;
        }

        /// <summary>
        /// Deletes the cached answers of the web service; token and configuration stay.
        /// </summary>
        public void CacheLoeschen()
        {
            // Directory.GetFiles lists only the files at the top of the folder, so subfolders and
            // their files stay.
            foreach (var file in Directory.GetFiles(Common.ConfigPath))
            {
                var name = Path.GetFileName(file);
                if (name != "token.txt" && name != "config.txt")
                    File.Delete(file);
            }
        }

        public void Logout()
        {
            App.token = "";
            // The token file is written empty rather than deleted, and the layout is then
            // requested again with App.token empty.
            Common.Write("token.txt", "");
            RefreshLayout();
        }

        public void Exit()
        {
            Application.Current.Quit();
        }
    }
}
