/*
 * Adds a bindable BindableSource attached property for WPF's WebBrowser, whose Source is a plain
 * property that cannot be data-bound; each change is copied into Source.
 */
using System.Windows;
using System.Windows.Controls;
using System;

namespace Launcher.Model
{
    public  static class WebBrowserUtility
    {
        #region Dependency properties
        public static readonly DependencyProperty BindableSourceProperty = DependencyProperty.RegisterAttached("BindableSource", typeof(string), typeof(WebBrowserUtility), new UIPropertyMetadata(null, BindableSourcePropertyChanged));
        public static string GetBindableSource(DependencyObject obj)
        {
            return (string)obj.GetValue(BindableSourceProperty);
        }
        public static void SetBindableSource(DependencyObject obj, string value)
        {
            obj.SetValue(BindableSourceProperty, value);
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Runs only on an actual value change, so setting the same string again does not
        /// re-navigate. Other targets are ignored, null clears Source, and a relative or malformed
        /// string makes new Uri throw.
        /// </summary>
        public static void BindableSourcePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WebBrowser browser = o as WebBrowser;
            if (browser != null)
            {
                string uri = e.NewValue as string;
                browser.Source = uri != null ? new Uri(uri) : null;
            }
        }
        #endregion
    }
}
