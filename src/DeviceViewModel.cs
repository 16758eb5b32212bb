/*
 * Gives the settings view one object to bind to. It holds the same settings, controller and chart
 * model instances the plugin uses, plus the plugin's version for display.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Reflection;

namespace User.ActiveShifter
{
    public class DeviceViewModel
    {
        /// <summary>
        /// Read from the assembly on every get.
        /// </summary>
        public Version Version { get => Assembly.GetExecutingAssembly().GetName().Version; }

        public string DisplayVersion { get => $"{Version.Major}.{Version.Minor}.{Version.Build}"; }

        /// <summary>
        /// View model contructor
        /// </summary>
        public DeviceViewModel(DeviceSettings settings, DeviceController deviceController, PlotModel telemetryGraphModel)
        {
            this.Settings = settings;
            this.DeviceController = deviceController;
            this.TelemetryGraphModel = telemetryGraphModel;
        }

        public DeviceSettings Settings { get; private set; }

        public DeviceController DeviceController { get; private set; }

        public PlotModel TelemetryGraphModel { get; private set; }
    }
}
