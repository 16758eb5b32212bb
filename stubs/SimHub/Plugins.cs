/*
 * Stand-in for the dashboard host's plugin SDK (the host program is not rebuilt): the interfaces it
 * drives a plugin through, the plugin attributes it reads, and the helpers a plugin calls. Common
 * settings are kept as one JSON file per plugin and key under PluginsData/Common in the current
 * directory.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameReaderCommon;

namespace SimHub.Plugins
{
    /// <summary>
    /// The SDK surface the plugin is built against, as this stub gives it: PluginManager here is an
    /// empty class, unlike the host's, so nothing a plugin asks of it through members exists in
    /// these runs. Common settings are read and written as indented JSON, and ToIcon wraps the
    /// given bytes in a BitmapImage.
    /// </summary>
    public class PluginManager
    {
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettingsV2 : IPlugin
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);

        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) => Author = author;

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) => Description = description;

        public string Description { get; }
    }

    public static class PluginExtensions
    {
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> valueFactory)
        {
            string path = SettingsPath(plugin, settingsName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : valueFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T value)
        {
            string path = SettingsPath(plugin, settingsName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string SettingsPath(IPlugin plugin, string settingsName) =>
            Path.Combine("PluginsData", "Common", $"{plugin.GetType().Name}.{settingsName}.json");

        public static ImageSource ToIcon(this IPlugin plugin, byte[] image)
        {
            var icon = new BitmapImage();
            icon.BeginInit();
            icon.StreamSource = new MemoryStream(image);
            icon.EndInit();
            return icon;
        }
    }
}

namespace SimHub
{
    public static class Logging
    {
        public static Log Current { get; } = new Log();
    }

    public class Log
    {
        public void Info(object message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} INFO {message}");
    }
}
