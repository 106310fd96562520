/*
 * Declares an attached integer property ShowIf, with default 0 and Label as its owner type, plus
 * its get and set accessors. A change marks the element for re-rendering.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelviVik.Components
{
    public static class LabelExtension
    {
        public static readonly DependencyProperty ShowIfProperty =
            DependencyProperty.RegisterAttached("ShowIf", 
                                                typeof(int), 
                                                typeof(Label),
                                                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The accessors take any UIElement, not only a Label.
        /// </summary>
        public static void SetShowIf(UIElement element, int value)
        {
            element.SetValue(ShowIfProperty, value);
        }

        public static int GetShowIf(UIElement element)
        {
            return (int)element.GetValue(ShowIfProperty);
        }
    }
}
