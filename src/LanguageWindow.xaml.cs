/*
 * Lists every language LanguageHelper returns, one row of flag image and label per language, with
 * the code kept in the item's Tag. Picking a row saves the code, swaps the app's language
 * dictionary, raises LanguageSelected and closes the window, so only the first selection is
 * handled.
 */
using RalviTia.common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RalviTia
{
    public partial class LanguageWindow : Window
    {
        public event MainWindow.LanguageSelectedCallback LanguageSelected;

        public LanguageWindow()
        {
            InitializeComponent();
            foreach (var language in LanguageHelper.Instance().GetLanguageList().Values)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
                row.Children.Add(new Image
                {
                    Width = 24,
                    Height = 16,
                    Margin = new Thickness(0, 0, 10, 0),
                    Source = new BitmapImage(new Uri("pack://application:,,,/" + language.flagPath))
                });
                row.Children.Add(new TextBlock { Text = language.label });
                LanguageList.Items.Add(new ListBoxItem { Content = row, Tag = language.code });
            }
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageList.SelectedItem is ListBoxItem item)
            {
                string code = (string)item.Tag;
                // The code is saved before the dictionary is swapped and the event raised, so
                // handlers that read the selected language or the resource strings see the new
                // one.
                LanguageHelper.Instance().SetSelectedLanguage(code);
                App.LoadLanguage(code);
                LanguageSelected?.Invoke();
                Close();
            }
        }
    }
}
