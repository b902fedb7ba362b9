using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalviTia.common;
using RalviTia.proxy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Timer = System.Timers.Timer;
using MessageBox = System.Windows.MessageBox;
using ListBox = System.Windows.Controls.ListBox;
using RalviTia.model;
using System.Threading;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Input.StylusPlugIns;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.Text;
using Application = System.Windows.Application;

namespace RalviTia
{
    public partial class MainWindow : Window, IResponse, UserApiResp
    {
        // **分类 定义对象** 
        private Timer taskTimer;
        /// <summary>
        /// Tray icon that stays visible while the window is hidden from the taskbar; each close or
        /// logout path disposes it before the window closes.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Choice of the close overlay: 1 minimizes to the tray and 2 exits. Select1_Click and
        /// Select2_Click set it, and OKSelectClick reads it.
        /// </summary>
        private int quitType = 1;
        /// <summary>
        /// Local port handed to SetSocks5Proxy; PreConnetct overwrites it from the server's
        /// config.local_port before each BeginConnect, so 10808 only applies when UserApiSuccess
        /// connects first.
        /// </summary>
        private int local_port = 10808;
        /// <summary>
        /// Sent as ignore_server_ids in every connect_info request. DoConnenct empties it and
        /// CheckServerAsync replaces it with the server's list before probing, so a failed probe
        /// re-requests with that list.
        /// </summary>
        private string ignoreServerIds = "";

        // 线路
        private LineBean CurLine;
        /// <summary>
        /// Full, unfiltered result of the last line_list response; HandleLines filters it into what
        /// the list box shows.
        /// </summary>
        private List<LineBean> lineListAll;
        /// <summary>
        /// Last connect_info response, parsed in SetConnectConfig and read afterwards by
        /// CheckServerAsync, checkServer and PreConnetct.
        /// </summary>
        private JObject connInfoJsonObject;
        /// <summary>
        /// Tracks whether the spinner animation runs, so StartAnimation does not restart it and
        /// StopAnimation only clears a running one.
        /// </summary>
        private bool isRotating;

        public delegate void LanguageSelectedCallback();

        /// <summary>
        /// InitializeComponent must run before SetupUI because the named text blocks and buttons
        /// exist only afterwards.
        /// </summary>
        public MainWindow()
        {

            InitializeComponent();
            SetupUI();

            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Text= LanguageHelper.Instance().GetTranslation("086");
            // The icon is pulled from the running executable, so the tray shows the same icon as
            // the program file.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); // 使用应用程序图标
            notifyIcon.Visible = true;

            // Allocated here so that it exists before the line_list callback, triggered from
            // MainWindow_Loaded, clears and fills it.
            lineListAll = new List<LineBean>();

            notifyIcon.MouseDoubleClick += (o, e) =>
            {
                // Only a left double-click restores the window; other buttons on the tray icon do
                // nothing.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    Show(o, e);
                }
            };
        }
        /// <summary>
        /// Pulls every visible caption from LanguageHelper. OnLanguageSelected calls it again, so a
        /// language change relabels the open window without recreating it.
        /// </summary>
        private void SetupUI()
        {

            tbNavHome.Text = LanguageHelper.Instance().GetTranslation("078");
            tbNavMember.Text = LanguageHelper.Instance().GetTranslation("087");
            tbNavPassword.Text = LanguageHelper.Instance().GetTranslation("088");
            tbNavHelp.Text = LanguageHelper.Instance().GetTranslation("089");
            tbNavContact.Text = LanguageHelper.Instance().GetTranslation("090");
            tbState.Text = LanguageHelper.Instance().GetTranslation("026");
            ButtonFree.Content = LanguageHelper.Instance().GetTranslation("062");
            ButtonVip.Content = LanguageHelper.Instance().GetTranslation("063");
            btnModeGlobal.Content = LanguageHelper.Instance().GetTranslation("031");
            btnModeRule.Content = LanguageHelper.Instance().GetTranslation("032");
            imgChangeLanguage.Source = LanguageHelper.Instance().GetLanguageImage();
        }

        /// <summary>
        /// Wires list clicks, sets the line-type buttons and starts the first requests. Mouse
        /// events are attached here because LineList exists and is laid out by now.
        /// </summary>
        private void MainWindow_Loaded(Object sender, RoutedEventArgs e)
        {
            // handledEventsToo is true for MouseDown because the list box items mark the
            // mouse-down as handled while selecting, and without it SelectItemLineClick would not
            // fire.
            LineList.AddHandler(ListBox.MouseDownEvent, new MouseButtonEventHandler(SelectItemLineClick), true);
            LineList.AddHandler(ListBox.MouseDoubleClickEvent, new MouseButtonEventHandler(SelectItemLineDoubleClick));
            // Colours the free/member buttons from the stored key_line_type before the lines
            // arrive and HandleLines filters by that same value.
            RefreshUI();

            // 确保线路一定要最先请求！！！！
            GetLines();

            // 定时刷新用户余额信息
            UserInfoTask();

            // 初始化控件
            SetReceiveState();
            // Both read stored or cached values only; with no logged-in user the account and time
            // texts end up empty.
            ShowMode();
            SetUserTime();
        }

        /// <summary>
        /// Opens the language dialog through BeginInvoke, so it is created after the current click
        /// finishes. ShowDialog then blocks until the user closes it.
        /// </summary>
        private void OpenLanguageWindow(Object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var languageWin = new LanguageWindow { Owner = this };

                languageWin.Loaded += (s, a) =>
                {
                    if (languageWin.Owner != null)
                    {
                        // Centers on the owner's RestoreBounds. With the owner at (100,100) sized
                        // 800x600 and a 300x200 dialog, Left = 100 + (800-300)/2 = 350 and Top =
                        // 100 + (600-200)/2 = 300.
                        var ownerRect = languageWin.Owner.RestoreBounds;
                        languageWin.Left = ownerRect.Left + (ownerRect.Width - languageWin.Width) / 2;
                        languageWin.Top = ownerRect.Top + (ownerRect.Height - languageWin.Height) / 2;
                    }
                };
                // The dialog raises LanguageSelected after a choice, which relabels this window
                // and refetches data.
                languageWin.LanguageSelected += OnLanguageSelected;
                languageWin.ShowDialog();
            }));
        }

        /// <summary>
        /// Besides the captions, it reloads the line list and the user info, so both are requested
        /// again from the server after each language choice.
        /// </summary>
        private void OnLanguageSelected()
        {
            this.SetupUI();
            GetLines();
            GetUserInfo();
        }


        /// <summary>
        /// Handles a connect_info reply on the UI thread. A "type" of "1" undoes the proxy and
        /// offers the free-trial dialog, any other type value does nothing here, and no "type"
        /// means probe or connect. A null or empty result changes nothing.
        /// </summary>
        private async void SetConnectConfig(string result)
        {
            try
            {
                if (!string.IsNullOrEmpty(result))
                {
                    // 解析JSON字符串
                    connInfoJsonObject = JObject.Parse(result);

                    // 检查是否存在 type
                    if (connInfoJsonObject["type"] != null)
                    {
                        if (connInfoJsonObject["type"]?.ToString() == "1")
                        {
                            // Clears any system proxy and resets the connect button before the
                            // trial dialog opens, because this reply does not lead to a
                            // connection.
                            Socks5Proxy.CancelSystemProxy();
                            ResumeConnState();
                            TryoutFree();
                        }
                    }
                    else
                    {
                        // Awaited so that its errors reach the catch below. Its continuations resume
                        // on the UI thread because this runs inside a Dispatcher callback, so
                        // PreConnetct and BeginConnect can touch controls.
                        await CheckServerAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached on a JSON parse error or on any error that the awaited probe and connect
                // chain lets through, such as a missing config field; the button goes back to its
                // idle look before the message.
                ResumeConnState();
                MessageBoxHelper.ShowInfo(this, LanguageHelper.Instance().GetTranslation("023"));
                return;
            }
        }



        /// <summary>
        /// Writes the server's config.config object as the whole of Resources/config.json (false
        /// means overwrite, not append), then takes the proxy port and connects. The file must be
        /// written before BeginConnect, which passes the same path to StartXray; int.Parse throws
        /// on a missing or non-numeric local_port, and that goes up to the caller.
        /// </summary>
        public void PreConnetct()
        {
            using (var SW = new StreamWriter(Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "config.json"), false))
            {
                SW.WriteLine(connInfoJsonObject["config"]["config"].ToString());
            }
            // 设置代理端口
            local_port = int.Parse(connInfoJsonObject["config"]["local_port"].ToString());
            // Uses the port just set and the file just written.
            BeginConnect();
        }


        /// <summary>
        /// Probes only when the reply's test object carries both server_ip and server_port;
        /// otherwise it connects straight away with the received config.
        /// </summary>
        public async Task CheckServerAsync()
        {
            //检查服务器域名和端口
            if (connInfoJsonObject["test"]["server_ip"] != null && connInfoJsonObject["test"]["server_port"] != null)
            {
                // Stored before the probe so that a failed probe's getConnectInfo sends these ids
                // back to the server.
                ignoreServerIds = connInfoJsonObject["ignore_server_ids"].ToString();
                // Every probe failure calls getConnectInfo, whose reply returns here through
                // Success and SetConnectConfig. The cycle ends only when a probe passes, a reply
                // lacks test data or has a type, or a request fails.
                await checkServer();
            }
            else
            {
                PreConnetct();
            }
        }

        /// <summary>
        /// Opens a TCP connection to the test server and waits for its first reply, with
        /// connectTimeout milliseconds allowed for each of the two steps. A reply of exactly "OK"
        /// or "K" leads to PreConnetct; a timeout, other reply or exception asks for new connect
        /// info instead.
        /// </summary>
        private async Task checkServer()
        {
            string server_ip = connInfoJsonObject["test"]["server_ip"].ToString();
            int server_port = int.Parse(connInfoJsonObject["test"]["server_port"].ToString());
            // The same timeout applies to connecting and to reading; with 3000 a slow server may
            // take up to about 6 seconds before the probe passes.
            int timeout = int.Parse(connInfoJsonObject["test"]["connectTimeout"].ToString());
            // Set before PreConnetct so that the exception filter below lets its errors pass
            // through instead of treating them as a failed probe.
            bool passed = false;

            using (TcpClient client = new TcpClient())
            {
                try
                {
                    // 创建连接任务
                    var connectTask = client.ConnectAsync(server_ip, server_port);

                    // 等待连接任务完成或超时
                    if (await Task.WhenAny(connectTask, Task.Delay(timeout)) != connectTask)
                    {
                        // The pending ConnectAsync is left behind; disposing the client through
                        // using ends it.
                        getConnectInfo();
                        return; // 超时
                    }

                    // Reached only when connectTask won the race, so the client is connected and
                    // GetStream is valid.
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 读取响应
                        byte[] responseBuffer = new byte[1024];

                        // 读取响应
                        var receiveTask = stream.ReadAsync(responseBuffer, 0, responseBuffer.Length);
                        // The read gets its own Task.Delay with the same timeout, racing the first
                        // ReadAsync only.
                        if (await Task.WhenAny(receiveTask, Task.Delay(timeout)) == receiveTask)
                        {
                            // Already complete at this point, so the await just yields the byte
                            // count; 0 means the server closed without sending.
                            int bytesRead = await receiveTask;
                            string response = Encoding.UTF8.GetString(responseBuffer, 0, bytesRead);
                            // Only the bytes from this single read are compared, with an exact
                            // match, so "OK\n" or "ok" fails the probe and leads to a new request.
                            if (response == "OK" || response == "K")
                            {                            
                                passed = true;
                                // Runs inside the try; because passed is already true, its
                                // exceptions skip the catch below and reach SetConnectConfig.
                                PreConnetct();
                            }
                            else
                            {
                                getConnectInfo();
                            }
                             
                           
                        }
                        else
                        {
                            getConnectInfo();
                        }
                    }
                }
                catch (Exception ex) when (!passed)
                {
                    // Any exception of the probe, such as a refused connection or a name that
                    // cannot be resolved, is treated as a failed probe. Once the probe has passed,
                    // an error of PreConnetct goes up to SetConnectConfig's catch.
                    getConnectInfo();
                   
                }
                finally
                {
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Shows a modal dialog; its ButtonClicked event goes to ReceiveTime, which sends the same
        /// receive request as the button on the main window.
        /// </summary>
        private void TryoutFree()
        {
            DialogInfo dialogInfo = new DialogInfo
            {
                title = LanguageHelper.Instance().GetTranslation("052"),
                content = LanguageHelper.Instance().GetTranslation("081"),
                cancel_button_text = LanguageHelper.Instance().GetTranslation("022"),
                confirm_button_text = LanguageHelper.Instance().GetTranslation("082")
            };
            CustomDialog co = new CustomDialog(dialogInfo);
            co.Owner = this;
            co.ButtonClicked += ReceiveTime;
            // Blocks until the dialog closes, so SetConnectConfig's callback does not finish
            // before then.
            co.ShowDialog(); // 显示对话框
        }

        // 设置用户余额
        private void SetUserTime()
        {
            // With no logged-in user both texts become null, and the text blocks show nothing.
            tb_account.Text = AppConfig.User?.Name;
            tb_time_left.Text = AppConfig.User?.VipTimeHour;
        }

        /// <summary>
        /// Received == 1 shows lingqu_3 and disables the button; any other value, including no
        /// logged-in user, shows lingqu_2 and enables it.
        /// </summary>
        private void SetReceiveState()
        {
            // Both brushes are built on every call from resource images, whichever branch is then
            // used.
            var birushLingqu = new ImageBrush { ImageSource = new BitmapImage(new Uri("pack://application:,,,/image/lingqu_2.png")) };
            var birushYlingqu = new ImageBrush { ImageSource = new BitmapImage(new Uri("pack://application:,,,/image/lingqu_3.png")) };
            if (AppConfig.User?.Received == 1)
            {
                bt_receive.Background = birushYlingqu;
                bt_receive.IsEnabled = false;
            }
            else
            {
                bt_receive.Background = birushLingqu;
                bt_receive.IsEnabled = true;
            }
        }

        // 设置线路
        private void SetCurLine(LineBean bean)
        {
            // The bean must not be null; both callers pass the line they have just assigned to
            // CurLine.
            tb_cur_line.Text = bean.title;

        }

        /// <summary>
        /// Undoes what Window_StateChanged does on minimize: back in the taskbar, normal size and
        /// focused.
        /// </summary>
        private void Show(object sender, EventArgs e)
        {
            this.ShowInTaskbar = true;
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// Two-argument overload that ends the whole application; the parameterless Close() calls
        /// in this class resolve to Window.Close instead.
        /// </summary>
        private void Close(object sender, EventArgs e)
        {
            notifyIcon.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// System.Timers fires Elapsed on a pool thread every 120 000 ms (2 minutes); GetUserInfo
        /// and the user_info callback then hop back to the UI thread. Enabling before attaching
        /// Elapsed loses nothing, as the first tick comes a full interval later.
        /// </summary>
        private void UserInfoTask()
        {
            try
            {
                // 10分钟 600_000,这里是2分钟
                int time = 120_000;
                taskTimer = new Timer
                {
                    Enabled = true,
                    Interval = time
                };
                taskTimer.Elapsed += Time_Elapsed1;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a timer thread, so it only starts the request and leaves UI work to Success.
        /// </summary>
        private void Time_Elapsed1(object sender, ElapsedEventArgs e)
        {
            GetUserInfo();
        }

        /// <summary>
        /// async void, so callers neither wait for it nor see its exceptions; Task.Run keeps the
        /// request off the caller's thread.
        /// </summary>
        private async void GetUserInfo()
        {
            await Task.Run(() =>
            {
                // 初始化Http请求类
                Dictionary<string, object> dict = new Dictionary<string, object>
                {
                    { "token", AppConfig.User?.Token },
                };
                // Success and Failure below match on the "user_info" key given here; Failure has
                // no branch for it, so failed refreshes are silent.
                ZALDELIAHttp http = new ZALDELIAHttp("user_info", dict, this, 5);
                http.AsyncRequest();
            });
        }


        // 获取线路
        private async void GetLines()
        {
            // Shown before the request and hidden in both the Success and Failure branches for
            // line_list. The token dictionary is built on the UI thread before the hop to the
            // pool.
            LoadingHelper.Instance.Show(this, "Loading");
            // 初始化Http请求类
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "token", AppConfig.User?.Token },
            };
            await Task.Run(() =>
            {
                ZALDELIAHttp http = new ZALDELIAHttp("line_list", dict, this, 5);
                http.AsyncRequest();
            });
        }


        // **区域 窗体事件**
        private void Border_MouseMove(object sender, MouseEventArgs e)
        {

            // DragMove is only valid while the left button is down, hence the check before calling
            // it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            // Minimizing triggers Window_StateChanged, which takes the window out of the taskbar.
            WindowState = WindowState.Minimized;

        }

        /// <summary>
        /// Stops the user-info timer, removes the system proxy and the tray icon, then closes this
        /// window.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            taskTimer?.Stop();
            taskTimer?.Dispose();
            Socks5Proxy.CancelSystemProxy();
            notifyIcon.Dispose();
            // Window.Close, not the two-argument Close above, so the application exit depends on
            // the app's shutdown mode.
            Close();
        }

        private void Receive_Click(object sender, RoutedEventArgs e)
        {
            // The main-window button and the trial dialog's button both end in doReceiveTime.
            doReceiveTime();
        }
        private void ReceiveTime(Object sender, EventArgs e)
        {
            doReceiveTime();
        }


        /// <summary>
        /// Fire-and-forget: the Task.Run result is not awaited, and the loading overlay is hidden
        /// in the "receive" branch of Success or Failure.
        /// </summary>
        private void doReceiveTime()
        {
            LoadingHelper.Instance.Show(this, "Receiving");
            // 初始化Http请求类
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "token", AppConfig.User?.Token },
            };
            Task.Run(() =>
            {
                ZALDELIAHttp http = new ZALDELIAHttp("receive", dict, this, 5);
                http.AsyncRequest();
            });
        }



        /// <summary>
        /// Logs out: stops the timer, clears the user and the proxy, and shows the login window and
        /// makes it the main window before this one closes.
        /// </summary>
        private void QuitClick(object sender, RoutedEventArgs e)
        {
            if (MessageBoxHelper.ShowConfirm(this, LanguageHelper.Instance().GetTranslation("053")))
            {
                taskTimer?.Stop();
                AppConfig.User = null; // 退出账号
                Socks5Proxy.CancelSystemProxy();
                Window window = new LoginWindow();
                Application.Current.MainWindow = window;
                window.Show();
                notifyIcon.Dispose();
                Close();
            }
        }

        private void btn_home_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute = true hands the link to the default handler, such as the browser.
            Process.Start(new ProcessStartInfo(AppConfig.Link.Register) { UseShellExecute = true });
        }

        /// <summary>
        /// For UserType "0" it offers to log out to the login window with the same steps as
        /// QuitClick; otherwise it opens the Pay link with "&amp;token=" plus UserStr appended. Any
        /// exception, including one from a missing user, is swallowed.
        /// </summary>
        private void btn_huiyuan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AppConfig.User?.UserType == "0")
                {
                    if (MessageBoxHelper.ShowConfirm(this, LanguageHelper.Instance().GetTranslation("092")))
                    {
                        taskTimer?.Stop();
                        AppConfig.User = null; // 退出账号
                        Socks5Proxy.CancelSystemProxy();
                        Window window = new LoginWindow();
                        Application.Current.MainWindow = window;
                        window.Show();
                        notifyIcon.Dispose();
                        Close();
                    }
                }
                else
                {
                    Process.Start(new ProcessStartInfo($"{AppConfig.Link.Pay}&token={AppConfig.User.UserStr}") { UseShellExecute = true });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same flow as btn_huiyuan_Click but opens the Changepassword link.
        /// </summary>
        private void btn_mima_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AppConfig.User?.UserType == "0")
                {
                    if (MessageBoxHelper.ShowConfirm(this, LanguageHelper.Instance().GetTranslation("092")))
                    {
                        taskTimer?.Stop();
                        AppConfig.User = null; // 退出账号
                        Socks5Proxy.CancelSystemProxy();
                        Window window = new LoginWindow();
                        Application.Current.MainWindow = window;
                        window.Show();
                        notifyIcon.Dispose();
                        Close();
                    }
                }
                else
                {
                    Process.Start(new ProcessStartInfo($"{AppConfig.Link.Changepassword}&token={AppConfig.User.UserStr}") { UseShellExecute = true });
                }
            }
            catch
            {
            }
        }

        private void btn_customer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the pay and password links, the token starts the query here with "?", so
                // the Customer link itself carries no query.
                Process.Start(new ProcessStartInfo($"{AppConfig.Link.Customer}?token={AppConfig.User.UserStr}") { UseShellExecute = true });

            }
            catch
            {
            }
        }

        private void Btn_help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo($"{AppConfig.Link.Help}") { UseShellExecute = true });
            }
            catch
            {
            }
        }


        // 最小化到托盘
        private void Select1_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the two radio images to mark "minimize" and records the choice for
            // OKSelectClick.
            var image = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_nor.png"));
            var imageChecked = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_sel.png"));
            this.img_hide.Source = imageChecked;
            this.img_quit.Source = image;
            quitType = 1;
        }

        // 退出应用
        private void Select2_Click(object sender, RoutedEventArgs e)
        {
            // Marks "exit" and records 2 for OKSelectClick.
            var image = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_nor.png"));
            var imageChecked = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_sel.png"));
            this.img_hide.Source = image;
            this.img_quit.Source = imageChecked;
            quitType = 2;
        }

        private void CancelSelectClick(object sender, RoutedEventArgs e)
        {
            // Only hides the close-choice overlay; nothing else changes.
            this.gridClose.Visibility = Visibility.Collapsed;
        }

        private void OKSelectClick(object sender, RoutedEventArgs e)
        {
            this.gridClose.Visibility = Visibility.Collapsed;
            // 1 minimizes to the tray; any other value stops the timer, clears the proxy, disposes
            // the tray icon and closes.
            if (quitType == 1)
            {
                WindowState = WindowState.Minimized;

            }
            else
            {
                taskTimer?.Stop();
                Socks5Proxy.CancelSystemProxy();
                notifyIcon.Dispose();
                Close();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // On minimize the window leaves the taskbar, and the tray icon's left double-click is
            // the way back.
            if (WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                notifyIcon.Visible = true;
            }
        }

        // 接口数据请求回调
        public void Success(string key, string result)
        {
            // Parses the line array into LineBean objects and rebinds the list. The list is
            // cleared first so repeated loads, such as after a language change, do not duplicate
            // lines; a parse error is swallowed and leaves the lines parsed so far without a
            // rebind.
            if (key == "line_list")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    try
                    {
                        lineListAll?.Clear();
                        JArray jArray = JArray.Parse(result);
                        for (int i = 0; i < jArray.Count; i++)
                        {
                            JObject jsonObject = jArray[i].Value<JObject>();
                            LineBean item = new LineBean()
                            {
                                id = jsonObject.Value<string>("id"),
                                flag = jsonObject.Value<string>("flag"),
                                title = jsonObject.Value<string>("title"),
                                is_free = jsonObject.Value<int>("is_free"),
                                usable = jsonObject.Value<int>("usable"),
                                summary = jsonObject.Value<string>("summary"),
                                delay = jsonObject.Value<string>("ping") + "ms",
                            };
                            lineListAll.Add(item);
                        }
                        // Refilters for the current line type and reselects the stored line.
                        HandleLines();
                    }
                    catch (Exception ex)
                    {
                    }
                }));

            }

            if (key == "receive")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    try
                    {
                        // After the stored user is updated from the reply, the receive button and
                        // the remaining time are redrawn.
                        HttpHelper.SetUser(result);
                        SetReceiveState();
                        SetUserTime();
                    }
                    catch (Exception ex)
                    {
                    }
                }));
            }

            if (key == "connect_info")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs in the dispatcher callback, so SetConnectConfig's awaited probe
                    // continues on the UI thread.
                    SetConnectConfig(result);
                }));
            }

            if (key == "user_info")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    HttpHelper.SetUser(result);
                    SetUserTime();

                    // When the refreshed time left is 0 while connected on a line with is_free 0,
                    // the connection is dropped; a free line, or no current line, stays connected.
                    if (AppConfig.User?.TimeLeft == 0 && AppConfig.IsConnected)
                    {
                        if (CurLine?.is_free == 0)
                        {
                            Socks5Proxy.CancelSystemProxy();
                            ResumeConnState();
                            AppConfig.IsConnected = false;
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Only receive, connect_info and line_list failures are handled; other keys are ignored.
        /// </summary>
        public void Failure(string key, string error)
        {
            if (key == "receive")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    MessageBoxHelper.ShowInfo(this, error);
                }));
            }

            if (key == "connect_info")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Also ends a probe cycle, since no further getConnectInfo follows a failed
                    // request.
                    ResumeConnState();
                    LoadingHelper.Instance.Hide(this);
                    MessageBoxHelper.ShowInfo(this, error);

                }));
            }

            if (key == "line_list")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                }));
            }
        }

        // 切换模式1
        private void ModeClick1(object sender, RoutedEventArgs e)
        {
            // Mode changes are refused while connected; the stored "part" value is only sent with
            // the next connect_info request.
            if (AppConfig.IsConnected)
            {
                MessageBoxHelper.ShowWarning(this, LanguageHelper.Instance().GetTranslation("091"));
                return;
            }
            // "0" is the mode that ShowMode draws as global and "1" the rule mode.
            AppConfigHelper.SetVal("part", "0");
            ShowMode();
        }

        // 切换模式2
        private void ModeClick2(object sender, RoutedEventArgs e)
        {
            if (AppConfig.IsConnected)
            {
                MessageBoxHelper.ShowWarning(this, LanguageHelper.Instance().GetTranslation("091"));
                return;
            }
            AppConfigHelper.SetVal("part", "1");
            ShowMode();
        }

        // 显示切换模式
        private void ShowMode()
        {
            // An unset "part" counts as "0", matching the default sent in getConnectInfo.
            if (AppConfigHelper.GetVal("part", "0") == "0")
            {
                var image = new BitmapImage(new Uri("pack://application:,,,/image/qiehuan_2.png"));
                btnModeGlobal.Foreground = new SolidColorBrush(Colors.White); // 选中颜色
                btnModeRule.Foreground = new SolidColorBrush(Color.FromArgb(255, 52, 162, 255));
                this.img_mode.Source = image;
            }
            else
            {
                btnModeGlobal.Foreground = new SolidColorBrush(Color.FromArgb(255, 52, 162, 255));
                btnModeRule.Foreground = new SolidColorBrush(Colors.White);
                var image_right = new BitmapImage(new Uri("pack://application:,,,/image/qiehuan_1.png"));
                this.img_mode.Source = image_right;
            }
        }



        /// <summary>
        /// rotateDirection 1 spins to +360 and -1 to -360, a full turn per second, repeating until
        /// StopAnimation; a call while already spinning is ignored, so the direction does not
        /// change mid-spin.
        /// </summary>
        public void StartAnimation(int rotateDirection = 1)
        {
            if (!isRotating)
            {
                DoubleAnimation rotateAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360 * rotateDirection,
                    Duration = TimeSpan.FromSeconds(1),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
                isRotating = true;
            }
        }

        public void StopAnimation()
        {
            if (isRotating)
            {
                // Passing null removes the animation, so the angle returns to the transform's base
                // value.
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                isRotating = false;
            }
        }

        // 连接操作
        public void DoConnenct()
        {

            // Clearing ignoreServerIds here makes a fresh connect start without exclusions left
            // from an earlier probe cycle.
            StartAnimation();
            // 刷新线路
            ignoreServerIds = "";
            var conning = new BitmapImage(new Uri("pack://application:,,,/image/lianjie_2b.png"));// 连接中
            connBg.Source = conning;
            this.tbState.Text = LanguageHelper.Instance().GetTranslation("029"); // 连接中
            getConnectInfo();
        }

        // 连接按钮
        private void ConnClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled only for this handler; the finally re-enables it even though
            // the connect itself finishes later in the connect_info callback.
            try
            {
                btConn.IsEnabled = false;
                if (AppConfig.IsConnected) // 连接开启的状态
                {
                    CloseLink();
                }
                else
                {
                    // With no current line it only warns and resets, sending no request.
                    if (string.IsNullOrEmpty(CurLine?.id))
                    {
                        ResumeConnState();
                        MessageBoxHelper.ShowWarning(this, LanguageHelper.Instance().GetTranslation("027")); // 请选择线路
                    }
                    else
                    {
                        //前置检查
                        DoConnenct();
                    }

                }
            }
            catch
            {
                ResumeConnState();
            }
            finally
            {
                btConn.IsEnabled = true;
            }
        }
        /// <summary>
        /// Builds the request from the current line, the stored mode and ignoreServerIds; the reply
        /// arrives in Success as "connect_info". async void, so callers continue at once.
        /// </summary>
        private async void getConnectInfo()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "token", AppConfig.User?.Token },
                { "line_id", CurLine?.id },
                { "mode", AppConfigHelper.GetVal("part", "0") },
                { "ignore_server_ids", ignoreServerIds },
            };
            await Task.Run(() =>
            {
                ZALDELIAHttp http = new ZALDELIAHttp("connect_info", dict, this, 5);
                http.AsyncRequest();
            });
        }

        // 断开连接
        private void CloseLink()
        {
            // Spins backwards while disconnecting. The proxy is cleared on a separate thread that
            // is not joined; the UI waits 500 ms through HttpHelper.Delay and then resets state.
            StartAnimation(-1);

            Thread closeLinkThread = new Thread(new ThreadStart(() =>
            {
                Socks5Proxy.CancelSystemProxy();

            }));
            closeLinkThread.Start();
            HttpHelper.Delay(500);
            ResumeConnState();
            // Set after the UI reset; ResumeConnState itself never touches IsConnected.
            AppConfig.IsConnected = false;
            StopAnimation();
        }

        // 开始连接
        private void BeginConnect()
        {
            //设置环境
            EnvironmentVariableHelper.SetProcessEnvironmentVariable("XRAY_LOCATION_ASSET", System.Windows.Forms.Application.StartupPath + "\\Resources");

            // Both paths sit in Resources under the startup folder; configPath is the file that
            // PreConnetct has just overwritten.
            var xrayPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "xray.exe");
            var configPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "config.json");

            try
            {
                // Only FileNotFoundException is caught below; any other error goes up to
                // PreConnetct's caller.
                XrayHandler.StartXray(xrayPath, configPath);

                // Points the system proxy at the loopback port read from the server config, or the
                // default 10808.
                Socks5Proxy.SetSocks5Proxy("127.0.0.1", local_port);
                HttpHelper.Delay(500); //等待消息返回！
                connState.Visibility = Visibility.Visible;
                tbState.Text = LanguageHelper.Instance().GetTranslation("025"); // 已连接
                AppConfig.IsConnected = true;
                btConn.IsEnabled = true;
            }
            catch (FileNotFoundException ex)
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("023"));
                ResumeConnState();
            }
            finally
            {
                // Runs on success and failure, so the spinner never keeps running after a connect
                // attempt.
                StopAnimation();
            }
        }

        // 初始化连接状态
        private void ResumeConnState()
        {
            // Puts the connect button, status text and spinner back to idle; callers set
            // IsConnected themselves where needed.
            var conn = new BitmapImage(new Uri("pack://application:,,,/image/lianjie_1b.png"));// 暂停连接
            connBg.Source = conn;
            connState.Visibility = Visibility.Collapsed;
            btConn.IsEnabled = true;
            tbState.Text = LanguageHelper.Instance().GetTranslation("026"); // 点击开启
            StopAnimation();
        }


        /// <summary>
        /// Refreshes the stored user and then connects with the current config.json and local_port.
        /// </summary>
        public void UserApiSuccess(string result)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                HttpHelper.SetUser(result);
                SetUserTime();
                LoadingHelper.Instance.Hide(this);
                BeginConnect();
            }));
        }

        public void UserApiFailure(string error)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadingHelper.Instance.Hide(this);
                // The given error text is not shown; a fixed translated message is used instead.
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("006"));
                return;
            }));
        }

        // 点击线路
        private void SelectLine_Click()
        {
            // Saves the selection as JSON with line_id and line_name under "choose_line", which
            // HandleLines reads to reselect it after a reload, then makes it the current line.
            if (LineList.SelectedIndex >= 0)
            {
                var item = LineList.SelectedItem as LineBean;
                var res = new Dictionary<string, string>
                {
                    { "line_id", item?.id },
                    { "line_name", item?.title },
                };
                string jsonStr = JsonConvert.SerializeObject(res);
                AppConfigHelper.SetVal("choose_line", jsonStr);
                CurLine = item;
                SetCurLine(CurLine);

            }
        }

        // 单击线路事件
        private void SelectItemLineClick(object sender, RoutedEventArgs e)
        {

            // Ignored while a connect is in progress (button disabled) or while connected, so the
            // current line cannot change under a live connection.
            if (btConn.IsEnabled == false || AppConfig.IsConnected == true)
            {
                return;
            }

            SelectLine_Click();
        }


        // 双击线路事件
        private void SelectItemLineDoubleClick(object sender, RoutedEventArgs e)
        {

            // A double-click on the line already connected does nothing; on another line it
            // disconnects first, then selects and connects.
            if (btConn.IsEnabled == false)
            {
                return;
            }
            // Disabled here to block repeated double-clicks; ResumeConnState or BeginConnect
            // enables it again later.
            btConn.IsEnabled = false;

            if (AppConfig.IsConnected)
            {
                if ((LineList.SelectedItem as LineBean)?.id == CurLine?.id)
                {
                    btConn.IsEnabled = true;
                    return;
                }
                else
                {
                    CloseLink();
                }
            }
            SelectLine_Click();
            DoConnenct();
        }

        /// <summary>
        /// Filters lineListAll by the stored type: "1" keeps lines with is_free 1 and "2" keeps
        /// is_free 0; other values show no lines. For [A free, B paid, C free], type "1" and stored
        /// id C, lineData is [A, C] and chosenIndex is 1.
        /// </summary>
        public void HandleLines()
        {
            // 选中线路
            string choose_line_json = AppConfigHelper.GetVal("choose_line", "");
            Dictionary<string, string> choose_line = null;
            if (!string.IsNullOrEmpty(choose_line_json))
            {
                choose_line = JsonConvert.DeserializeObject<Dictionary<string, string>>(choose_line_json);
            }
            // 1 免费线路 2 会员专线
            string line_type = AppConfigHelper.GetVal("key_line_type", "1");

            List<LineBean> lineData = new List<LineBean>();
            int selectedIndex = -1;
            int chosenIndex = -1;

            // Cleared before the new list is built, so the list box shows nothing until
            // ItemsSource is set again below.
            this.LineList.ItemsSource = null;


            foreach (LineBean lineItem in lineListAll)
            {
                if (line_type == "1" && lineItem.is_free == 1
                    || line_type == "2" && lineItem.is_free == 0)
                {
                    lineData.Add(lineItem);
                    // Counts positions in the filtered list only, so chosenIndex matches the index
                    // in lineData, not in lineListAll.
                    selectedIndex += 1;
                    if (choose_line != null)
                    {
                        if (choose_line.ContainsKey("line_id"))
                        {
                            if (choose_line["line_id"].Equals(lineItem.id))
                            {
                                CurLine = lineItem;
                                chosenIndex = selectedIndex;
                                SetCurLine(CurLine);
                            }
                        }
                    }
                }
            }
            this.LineList.ItemsSource = lineData;
            // -1 clears the selection when the stored line is not in this filter; CurLine keeps
            // whatever it held before.
            LineList.SelectedIndex = chosenIndex;
            if (LineList.SelectedIndex > -1)
            {
                // Brings a restored selection into view, which may lie below the visible rows.
                LineList.ScrollIntoView(LineList.Items[LineList.SelectedIndex]);
            }
        }

        // 线路类型选择
        public void LineTypeChoose(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries "1" or "2"; nothing happens when it matches the
            // stored type.
            string set_type = AppConfigHelper.GetVal("key_line_type", "1");
            string line_type = (sender as Button).Tag.ToString();
            if (line_type != set_type)
            {
                AppConfigHelper.SetVal("key_line_type", line_type);
                HandleLines();
                RefreshUI();
            }

        }


        public void RefreshUI()
        {
            // The active type's button gets a filled background with white text, and the other
            // button the inverse, using the same two colours.
            if (AppConfigHelper.GetVal("key_line_type", "1") == "1")
            {
                this.ButtonFree.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2798EE"));
                this.ButtonFree.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                this.ButtonVip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                this.ButtonVip.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2798EE"));
            }
            else
            {
                this.ButtonVip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2798EE"));
                this.ButtonVip.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                this.ButtonFree.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                this.ButtonFree.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2798EE"));
            }
        }

    }
}
