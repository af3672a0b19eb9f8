/*
 * Turns numeric region and language codes into display names, and three version bytes into pack
 * text; GetLanguageName labels region languages in BuildVectorUtil.
 */
using System;
using System.Text;

namespace FenteVel {
    internal static class Converter {

        /// <summary>
        /// Unlisted codes give "Unknown" with the decimal value, for example 7 gives "Unknown (7)".
        /// </summary>
        public static string GetRegionName(int regionId) {
            switch (regionId) {
                case 0x01: return "EMEA/AU/NZ";
                case 0x02: return "NA";
                case 0x03: return "NA/Japan";
                case 0x04: return "UK/APAC";
                case 0x05: return "Korea";
                case 0x06: return "EA/Oceania";
                default: return String.Format("Unknown ({0})", regionId);
            }
        }

        /// <summary>
        /// Names are not unique keys, because several codes share one name, such as 0x040a and
        /// 0x0c0a for Spanish. Unlisted codes show in decimal, for example 0x0400 gives "Unknown
        /// (1024)".
        /// </summary>
        public static string GetLanguageName(int languageCode) {
            switch (languageCode) {
                case 0x0004: return "Chinese (Simplified)";
                case 0x0804: return "Chinese";
                case 0x7C04: return "Chinese (Traditional)";
                case 0x0405: return "Czech";
                case 0x0406: return "Danish";
                case 0x0407: return "German";
                case 0x0409: return "English (US)";
                case 0x040a: return "Spanish";
                case 0x0c0a: return "Spanish";
                case 0x040b: return "Finnish";
                case 0x040c: return "French";
                case 0x040e: return "Hungarian";
                case 0x0410: return "Italian";
                case 0x0411: return "Japanese";
                case 0x0412: return "Korean";
                case 0x0413: return "Dutch";
                case 0x0414: return "Norwegian";
                case 0x0814: return "Norwegian";
                case 0x0415: return "Polish";
                case 0x0416: return "Portuguese";
                case 0x0816: return "Portuguese";
                case 0x0419: return "Russian";
                case 0x041d: return "Swedish";
                case 0x041f: return "Turkish";
                case 0x0425: return "Estonian";
                case 0x0426: return "Latvian";
                case 0x0427: return "Lithuanian";
                default: return string.Format("Unknown ({0})", languageCode);
            }
        }

        /// <summary>
        /// versionData must have at least three bytes, read as value pack, service pack and quick
        /// fix; zero parts are left out, so {0, 2, 0} gives "Service Pack 2" and all zeros give an
        /// empty string.
        /// </summary>
        public static string GetValueAndServicePackString(byte[] versionData) {
            StringBuilder sb = new StringBuilder();
            byte vp = versionData[0];
            byte sp = versionData[1];
            byte qf = versionData[2];

            if (vp != 0) {
                sb.AppendFormat("Value Pack {0}", vp);
            }

            if (sp != 0) {
                // Separator is written only when value pack text precedes the service pack.
                if (vp != 0) {
                    sb.Append(", ");
                }
                sb.AppendFormat("Service Pack {0}", sp);
            }
            if (qf != 0) {
                sb.AppendFormat(" Quick Fix {0}", qf);
            }
            return sb.ToString();
        }
    }
}
