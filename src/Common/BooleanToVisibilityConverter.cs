/*
 * Maps bool to Visibility for XAML bindings: true gives Visible, while false, null or any non-bool
 * value gives Collapsed. ConvertBack returns true only for Visible, so Collapsed and
 * non-Visibility input both give false.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;

namespace ChizroidM.Common
{
    /// <summary>
    /// bool 型の値を Visibility のエレメントに渡すための Convertor
    /// </summary>
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // (value is bool && true) を期待
            return (value is bool && (bool)value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
