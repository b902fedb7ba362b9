/*
 * Wraps CustomDialog to show modal messages owned by a window, with titles and button captions
 * taken from translation keys. The error, info and warning variants build identical single-button
 * dialogs. ShowConfirm adds a cancel button and reports whether ButtonClicked fired before the
 * dialog closed.
 */
using RalviTia.model;
using System.Windows;

namespace RalviTia.common
{
    public static class MessageBoxHelper
    {
        //错误警告
        public static void ShowError(Window owner, string message, string title = null)
        {
            // Only a null title falls back to the translated default; an empty string is kept as
            // given.
            title = title ?? LanguageHelper.Instance().GetTranslation("052");

            var dialog = new CustomDialog(new DialogInfo
            {
                title = title,
                content= message,
                is_cancel_button = false,
                confirm_button_text= LanguageHelper.Instance().GetTranslation("021")
            });

            dialog.Owner = owner;
            // ShowDialog blocks until the dialog closes.
            dialog.ShowDialog();
        }

        //普通通知
        public static void ShowInfo(Window owner, string message, string title = null)
        {
            title = title ?? LanguageHelper.Instance().GetTranslation("052");

            var dialog = new CustomDialog(new DialogInfo
            {
                title = title,
                content = message,
                is_cancel_button = false,
                confirm_button_text = LanguageHelper.Instance().GetTranslation("021")
            });

            dialog.Owner = owner;
            dialog.ShowDialog();
        }

        //警告通知
        public static void ShowWarning(Window owner, string message, string title = null)
        {
            title = title ?? LanguageHelper.Instance().GetTranslation("052");

            var dialog = new CustomDialog(new DialogInfo
            {
                title = title,
                content = message,
                is_cancel_button = false,
                confirm_button_text = LanguageHelper.Instance().GetTranslation("021")
            });

            dialog.Owner = owner;
            dialog.ShowDialog();
        }

        public static bool ShowConfirm(Window owner, string message, string title = null)
        {
            // Stays false unless the dialog raises ButtonClicked, so a close without that event
            // returns false.
            bool isConfirmed = false;
            title = title ?? LanguageHelper.Instance().GetTranslation("052");

            var dialog = new CustomDialog(new DialogInfo
            {
                title = title,
                content = message,
                cancel_button_text = LanguageHelper.Instance().GetTranslation("022"),
                confirm_button_text = LanguageHelper.Instance().GetTranslation("021")
            });

            dialog.Owner = owner;

            // The handler only sets the flag; it runs during ShowDialog, before the return below
            // reads the flag.
            dialog.ButtonClicked += (sender, e) =>
            {
                isConfirmed = true;
            };

            dialog.ShowDialog();

            return isConfirmed;
        }

    }
}
