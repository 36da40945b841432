// Stand-in for the package Xamarin.Plugin.Calendar, which no registry here serves: a calendar
// that shows the days of MonthYear as buttons, marks the days in Events, and sets SelectedDate
// when a day is tapped. Only the members that TelroRel uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Plugin.Calendar.Models;

namespace Xamarin.Plugin.Calendar
{
    public enum EventIndicatorType
    {
        BottomDot,
        TopDot,
        BackgroundFull
    }
}

namespace Xamarin.Plugin.Calendar.Models
{
    /// <summary>
    /// The marked days, each with its events.
    /// </summary>
    public class EventCollection : Dictionary<DateTime, ICollection>
    {
    }
}

namespace Xamarin.Plugin.Calendar.Controls
{
    public class Calendar : ContentView
    {
        public static readonly BindableProperty SelectedDateProperty = BindableProperty.Create("SelectedDate", typeof(DateTime), typeof(Calendar), DateTime.Today);

        private DateTime monthYear = DateTime.Today;
        private EventCollection events = new EventCollection();

        public DateTime SelectedDate
        {
            get { return (DateTime)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        public DateTime MonthYear
        {
            get { return monthYear; }
            set { monthYear = value; ShowMonth(); }
        }

        public EventCollection Events
        {
            get { return events; }
            set { events = value; ShowMonth(); }
        }

        /// <summary>
        /// MinimumDate, EventIndicatorType, EventTemplate and every colour except MonthLabelColor
        /// and EventIndicatorColor are only stored here; the plugin's calendar applies them, for
        /// instance it keeps days before MinimumDate from being selected and lists the selected
        /// day's events with EventTemplate.
        /// </summary>
        public DateTime MinimumDate { get; set; }
        public Color YearLabelColor { get; set; }
        public Color MonthLabelColor { get; set; }
        public Color TodayFillColor { get; set; }
        public Color TodayOutlineColor { get; set; }
        public Color SelectedDayBackgroundColor { get; set; }
        public Color SelectedDateColor { get; set; }
        public Color SelectedDayTextColor { get; set; }
        public Color EventIndicatorColor { get; set; }
        public Color EventIndicatorSelectedColor { get; set; }
        public EventIndicatorType EventIndicatorType { get; set; }
        public DataTemplate EventTemplate { get; set; }
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        public Calendar()
        {
            ShowMonth();
        }

        private void ShowMonth()
        {
            var days = new StackLayout();
            days.Children.Add(new Label { Text = monthYear.ToString("MMMM yyyy", Culture), TextColor = MonthLabelColor });
            int count = DateTime.DaysInMonth(monthYear.Year, monthYear.Month);
            for (int d = 1; d <= count; d++)
            {
                var date = new DateTime(monthYear.Year, monthYear.Month, d);
                var day = new Button { Text = d.ToString() };
                if (events != null && events.ContainsKey(date))
                    day.BackgroundColor = EventIndicatorColor;
                day.Clicked += (sender, e) => SelectedDate = date;
                days.Children.Add(day);
            }
            Content = days;
        }
    }
}
