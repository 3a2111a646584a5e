/*
 * Looks up a resource by key in the running WPF application and returns its ToString text;
 * FindResource throws when the key is absent.
 */
using System.Windows;
namespace DRATARO.Utils
{
    public class MultiLanguage
    {
        /// <summary>
        /// 加载配置文件
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string getString(string key)
        {
            return Application.Current.FindResource(key).ToString();
        }
    }
}
