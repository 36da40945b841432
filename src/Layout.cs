using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// The layout that the web service sends for the "layout" action: every page of the app.
    /// </summary>
    public class Layout
    {
        public List<PageItem> pages;
    }

    public class PageItem
    {
        public string name;
        public string type;
        public string webservice;
        public List<ControlItem> controls;
        public List<ControlItem> menu;
        public List<ControlItem> context;
    }

    public class ControlItem
    {
        public string type;
        public string name;
        public string caption;
        public string value;
        public string action;
        public string webservice;
        public string confirm;
        public string color;
        public string status;
    }

    /// <summary>
    /// One row of a list, chat or picker. The list view binds its properties, and icon changes
    /// after the rows show when the icon is downloaded.
    /// </summary>
    public class ListItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _icon;

        public string id { get; set; }
        public string caption { get; set; }
        public string details { get; set; }
        public string color { get; set; }
        public string badge { get; set; }
        public string icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("icon"));
            }
        }
        public string action { get; set; }
        public string link { get; set; }
        public string html { get; set; }
        public string status { get; set; }
        public string dial { get; set; }
        public string extra1 { get; set; }
        public string extra2 { get; set; }
        public string extra3 { get; set; }
        public string extra4 { get; set; }
        public string extra5 { get; set; }
        public List<ControlItem> controls { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Color captioncolor { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Color detailscolor { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Color tintcolor { get; set; }

        public override string ToString()
        {
            return caption;
        }
    }
}
