using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalviTia.common;

namespace RalviTia
{
    public partial class LoginWindow : Window, IResponse
    {
        private LanguageHelper languageHelper;

        public LoginWindow()
        {
            InitializeComponent();
            SetupUI();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string username = AppConfigHelper.GetVal("key_username", "");
                string userpass = AppConfigHelper.GetVal("key_userpass", "");
                if (!string.IsNullOrEmpty(username))
                {
                    tb_account.Text = username;
                }
                if (!string.IsNullOrEmpty(userpass))
                {
                    tb_password.Password = UnprotectPassword(userpass);
                    passHintLab.Visibility = Visibility.Hidden;
                }
            }));
        }

        private void SetupUI()
        {
            // 只替换空白或上一种语言的提示文字，已输入的账号保留
            object accountHint = lb_account.Content;
            lb_account.Content = LanguageHelper.Instance().GetTranslation("003");
            if (string.IsNullOrEmpty(tb_account.Text) || tb_account.Text.Equals(accountHint))
            {
                tb_account.Text = LanguageHelper.Instance().GetTranslation("003");
            }
            lb_password.Content = LanguageHelper.Instance().GetTranslation("004");
            passHintLab.Content = LanguageHelper.Instance().GetTranslation("004");
            bt_login.Content = LanguageHelper.Instance().GetTranslation("001");
            bt_to_auto_login.Content = LanguageHelper.Instance().GetTranslation("002");
            bt_to_register.Content = LanguageHelper.Instance().GetTranslation("085");
            imgChangeLanguage.Source = LanguageHelper.Instance().GetLanguageImage();
        }

        private void OpenLanguageWindow(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LanguageWindow languageWin = new LanguageWindow
                {
                    Owner = this
                };
                languageWin.Loaded += delegate
                {
                    if (languageWin.Owner != null)
                    {
                        Rect restoreBounds = languageWin.Owner.RestoreBounds;
                        languageWin.Left = restoreBounds.Left + (restoreBounds.Width - languageWin.Width) / 2.0;
                        languageWin.Top = restoreBounds.Top + (restoreBounds.Height - languageWin.Height) / 2.0;
                    }
                };
                languageWin.LanguageSelected += OnLanguageSelected;
                languageWin.ShowDialog();
            }));
        }

        private void OnLanguageSelected()
        {
            SetupUI();
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush orangeBrush = new SolidColorBrush(Colors.Orange);
            SolidColorBrush blueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            if (sender == tb_account)
            {
                if (tb_account.Text == LanguageHelper.Instance().GetTranslation("003"))
                {
                    tb_account.Text = "";
                }
                border1.BorderBrush = orangeBrush;
                border2.BorderBrush = blueBrush;
            }
            if (sender == tb_password)
            {
                passHintLab.Visibility = Visibility.Hidden;
                border1.BorderBrush = blueBrush;
                border2.BorderBrush = orangeBrush;
            }
        }

        private void TextBoxLostFouce(object sender, EventArgs e)
        {
            if (sender == tb_account && string.IsNullOrEmpty(tb_account.Text))
            {
                string username = AppConfigHelper.GetVal("key_username", "");
                if (string.IsNullOrEmpty(username))
                {
                    tb_account.Text = LanguageHelper.Instance().GetTranslation("003");
                }
                else
                {
                    tb_account.Text = username;
                }
            }
            if (sender == tb_password && string.IsNullOrEmpty(tb_password.Password))
            {
                passHintLab.Visibility = Visibility.Visible;
            }
        }

        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(tb_account.Text) || tb_account.Text.Equals(LanguageHelper.Instance().GetTranslation("003")))
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("003"), null);
                return false;
            }
            if (string.IsNullOrEmpty(tb_password.Password))
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("004"), null);
                return false;
            }
            return true;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (sender == bt_login && CheckInput())
            {
                LoadingHelper.Instance.Show(this, "Logging in");
                string username = tb_account.Text;
                string userpass = tb_password.Password;
                Dictionary<string, object> dict = new Dictionary<string, object>
                {
                    { "username", username },
                    { "password", userpass }
                };
                await System.Threading.Tasks.Task.Run(delegate
                {
                    ZALDELIAHttp http = new ZALDELIAHttp("login", dict, this, 5);
                    http.AsyncRequest();
                });
            }
        }

        private void ToRegister_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo($"{AppConfig.Link?.Register}")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignored
            }
        }

        private void ToAutoLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ZALDELIAHttp http = new ZALDELIAHttp("login", null, this, 5);
                http.AsyncRequest();
            }
            catch
            {
                // ignored
            }
        }

        private void DoneLogin(string result)
        {
            HttpHelper.SetUser(result, null);
            if (AppConfig.User != null)
            {
                if (AppConfig.User.UserType == "1")
                {
                    AppConfigHelper.SetVal("key_username", tb_account.Text.Trim());
                    AppConfigHelper.SetVal("key_userpass", ProtectPassword(tb_password.Password.Trim()));
                }
                MainWindow mainWindow = new MainWindow();
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                Close();
            }
            else
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("006"), null);
            }
        }

        private static string ProtectPassword(string password)
        {
            byte[] data = Encoding.UTF8.GetBytes(password);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        private static string UnprotectPassword(string stored)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        public void Success(string key, string result)
        {
            if (key.Equals("login"))
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    LoadingHelper.Instance.Hide(this);
                    DoneLogin(result);
                }));
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("login"))
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    LoadingHelper.Instance.Hide(this);
                    MessageBoxHelper.ShowError(this, error, null);
                }));
            }
        }
    }
}
