/*
 * Static helpers for the executable's appSettings and for Base64 over UTF-8 text. GetSetting reads
 * ConfigurationManager's cached section. SetSetting writes the exe config file and then refreshes
 * that section, so the next GetSetting in this process sees the new value.
 */
using System;
using System.Deployment.Application;
using System.Text;

namespace TelmeNo
{
    public class Util
    {
        
        public static String GetSetting(String key)
        {
            // Returns null when the key is absent.
            return System.Configuration.ConfigurationManager.AppSettings[key];
        }
        public static void SetSetting(String key, String value)
        {

            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            // Only changes an existing entry; for a key not present in appSettings, Settings[key]
            // is null and this line throws.
            configuration.AppSettings.Settings[key].Value = value;
            configuration.Save(System.Configuration.ConfigurationSaveMode.Full, true);
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");

        }
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            // Throws FormatException when the input is not valid Base64.
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

    }
}
