/*
 * Runs DevicePlugin through Init, DataUpdate and End while a ShifterEnd answers on the device end
 * of a serial pair and collects each line the plugin writes. The tests check what reaches the
 * shifter and what lands in TelemetryGraphModel. Chart points are added off the calling thread, so
 * the tests poll with Eventually rather than assert at once. xUnit builds a new instance for each
 * test, so every test starts without saved settings. All tests share one serial device and the
 * PluginsData folder, so the assembly turns test parallelization off.
 */
using GameReaderCommon;
using OxyPlot.Annotations;
using OxyPlot.Series;
using SimHub.Plugins;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace User.ActiveShifter.Tests
{
    /// <summary>
    /// Drives DevicePlugin as the host does, with the test playing the shifter.
    /// </summary>
    public sealed class DevicePluginTests : IDisposable
    {
        /// <summary>
        /// The line fresh settings produce: disabled, not inverted and all six fractions at 1.
        /// </summary>
        private const string DefaultSettings = "SETTINGS,0,0,1,1,1,1,1,1";
        private readonly PluginManager _pluginManager = new PluginManager();
        private readonly ShifterEnd _shifter = new ShifterEnd();
        /// <summary>
        /// Stays null until Start and again after Stop, so Dispose ends only a plugin that is still
        /// running.
        /// </summary>
        private DevicePlugin _plugin;

        /// <summary>
        /// Deleting the saved settings here gives each test the defaults of DefaultSettings.
        /// </summary>
        public DevicePluginTests()
        {
            if (Directory.Exists("PluginsData"))
            {
                Directory.Delete("PluginsData", recursive: true);
            }
        }

        public void Dispose()
        {
            _plugin?.End(_pluginManager);
            _shifter.Dispose();
        }

        /// <summary>Starts the plugin as the host does and waits for the settings it sends on connecting.</summary>
        private DevicePlugin Start(string settingsSent = DefaultSettings)
        {
            _plugin = new DevicePlugin { PluginManager = _pluginManager };
            _plugin.Init(_pluginManager);
            // A null settingsSent expects that nothing arrives, and then waits only one second for
            // it.
            Assert.Equal(settingsSent, _shifter.Next(settingsSent == null ? 1000 : 5000));
            return _plugin;
        }

        private void Stop()
        {
            _plugin.End(_pluginManager);
            _plugin = null;
        }

        /// <summary>
        /// These numbers come back on the serial line as TELEMETRY,120.5,6000,6,gear,40,80.
        /// </summary>
        private static GameData Frame(string gear, bool running = true, bool inMenu = false, bool replay = false) => new GameData
        {
            GameRunning = running,
            GameInMenu = inMenu,
            GameReplay = replay,
            NewData = new StatusData { SpeedKmh = 120.5, Rpms = 6000, CarSettings_MaxGears = 6, Gear = gear, Clutch = 40, Throttle = 80 }
        };

        private LineSeries Series(string title) =>
            _plugin.TelemetryGraphModel.Series.OfType<LineSeries>().Single(series => series.Title == title);

        /// <summary>
        /// The chart holds exactly one line annotation, at the biting point fraction times 100: a
        /// ClutchBitingPoint of 250 gives 25.
        /// </summary>
        private double BitingPointLine => _plugin.TelemetryGraphModel.Annotations.OfType<LineAnnotation>().Single().Y;

        /// <summary>
        /// Polls every 5 ms for up to 5 s, then asserts the condition one last time.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(5);
            }
            Assert.True(condition());
        }

        /// <summary>Hands one frame to DataUpdate and waits for its chart point.</summary>
        private void Chart(GameData frame)
        {
            // The new point must have a larger X than the last one, which is how the chart's
            // reaction to this frame is told apart from the points already there.
            double last = Series("Gear").Points.Last().X;
            _plugin.DataUpdate(_pluginManager, ref frame);
            Eventually(() => Series("Gear").Points.Last().X > last);
        }

        [Fact]
        public void InitConnectsAndSendsTheLoadedSettings()
        {
            Start();

            // Before any frame, the default biting point of fraction 1 draws at 100, and each
            // series holds one point.
            Assert.Equal(100, BitingPointLine);
            Assert.Single(Series("Speed Kph").Points);
        }

        [Fact]
        public void OnlyActiveFramesReachTheShifterAndTheChart()
        {
            // Turning IsEnabled on sends the settings again.
            Start().Settings.IsEnabled = true;
            Assert.Equal("SETTINGS,1,0,1,1,1,1,1,1", _shifter.Next());

            var inMenu = Frame("3", inMenu: true);
            _plugin.DataUpdate(_pluginManager, ref inMenu);
            // A frame in the menu adds no point, even after 200 ms.
            Thread.Sleep(200);
            Assert.Single(Series("Gear").Points);

            // A replay with the game not running still counts as active and is charted and sent.
            Chart(Frame("3", running: false, replay: true));
            Assert.Equal("TELEMETRY,120.5,6000,6,3,40,80", _shifter.Next());
            Assert.All(_plugin.TelemetryGraphModel.Series.OfType<LineSeries>(), series => Assert.Equal(2, series.Points.Count));
            // The third series carries the clutch (40), not the throttle (80).
            Assert.Equal(new[] { 120.5, 6000, 40, 3 }, _plugin.TelemetryGraphModel.Series.OfType<LineSeries>().Select(series => series.Points.Last().Y));
        }

        [Fact]
        public void SettingsChangesReachTheShifterAndTheChart()
        {
            Start();

            _plugin.Settings.ClutchBitingPoint = 250;
            Assert.Equal("SETTINGS,0,0,0.25,1,1,1,1,1", _shifter.Next());
            Eventually(() => BitingPointLine == 25);

            // ShowGearPlot is not part of the SETTINGS line, yet changing it still sends that line
            // again, unchanged.
            _plugin.Settings.ShowGearPlot = false;
            Assert.Equal("SETTINGS,0,0,0.25,1,1,1,1,1", _shifter.Next());
            Eventually(() => !Series("Gear").IsVisible);
            Assert.True(Series("RPM").IsVisible);
        }

        [Fact]
        public void SettingsSavedAtEndComeBackAtTheNextStart()
        {
            Start();
            _plugin.Settings.ClutchBitingPoint = 400;
            _plugin.Settings.SpringStrength = 300;
            // The first line is from the biting point change, with the spring still at 1. The
            // second adds the spring at 0.3.
            Assert.NotNull(_shifter.Next());
            Assert.Equal("SETTINGS,0,0,0.4,1,1,1,1,0.3", _shifter.Next());
            Stop();

            // The new plugin sends the changed values on connecting, so End has saved them under
            // PluginsData.
            Start("SETTINGS,0,0,0.4,1,1,1,1,0.3");
            Assert.Equal(300, _plugin.Settings.SpringStrength);
            Assert.Equal(40, BitingPointLine);
        }

        [Fact]
        public void GearTextIsChartedAsItsNumber()
        {
            Start().Settings.IsEnabled = true;

            foreach (string gear in new[] { "R", "N", "5", null, "P" })
            {
                Chart(Frame(gear));
            }

            // The leading 0 is the chart's starting point. After it, R becomes -1, N becomes 0,
            // "5" becomes 5, and both null and "P" become 0.
            Assert.Equal(new double[] { 0, -1, 0, 5, 0, 0 }, Series("Gear").Points.Select(point => point.Y));
        }

        [Fact]
        public void ChartKeepsTheLast200Samples()
        {
            // With no answer to IDENTIFY the plugin finds no shifter, so Start expects no SETTINGS
            // line.
            _shifter.Answers = false;
            Start(settingsSent: null).Settings.IsEnabled = true;

            // Like the host's data thread, this one has no synchronisation context, and the frames
            // come in faster than their chart tasks finish, so the tasks overlap.
            SynchronizationContext.SetSynchronizationContext(null);
            for (int i = 0; i < 50000; i++)
            {
                var frame = Frame("2");
                _plugin.DataUpdate(_pluginManager, ref frame);
            }

            // Points are added by tasks running alongside this thread, so they are read under the
            // model's SyncRoot. The last X equals the number of frames handed in.
            Eventually(() => { lock (_plugin.TelemetryGraphModel.SyncRoot) return Series("Gear").Points.Last().X == 50000; });
            // After 50000 frames, each series holds only X 49801 through 50000.
            Assert.All(_plugin.TelemetryGraphModel.Series.OfType<LineSeries>(), series =>
                Assert.Equal(Enumerable.Range(49801, 200).Select(x => (double)x), series.Points.Select(point => point.X)));
        }

        [Fact]
        public void WithoutAShifterThePluginGoesOn()
        {
            _shifter.Answers = false;
            Start(settingsSent: null).Settings.IsEnabled = true;

            // A failing task, on a thread with no synchronisation context as the host's, must not
            // take the process down.
            SynchronizationContext.SetSynchronizationContext(null);
            // The exception thrown inside the delegate must not stop the next frame from being
            // charted.
            _plugin.DoWithoutWaiting(_ => throw new InvalidOperationException("lost"));
            Chart(Frame("4"));
            _plugin.Settings.SpringStrength = 500;

            // Without a connection, neither the frame nor the settings change writes anything.
            Assert.Null(_shifter.Next(1000));
        }
    }
}
