/*
 * Maps the bindable IsExpandable flag onto Editor.AutoSize, TextChanges for true and Disabled for
 * false, through the property's change callback.
 */
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// An editor that grows with its text when IsExpandable is set.
    /// </summary>
    public class ExtendedEditorControl : Editor
    {
        /// <summary>
        /// The callback fires only when the value changes, so AutoSize keeps the Editor's own
        /// default until IsExpandable is first set true.
        /// </summary>
        public static readonly BindableProperty IsExpandableProperty = BindableProperty.Create("IsExpandable", typeof(bool), typeof(ExtendedEditorControl), false,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                (bindable as ExtendedEditorControl).AutoSize = (bool)newValue ? EditorAutoSizeOption.TextChanges : EditorAutoSizeOption.Disabled;
            });

        public bool IsExpandable
        {
            get { return (bool)GetValue(IsExpandableProperty); }
            set { SetValue(IsExpandableProperty, value); }
        }
    }
}
