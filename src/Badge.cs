/*
 * Draws a round counter badge: a filled box with a centred label showing Text. Bindings to its own
 * Text property hide the badge when Text is empty and widen it for each extra character.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroRel
{
    public class Badge : AbsoluteLayout
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(Badge), "");

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        protected BoxView Box;
        protected Label Label;

        public Badge(double size, double fontSize)
        {
            HeightRequest = size;
            WidthRequest = HeightRequest;
            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Center;

            Box = new BoxView();
            // Half the height as the corner radius gives a circle for one character and a pill
            // when the badge is wider.
            Box.CornerRadius = HeightRequest / 2.0;
            Box.BackgroundColor = AppColors.BadgeColor;
            // The proportional rectangle (0,0,1,1) with all flags makes the box, and later the
            // label, fill the whole badge.
            Children.Add(Box, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            Label = new Label
            {
                TextColor = AppColors.BadgeTextColor,
                FontSize = fontSize,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            // The binding source is the badge itself, so setting Text updates the label without
            // any BindingContext.
            Label.SetBinding(Label.TextProperty, new Binding("Text", BindingMode.OneWay, null, null, null, this));
            Children.Add(Label, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // WidthRequest still equals size here, and the converter takes it as its base width
            // before this binding starts to replace it.
            SetBinding(WidthRequestProperty, new Binding("Text", BindingMode.OneWay, new BadgeWidthConverter(WidthRequest), null, null, this));
            SetBinding(IsVisibleProperty, new Binding("Text", BindingMode.OneWay, new BadgeVisibleValueConverter(), null, null, this));
        }
    }

    /// <summary>
    /// Shows the badge only for non-null, non-empty text; ConvertBack is not reached because the
    /// binding is one-way.
    /// </summary>
    class BadgeVisibleValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            return !String.IsNullOrEmpty(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Adds a third of the base width for each character beyond the first: with size 20 and Text
    /// "123", 20 × (1 + 0.33 × 2) = 33.2, while null, empty or one character keeps 20.
    /// </summary>
    class BadgeWidthConverter : IValueConverter
    {
        private readonly double baseWidth;
        private const double widthRatio = 0.33;

        public BadgeWidthConverter(double baseWidth)
        {
            this.baseWidth = baseWidth;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            if (text != null && text.Length > 1)
                return baseWidth * (1 + widthRatio * (text.Length - 1));
            return baseWidth;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
