/*
 * Stand-in for WPF's ImageSource (WPF does not run on these machines). The host SDK's
 * IWPFSettingsV2 names it, and .NET loads that type when it matches DevicePlugin to the interface,
 * so a host run here (the example, the tests) brings this empty class in its place. Nothing
 * creates one.
 */
namespace System.Windows.Media
{
    public class ImageSource
    {
    }
}
