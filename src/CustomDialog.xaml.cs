/*
 * Shows a message window filled from a DialogInfo, with the cancel button collapsed unless
 * is_cancel_button is set. Only Confirm raises ButtonClicked before closing, so callers learn of a
 * confirmation through that event. Cancel and the title-bar close just close the window.
 */
using RalviTia.model;
using System;
using System.Windows;

namespace RalviTia
{
    public partial class CustomDialog : Window
    {
        public event EventHandler ButtonClicked;

        public CustomDialog(DialogInfo info)
        {
            InitializeComponent();
            tbTitle.Text = info.title;
            tbContent.Text = info.content;
            btConfirm.Content = info.confirm_button_text;
            btCancel.Content = info.cancel_button_text;
            btCancel.Visibility = info.is_cancel_button ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ButtonClicked?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
