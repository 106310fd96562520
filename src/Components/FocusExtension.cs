/*
 * Attached boolean property that a binding can set to true to move keyboard focus to the element
 * it is attached to. Setting it to false does nothing.
 */
using System.Windows;

namespace WelviVik.Components
{
    public static class FocusExtension
    {
        public static bool GetIsFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedProperty);
        }

        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached("IsFocused", 
                                                typeof(bool), 
                                                typeof(FocusExtension), 
                                                new UIPropertyMetadata(false, OnIsFocusedPropertyChanged));

        /// <summary>
        /// The handler runs only when the value changes, so the property must go back to false
        /// before another true can focus the element again.
        /// </summary>
        private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property must sit on a UIElement, or this cast throws.
            var element = (UIElement)d;
            if ((bool)e.NewValue)
            {
                element.Focus();
            }
        }
    }
}
