/*
 * Translates UI strings from an embedded XML resource. Initialize maps a language and country code
 * to a locale name. SetTranslationNode then loads the resource and keeps the root's child element
 * named for that locale, falling back to en-US. GetTranslationFromKey looks up keys beneath that
 * element. A key that cannot be resolved, including any lookup before Initialize has run, comes
 * back unchanged. Language also drives the right-to-left check used to mirror forms.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;

namespace SelvoNia.Utils
{
    internal class Localization
    {
        /// <summary>
        /// Shared instance; Language, Country and Initialized are static, so every instance sees
        /// the values from the latest Initialize call.
        /// </summary>
        public static Localization Instance = new Localization();
        public static bool Initialized = false;
        public static string Language;
        public static string Country;
        /// <summary>
        /// Element for the chosen locale; null before Initialize or when neither the locale nor
        /// en-US exists in the resource.
        /// </summary>
        private XmlNode transNode;

        public void Initialize(string lang = "", string country = "")
        {
            // Codes are lowercased, so DE and de select the same case; a null argument throws
            // here.
            Language = lang.ToLower();
            Country = country.ToLower();

            string currentLocale = string.Empty;
            // Unlisted languages fall to en-US. Some languages share a locale: ca, gl and eu use
            // es-ES, and no and nn use nb-NO.
            switch (Language)
            {
                case "ar":
                    currentLocale = "ar-SA";
                    break;
                case "bg":
                    currentLocale = "bg-BG";
                    break;
                case "es":
                case "ca":
                case "gl":
                case "eu":
                    currentLocale = "es-ES";
                    break;
                case "pt":
                    // Country matters only for pt and zh; pt with br gives pt-BR, and any other
                    // country gives pt-PT.
                    currentLocale = (Country == "br") ? "pt-BR" : "pt-PT";
                    break;
                case "cs":
                    currentLocale = "cs-CZ";
                    break;
                case "da":
                    currentLocale = "da-DK";
                    break;
                case "et":
                    currentLocale = "et-EE";
                    break;
                case "nl":
                    currentLocale = "nl-NL";
                    break;
                case "fi":
                    currentLocale = "fi-FI";
                    break;
                case "fr":
                    currentLocale = "fr-FR";
                    break;
                case "de":
                    currentLocale = "de-DE";
                    break;
                case "el":
                    currentLocale = "el-GR";
                    break;
                case "he":
                    currentLocale = "he-IL";
                    break;
                case "hr":
                    currentLocale = "hr-HR";
                    break;
                case "hu":
                    currentLocale = "hu-HU";
                    break;
                case "it":
                    currentLocale = "it-IT";
                    break;
                case "ja":
                    currentLocale = "ja-JP";
                    break;
                case "ko":
                    currentLocale = "ko-KR";
                    break;
                case "lt":
                    currentLocale = "lt-LT";
                    break;
                case "lv":
                    currentLocale = "lv-LV";
                    break;
                case "nb":
                case "no":
                case "nn":
                    currentLocale = "nb-NO";
                    break;
                case "pl":
                    currentLocale = "pl-PL";
                    break;
                case "ro":
                    currentLocale = "ro-RO";
                    break;
                case "ru":
                    currentLocale = "ru-RU";
                    break;
                case "sk":
                    currentLocale = "sk-SK";
                    break;
                case "sl":
                    currentLocale = "sl-SI";
                    break;
                case "sr":
                    currentLocale = "sr-BA";
                    break;
                case "zh":
                    // hk and tw select their own variants; any other country, including none,
                    // gives zh-CN.
                    switch (Country)
                    {
                        case "hk":
                            currentLocale = "zh-HK";
                            break;
                        case "tw":
                            currentLocale = "zh-TW";
                            break;
                        default:
                            currentLocale = "zh-CN";
                            break;
                    }                
                    break;
                case "sv":
                    currentLocale = "sv-SE";
                    break;
                case "th":
                    currentLocale = "th-TH";
                    break;
                case "tr":
                    currentLocale = "tr-TR";
                    break;
                case "uk":
                    currentLocale = "uk-UA";
                    break;
                case "zz":
                    currentLocale = "zz-ZZ";
                    break;
                default:
                    currentLocale = "en-US";
                    break;
            }
            SetTranslationNode(currentLocale);
        }
		
        public string GetTranslationFromKey(string key)
        {
            try
            {
                // The key is an XPath evaluated relative to the locale element, so Title selects
                // its child Title element. A missing node, a null transNode or an invalid
                // expression all return the key itself.
                XmlNode trans = transNode.SelectSingleNode(key);
                if (trans == null)
                {
                    return key;
                }
                return trans.InnerText;
            }
            catch (Exception)
            {
                return key;
            }
        }

        private void SetTranslationNode(string locale)
        {
            // The resource name is fixed, and the stream is disposed after loading; Initialized
            // becomes true only after the document has loaded.
            using (Stream stream = GetType().Assembly.GetManifestResourceStream("SelvoNia.Resources.Strings.SelvoNia_Trans.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                transNode = doc.DocumentElement.SelectSingleNode(locale);
                if (transNode == null)
                {
                    // Fallback when the resource has no element for the locale; if en-US is also
                    // absent, transNode stays null and lookups return their keys.
                    transNode = doc.DocumentElement.SelectSingleNode("en-US");
                }
                Initialized = true;
            }
        }

        public bool IsRTL()
        {
            // Reads the static Language set by Initialize, so it is false before that call.
            return (Language == "ar" || Language == "he");
        }

        public void SetRTLMode(Form targetWin)
        {
            if (IsRTL())
            {
                // Layout is suspended while both properties change, so the form lays out once;
                // RightToLeftLayout mirrors the form only together with RightToLeft.Yes. Nothing
                // is reset for left-to-right languages.
                targetWin.SuspendLayout();
                targetWin.RightToLeft = RightToLeft.Yes;
                targetWin.RightToLeftLayout = true;
                targetWin.ResumeLayout();
            }
        }
    }
}
