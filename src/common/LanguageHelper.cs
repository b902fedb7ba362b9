/*
 * Tracks the UI language through a fixed table of supported languages keyed by code, a choice
 * persisted in language_config.json beside the executable, and translated strings from the
 * application resources. The selected language is resolved again on every call. The order is the
 * saved file first, then the UI culture's full name, then its two-letter name, then English. A
 * saved code counts only if it is in the table.
 */
using RalviTia.model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace RalviTia.common
{
    public class LanguageHelper
    {
        /// <summary>
        /// Created on the first Instance call and reused afterwards.
        /// </summary>
        private static LanguageHelper? _instance;
        private readonly string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language_config.json");

        /// <summary>
        /// Keys are the values GetSelectedLanguage returns and SetSelectedLanguage should receive;
        /// flag feeds GetCurrentFlag, and codes holds a full culture name.
        /// </summary>
        private readonly Dictionary<string, LanguageBean> languageList = new()
        {
            {"zh", new LanguageBean{ flag="cn", code="zh", label="中文",codes="zh-CN"} },
            {"en", new LanguageBean{ flag="us", code="en", label="English",codes="en-US"} },
            {"th", new LanguageBean{ flag="th", code="th", label="ไทย",codes="th-TH"} },
            {"ja", new LanguageBean{ flag="jp", code="ja", label="日本語",codes="ja-JP"} },
            {"ar", new LanguageBean{ flag="sa", code="ar", label="العربية",codes="ar-SA"} },
            {"ru", new LanguageBean{ flag="ru", code="ru", label="Русский",codes="ru-RU"} },
            {"zh-Hant", new LanguageBean{ flag="tw", code="zh-Hant", label="繁體中文",codes="zh-TW"} },
            {"fr", new LanguageBean{ flag="fr", code="fr", label="Français",codes="fr-FR"} },
            {"id", new LanguageBean{ flag="id", code="id", label="Indonesia",codes="id-ID"} },
            {"vi", new LanguageBean{ flag="vn", code="vi", label="Tiếng Việt",codes="vi-VN"} },
            {"de", new LanguageBean{ flag="de", code="de", label="Deutsch",codes="de-DE"} },
            {"nl", new LanguageBean{ flag="nl", code="nl", label="Nederlands",codes="nl-NL"} },
            {"fi", new LanguageBean{ flag="fi", code="fi", label="Suomi",codes="fi-FI"} },
            {"it", new LanguageBean{ flag="it", code="it", label="Italiano",codes="it-IT"} },
            {"no", new LanguageBean{ flag="no", code="no", label="Norsk",codes="no-NO"} },
            {"pt", new LanguageBean{ flag="pt", code="pt", label="Português",codes="pt-PT"} },
            {"ko", new LanguageBean{ flag="kr", code="ko", label="한국어",codes="ko-KR"} }
        };

        private LanguageHelper() { }

        public static LanguageHelper Instance()
        {
            if (_instance == null)
            {
                _instance = new LanguageHelper();
            }
            return _instance;
        }

        public Dictionary<string, LanguageBean> GetLanguageList()
        {
            return languageList;
        }

        public string GetSelectedLanguage()
        {
            // 读取配置文件中的语言代码
            if (File.Exists(configFile))
            {
                try
                {
                    var content = File.ReadAllText(configFile);
                    var config = JsonSerializer.Deserialize<LanguageConfig>(content);
                    // A code missing from the table falls through to the culture checks; a null
                    // code makes ContainsKey throw, which the catch absorbs, so it falls through
                    // too.
                    if (config != null && languageList.ContainsKey(config.LanguageCode))
                    {
                        return config.LanguageCode;
                    }
                }
                catch
                {
                    // 读取失败则使用系统语言
                }
            }

            // For a UI culture named "fr-CA", the full name is not a key but "fr" is, so "fr" is
            // returned; "zh-TW" likewise resolves to "zh", not "zh-Hant".
            string langCode = CultureInfo.CurrentUICulture.Name;
            if (languageList.ContainsKey(langCode))
                return langCode;

            string twoLetterCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (languageList.ContainsKey(twoLetterCode))
                return twoLetterCode;

            return "en"; // 默认英语
        }

        public string GetTranslation(string key)
        {
            try
            {
                if (Application.Current.Resources.Contains(key))
                {
                    // A resource that is not a string also falls back to the key itself.
                    return Application.Current.Resources[key] as string ?? key;
                }
            }
            catch { }
            // Missing keys, and any exception during the lookup, return the key unchanged.
            return key;
        }

        public void SetSelectedLanguage(string languageCode)
        {
            // 直接保存到独立配置文件
            var config = new LanguageConfig { LanguageCode = languageCode };
            try
            {
                // Stores only the code, unvalidated; GetSelectedLanguage ignores unknown codes on
                // reading. A failed write leaves the previously saved choice in effect.
                File.WriteAllText(configFile, JsonSerializer.Serialize(config));
            }
            catch
            {
                // 写入失败不影响正常流程
            }
        }

        public System.Windows.Media.ImageSource GetLanguageImage()
        {
            string langCode = GetSelectedLanguage();
            string imagePath = languageList.ContainsKey(langCode) ?
                languageList[langCode].flagPath :
                languageList["en"].flagPath;
            
            // The flag path is resolved as an application resource through a pack URI.
            return new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/" + imagePath, UriKind.Absolute));
        }
        public string GetCurrentFlag()
        {
            string langCode = GetSelectedLanguage();
            if (languageList.TryGetValue(langCode, out var language))
            {
                return language.flag;
            }
            return languageList["en"].flag; // 默认返回英文国旗
        }
        /// <summary>
        /// Shape of the JSON config file: one LanguageCode property.
        /// </summary>
        private class LanguageConfig
        {
            public string? LanguageCode { get; set; }
        }
    }
}
