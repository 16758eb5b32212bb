/*
 * Does the host's part for the plugin and no more: loads User.ActiveShifter.dll from its build
 * output, sets its PluginManager and calls Init, then plays a frames file. A line of that file is
 * either a game frame, "running,in menu,replay,speed,rpm,max gears,gear,clutch,throttle", handed to
 * DataUpdate at about 60 a second, or Name=value, which sets that DeviceSettings property as the
 * settings panel would; blank lines and lines starting with # are skipped. At the end it calls End
 * and, since the settings panel can't open here, writes the chart to chart.svg.
 * Usage: Example PLUGIN_DLL FRAMES_FILE
 */
using GameReaderCommon;
using OxyPlot;
using SimHub.Plugins;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
// By name: listing every type would also load the settings panel, whose WPF base can't load here.
var pluginType = assembly.GetType("User.ActiveShifter.DevicePlugin", throwOnError: true);
var plugin = (IDataPlugin)Activator.CreateInstance(pluginType);
var pluginManager = new PluginManager();
plugin.PluginManager = pluginManager;
Console.WriteLine($"Plugin: {pluginType.GetCustomAttribute<PluginNameAttribute>().Name}");
Console.WriteLine($"Menu: {((IWPFSettingsV2)plugin).LeftMenuTitle}");
plugin.Init(pluginManager);

var settings = pluginType.GetField("Settings").GetValue(plugin);
foreach (string line in File.ReadLines(args[1]))
{
    if (line.Trim().Length == 0 || line.StartsWith("#"))
    {
        continue;
    }

    if (line.Contains('='))
    {
        string[] setting = line.Split('=', 2);
        PropertyInfo property = settings.GetType().GetProperty(setting[0].Trim());
        property.SetValue(settings, Convert.ChangeType(setting[1].Trim(), property.PropertyType, CultureInfo.InvariantCulture));
        continue;
    }

    string[] frame = line.Split(',');
    var data = new GameData
    {
        GameRunning = frame[0].Trim() == "1",
        GameInMenu = frame[1].Trim() == "1",
        GameReplay = frame[2].Trim() == "1",
        NewData = new StatusData
        {
            SpeedKmh = double.Parse(frame[3], CultureInfo.InvariantCulture),
            Rpms = double.Parse(frame[4], CultureInfo.InvariantCulture),
            CarSettings_MaxGears = int.Parse(frame[5], CultureInfo.InvariantCulture),
            Gear = frame[6].Trim(),
            Clutch = double.Parse(frame[7], CultureInfo.InvariantCulture),
            Throttle = double.Parse(frame[8], CultureInfo.InvariantCulture)
        }
    };
    plugin.DataUpdate(pluginManager, ref data);
    Thread.Sleep(16);
}

// Lets the last frames' tasks finish before the plugin stops.
Thread.Sleep(500);
plugin.End(pluginManager);

SaveChart(pluginType.GetProperty("TelemetryGraphModel").GetValue(plugin));

// A method of its own, so that OxyPlot is only asked for once Init has taught the process where it is.
static void SaveChart(object chart)
{
    using (var svg = File.Create("chart.svg"))
    {
        new SvgExporter { Width = 800, Height = 400 }.Export((PlotModel)chart, svg);
    }
    Console.WriteLine($"Chart: {Path.GetFullPath("chart.svg")}");
}
