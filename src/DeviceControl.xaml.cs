/*
 * The settings panel the host shows for the plugin. It binds to a DeviceViewModel over the
 * plugin's own settings, controller and chart model, so what the user changes here is what the
 * plugin sends and saves.
 */
using System.Windows.Controls;

namespace User.ActiveShifter
{
    public partial class DeviceControl : UserControl
    {
        public DeviceControl(DevicePlugin devicePlugin)
        {
            InitializeComponent();
            DataContext = new DeviceViewModel(devicePlugin.Settings, devicePlugin.DeviceController, devicePlugin.TelemetryGraphModel);
        }
    }
}
