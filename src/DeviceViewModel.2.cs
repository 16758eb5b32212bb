/*
 * Gives a view the plugin's settings, device controller and shared telemetry plot model, plus the
 * running assembly's version.
 */
using System;
using System.Reflection;
using OxyPlot;

namespace User.ActiveShifter
{
    public class DeviceViewModel
    {
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public string DisplayVersion => $"{Version.Major}.{Version.Minor}.{Version.Build}";

        // Link to the settings
        public DeviceSettings Settings { get; }

        public DeviceController DeviceController { get; }

        public PlotModel TelemetryGraphModel { get; }

        public DeviceViewModel(DeviceSettings settings, DeviceController deviceController, PlotModel telemetryGraphModel)
        {
            Settings = settings;
            this.DeviceController = deviceController;
            this.TelemetryGraphModel = telemetryGraphModel;
        }
    }
}
