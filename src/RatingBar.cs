using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// A row of count stars of which the first value are filled. A tap on star k fills the stars
    /// 1 to k and writes k into the field, which the form posts.
    /// </summary>
    public class RatingBar : StackLayout
    {
        private Entry Field;

        public RatingBar(int count, Entry field, int value)
        {
            Field = field;
            Orientation = StackOrientation.Horizontal;
            for (int i = 1; i <= count; i++)
            {
                int k = i;
                var star = new Button();
                star.TextColor = AppColors.BadgeColor;
                star.BackgroundColor = AppColors.Back;
                star.Clicked += (sender, e) => SetValue(k);
                Children.Add(star);
            }
            ShowValue(value);
        }

        private void SetValue(int value)
        {
            Field.Text = value.ToString();
            ShowValue(value);
        }

        private void ShowValue(int value)
        {
            for (int i = 0; i < Children.Count; i++)
                (Children[i] as Button).Text = i < value ? "★" : "☆";
        }
    }
}
