using System;
using System.IO;
using System.Web.Script.Serialization;

namespace AppSettings
{
    /// <summary>
    /// Loads settings of type T from the settings file beside the program
    /// </summary>
    public class AppSettings<T> where T : new()
    {
        private const string DEFAULT_FILENAME = "settings.json";

        public static T Load()
        {
            string fileName = AppDomain.CurrentDomain.BaseDirectory + DEFAULT_FILENAME;
            if (!File.Exists(fileName))
            {
                return new T();
            }
            return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(fileName));
        }
    }
}
