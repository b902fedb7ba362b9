/*
 * Starts the app: it applies the saved language, asks GetApi for the server map, and Success
 * stores that reply as key_api in the exe config. It then decrypts the stored map and keeps its
 * link object in AppConfig.Link. LoadLanguage swaps only the dictionary it added itself, so the
 * language window can call it again.
 */
using Newtonsoft.Json.Linq;
using RalviTia.common;
using RalviTia.model;
using System;
using System.Windows;

namespace RalviTia
{
    public partial class App : Application, IResponse
    {
        private static ResourceDictionary languageDictionary;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LoadLanguage(LanguageHelper.Instance().GetSelectedLanguage());

            // 请求期间没有其他窗口，关闭错误对话框不能结束程序
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The code below reads key_api at once, so it relies on BeginRequest having called
            // Success or Failure before it returns. When this request fails, a map stored by an
            // earlier run is used.
            new GetApi(this).BeginRequest(0);
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            string keyApi = AppConfigHelper.GetVal("key_api", "");
            if (!string.IsNullOrEmpty(keyApi))
            {
                AppConfig.Link = JObject.Parse(HttpHelper.DecryptResult(keyApi))["link"].ToObject<LinkBean>();
            }
        }

        // 加载 lang/<code>.xaml，替换之前加载的语言字典
        public static void LoadLanguage(string code)
        {
            var dictionary = new ResourceDictionary { Source = new Uri($"pack://application:,,,/lang/{code}.xaml") };
            if (languageDictionary != null)
            {
                Current.Resources.MergedDictionaries.Remove(languageDictionary);
            }
            Current.Resources.MergedDictionaries.Add(dictionary);
            languageDictionary = dictionary;
        }

        public void Success(string key, string result)
        {
            // 服务器发来的已是加密数据，原样保存
            AppConfigHelper.SetVal("key_api", result);
        }

        public void Failure(string key, string error)
        {
            MessageBoxHelper.ShowError(null, error);
        }
    }
}
