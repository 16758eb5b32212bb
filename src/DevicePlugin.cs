/*
 * Connects the dashboard host to the shifter. Init loads the saved settings, starts a background
 * connection through DeviceController and builds the chart model. Each DataUpdate turns the
 * current game frame into a TelemetrySnapshot; while the plugin is active, that snapshot is sent
 * to the device and added to the chart on thread-pool tasks. Settings changes arrive through
 * PropertyChanged and are pushed to the device, and they also move the biting-point line or toggle
 * series visibility when relevant. End disconnects and saves. The chart keeps four aligned rolling
 * series of at most MaxPlotPoints samples and redraws at most once per PlotRefreshInterval.
 */
using GameReaderCommon;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SimHub.Plugins;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace User.ActiveShifter
{
    /// <summary>
    /// The host drives the plugin through these interfaces: IPlugin supplies Init and End,
    /// IDataPlugin supplies the repeated DataUpdate calls, and IWPFSettingsV2 supplies the settings
    /// panel, icon and menu title.
    /// </summary>
    [PluginDescription("A control panel for the TORROFEN H-Pattern Active Shifter"), PluginAuthor("TORROFEN Race Sim Hardware"), PluginName("TORROFEN H-Pattern Active Shifter")]
    public class DevicePlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Instance of the current plugin manager
        /// </summary>
        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// Gets the left menu icon. Icon must be 24x24 and compatible with black and white display.
        /// </summary>
        public System.Windows.Media.ImageSource PictureIcon => this.ToIcon(Properties.Resources.MenuIcon);

        /// <summary>
        /// A title of plugin that will be displayed in Settings - Plugins section and in Spouts settings.
        /// </summary>
        public string LeftMenuTitle => "TORROFEN H-Pattern Active Shifter";

        /// <summary>
        /// Loaded in Init and saved in End under the same "GeneralSettings" key; OnSettingsChanged
        /// and DataUpdate both read it, so it must be set before the first DataUpdate.
        /// </summary>
        public DeviceSettings Settings;

        /// <summary>
        /// Replaced every time the host asks for the settings control.
        /// </summary>
        public DeviceControl DeviceControl;
        /// <summary>
        /// Created once in Init and then used from thread-pool tasks started by DoWithoutWaiting.
        /// </summary>
        public DeviceController DeviceController;

        // Returns the settings control, return null if no settings control is required
        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            // A new control is built on every call, and it replaces the previous reference held in
            // DeviceControl.
            this.DeviceControl = new DeviceControl(this);
            return this.DeviceControl;
        }

        public void Init(PluginManager pluginManager)
        {
            // Resolve dependent assemblies from the plugin's own folder
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // Only the simple name is kept, so a request for any version of an assembly maps
                // to the single file of that name in the subfolder, e.g. a request for OxyPlot
                // becomes OxyPlot.dll.
                string assemblyName = new AssemblyName(args.Name).Name + ".dll";
                string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Looks in a "User.ActiveShifter" folder inside the folder that holds this
                // plugin's own assembly.
                string assemblyPath = Path.Combine(pluginDirectory, "User.ActiveShifter", assemblyName);

                if (File.Exists(assemblyPath))
                {
                    return Assembly.LoadFrom(assemblyPath);
                }

                // Returning null leaves the request unresolved by this handler.
                return null;
            };

            SimHub.Logging.Current.Info("TORROFEN: Initialising...");

            // Load settings
            Settings = this.ReadCommonSettings("GeneralSettings", () => new DeviceSettings());
            // React to any settings change
            Settings.PropertyChanged += OnSettingsChanged;

            // Connect to the device
            DeviceController = new DeviceController(this);
            // Init returns without waiting for the connection, so the chart setup below and early
            // DataUpdate calls can run before the device is connected.
            DoWithoutWaiting(devicePlugin =>
            {
                devicePlugin.DeviceController.Connect();
            });

            // Create the TelemetryGraphModel
            InitialiseTelemetryGraph();
            // The graph must already exist here, because this call writes to the annotation that
            // InitialiseTelemetryGraph creates. It sets the biting-point line from the loaded
            // settings, and the zero sample gives the chart its first point at x = 0.
            UpdateTelemetryGraphThresholds(Settings);
            UpdateTelemetryGraph(0, 0, 0, 0);
        }

        /// <summary>
        /// Updates the graph when relevant settings change and pushes the settings to the device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs off the thread that raised the event. Every property change ends in a
            // SendSettings call, including changes that only affect the chart.
            DoWithoutWaiting(devicePlugin =>
            {
                // These strings are compared with the names SetField passes in through
                // CallerMemberName, so renaming a DeviceSettings property stops its branch from
                // matching.
                if (e.PropertyName == "ClutchBitingPoint")
                {
                    UpdateTelemetryGraphThresholds(Settings);
                }

                if (e.PropertyName == "ShowSpeedPlot"
                    || e.PropertyName == "ShowRpmPlot"
                    || e.PropertyName == "ShowClutchPlot"
                    || e.PropertyName == "ShowGearPlot")
                {
                    UpdateTelemetryGraphFilters();
                }

                // Send settings to the device
                devicePlugin.DeviceController.SendSettings();
            });
        }

        /// <summary>
        /// NewData can be null, so every field is read with ?. and stays nullable in the snapshot.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Send the following telemetry data to the device
            var newData = new TelemetrySnapshot
            {
                Speed = data.NewData?.SpeedKmh,
                Revolutions = data.NewData?.Rpms,
                Gears = data.NewData?.CarSettings_MaxGears,
                Gear = data.NewData?.Gear,
                Clutch = data.NewData?.Clutch,
                Throttle = data.NewData?.Throttle,
                IsActive = Settings.IsEnabled && ((data.GameRunning && !data.GameInMenu) || data.GameReplay)
            };
            // IsActive needs the plugin enabled and either live driving outside the menus or a
            // replay. When it is false, nothing is sent and the chart stops advancing, keeping its
            // last window. Sending and charting run as two separate tasks, so neither waits for
            // the other.
            DoWithoutWaiting(devicePlugin =>
            {
                if (newData.IsActive)
                {
                    devicePlugin.DeviceController.SendTelemetry(newData);
                }
            });

            DoWithoutWaiting(devicePlugin =>
            {
                if (newData.IsActive)
                {
                    // Missing values are charted as zero, and the gear text becomes a number on
                    // the gear axis. Gears and Throttle go only to the device and are never
                    // charted.
                    UpdateTelemetryGraph(
                        newData.Speed ?? 0.0,
                        newData.Revolutions ?? 0.0,
                        newData.Clutch ?? 0.0,
                        ConvertGearToInt(newData.Gear));
                }
            });
        }

        /// <summary>
        /// Both steps run synchronously on the host's call, unlike the task-based work elsewhere in
        /// the plugin.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            // Disconnect from the device
            this.DeviceController.Disconnect();

            // Save settings
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// The caller returns once the task is queued. Each action receives this plugin as its
        /// argument. An action that fails is logged, as nothing waits for it.
        /// </summary>
        public async void DoWithoutWaiting(Action<DevicePlugin> taskToPerform)
        {
            try
            {
                await Task.Run(() => taskToPerform(this));
            }
            catch (Exception exception)
            {
                SimHub.Logging.Current.Info($"TORROFEN: {exception.Message}");
            }
        }

        /// <summary>
        /// Maps the game's gear text onto the gear axis: "R" gives -1; "N", null and any
        /// unparseable text give 0; digits give their value, so "3" gives 3.
        /// </summary>
        private static int ConvertGearToInt(string gear)
        {
            if (gear == null)
            {
                return 0;
            }
            else if (gear == "R")
            {
                return -1;
            }
            else if (gear == "N")
            {
                return 0;
            }
            else if (Int32.TryParse(gear, out int gearAsInt))
            {
                return gearAsInt;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Bounds value to [min, max]; e.g. 350 with limits 0 and 300 gives 300.
        /// </summary>
        private static double ClampTo(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            else if (value > max)
            {
                return max;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Shared with the settings view through DeviceViewModel. The series and annotation fields
        /// below point into its Series and Annotations collections.
        /// </summary>
        public PlotModel TelemetryGraphModel { get; private set; }

        /// <summary>
        /// X coordinate for the next sample. It only increases, so the window slides right instead
        /// of restarting at zero.
        /// </summary>
        private int _plotPointIndex = 0;
        /// <summary>
        /// Minimum gap between redraws, about 30 per second. Samples added in between still appear
        /// at the next redraw.
        /// </summary>
        private static readonly TimeSpan PlotRefreshInterval = TimeSpan.FromMilliseconds(33.0);
        /// <summary>
        /// MinValue makes the first RedrawGraph call always redraw.
        /// </summary>
        private DateTime _lastPlotRefresh = DateTime.MinValue;

        private LineSeries _speedSeries;
        private LineSeries _revolutionsSeries;
        private LineSeries _clutchSeries;
        private LineSeries _gearSeries;
        private LineAnnotation _clutchBitingPointAnnotation;

        /// <summary>
        /// Each series keeps at most this many samples, and the oldest is dropped as new ones
        /// arrive.
        /// </summary>
        private const int MaxPlotPoints = 200;

        /// <summary>
        /// Each axis has a Key that the series and threshold line reference through YAxisKey, so
        /// changing a key means changing the matching argument in the calls at the end.
        /// </summary>
        private void InitialiseTelemetryGraph()
        {
            OxyColor revolutionsColour = OxyColor.Parse("#119eda");
            OxyColor clutchColour = OxyColor.Parse("#e04c2c");
            OxyColor speedColour = OxyColor.Parse("#007336");
            OxyColor gearColour = OxyColor.Parse("#fdb53a");
            OxyColor axisLabelColour = OxyColor.Parse("#333333");
            OxyColor gridLineColour = OxyColor.Parse("#CCCCCC");
            TelemetryGraphModel = new PlotModel
            {
                Title = " ",
                TextColor = axisLabelColour,
                PlotAreaBorderColor = OxyColors.Transparent,
                Background = OxyColors.White,
                PlotType = PlotType.XY,
                Padding = new OxyThickness(10, 10, 10, 40),
                IsLegendVisible = false
            };

            TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                Key = "S",
                Title = "Speed (km/h)",
                TitleColor = speedColour,
                TextColor = speedColour,
                MajorGridlineStyle = LineStyle.None,
                TicklineColor = speedColour,
                Minimum = 0,
                Maximum = 300,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // PositionTier places this axis beside the speed axis on the right instead of on top
            // of it; the gear axis sits in tier 2.
            TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                PositionTier = 1,
                Key = "R",
                Title = "RPM",
                TitleColor = revolutionsColour,
                TextColor = revolutionsColour,
                MajorGridlineStyle = LineStyle.None,
                TicklineColor = revolutionsColour,
                Minimum = 0,
                Maximum = 20000,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // The range of -1 to 8 covers ConvertGearToInt's results, where -1 is reverse and 0 is
            // neutral.
            TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                PositionTier = 2,
                Key = "G",
                Title = "Gear",
                TitleColor = gearColour,
                TextColor = gearColour,
                MajorGridlineStyle = LineStyle.None,
                TicklineColor = gearColour,
                Minimum = -1,
                Maximum = 8,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // This 0 to 100 scale is also the scale of the biting-point line, which
            // UpdateTelemetryGraphThresholds sets as a percentage.
            TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "C",
                Title = "Clutch %",
                TitleColor = clutchColour,
                TextColor = clutchColour,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = gridLineColour,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineColor = gridLineColour,
                TicklineColor = clutchColour,
                Minimum = 0,
                Maximum = 100,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // Hidden horizontal axis. X is the sample index, not time, so the time span shown
            // depends on how often active samples arrive.
            TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // Series are drawn in the order they are added, and each is tied to the axis whose key
            // is passed.
            _speedSeries = AddTelemetryLine("Speed Kph", speedColour, "S");
            _revolutionsSeries = AddTelemetryLine("RPM", revolutionsColour, "R");
            _clutchSeries = AddTelemetryLine("Clutch %", clutchColour, "C");
            _clutchBitingPointAnnotation = AddThresholdLine(clutchColour, "C");
            _gearSeries = AddTelemetryLine("Gear", gearColour, "G");
        }

        /// <summary>
        /// Skips the redraw when less than PlotRefreshInterval has passed since the last one. Data
        /// already added stays in the series and shows at the next redraw that passes the check.
        /// </summary>
        private void RedrawGraph()
        {
            var currentPlotRefresh = DateTime.UtcNow;
            if ((currentPlotRefresh - _lastPlotRefresh) >= PlotRefreshInterval)
            {
                TelemetryGraphModel.InvalidatePlot(updateData: true);
                _lastPlotRefresh = currentPlotRefresh;
            }
        }

        /// <summary>
        /// All four series get a point at the same x and lose their oldest point together, so their
        /// counts stay equal and checking _speedSeries alone is enough. Example: the 201st sample,
        /// at x = 200, pushes out the points at x = 0 and leaves x = 1..200.
        /// </summary>
        private void UpdateTelemetryGraph(double speed, double revolutions, double clutch, int gear)
        {
            // The tasks of overlapping frames and the view's rendering take turns on the model.
            lock (TelemetryGraphModel.SyncRoot)
            {
                double plotPointIndex = _plotPointIndex++;
                _speedSeries.Points.Add(new DataPoint(plotPointIndex, speed));
                _revolutionsSeries.Points.Add(new DataPoint(plotPointIndex, revolutions));
                _clutchSeries.Points.Add(new DataPoint(plotPointIndex, clutch));
                _gearSeries.Points.Add(new DataPoint(plotPointIndex, gear));

                if (_speedSeries.Points.Count > MaxPlotPoints)
                {
                    _speedSeries.Points.RemoveAt(0);
                    _revolutionsSeries.Points.RemoveAt(0);
                    _clutchSeries.Points.RemoveAt(0);
                    _gearSeries.Points.RemoveAt(0);
                }

                RedrawGraph();
            }
        }

        private void UpdateTelemetryGraphThresholds(DeviceSettings settings)
        {
            // Converts the stored 0-1000 value into a clutch percentage: a ClutchBitingPoint of
            // 250 gives a fraction of 0.25 and a line at 25, and the default of 1000 puts the line
            // at 100.
            _clutchBitingPointAnnotation.Y = settings.ClutchBitingPointFraction * 100.0;
            TelemetryGraphModel.InvalidatePlot(updateData: true);
            RedrawGraph();
        }

        private void UpdateTelemetryGraphFilters()
        {
            // Each series follows its Show flag in Settings. Hidden series keep receiving points,
            // so they come back with current data.
            if (_speedSeries != null)
            {
                _speedSeries.IsVisible = Settings.ShowSpeedPlot;
            }

            if (_revolutionsSeries != null)
            {
                _revolutionsSeries.IsVisible = Settings.ShowRpmPlot;
            }

            if (_clutchSeries != null)
            {
                _clutchSeries.IsVisible = Settings.ShowClutchPlot;
            }

            if (_gearSeries != null)
            {
                _gearSeries.IsVisible = Settings.ShowGearPlot;
            }

            TelemetryGraphModel.InvalidatePlot(updateData: true);
            RedrawGraph();
        }

        /// <summary>
        /// Creates a dashed horizontal line at Y = 0 on the given axis;
        /// UpdateTelemetryGraphThresholds moves it afterwards.
        /// </summary>
        private LineAnnotation AddThresholdLine(OxyColor color, string yAxisKey)
        {
            var lineAnnotation = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Color = color,
                StrokeThickness = 2,
                LineStyle = LineStyle.LongDash,
                Y = 0,
                YAxisKey = yAxisKey
            };

            TelemetryGraphModel.Annotations.Add(lineAnnotation);

            return lineAnnotation;
        }

        private LineSeries AddTelemetryLine(string title, OxyColor color, string axisKey)
        {
            var lineSeries = new LineSeries
            {
                Title = title,
                Color = color,
                StrokeThickness = 1,
                YAxisKey = axisKey
            };

            // Pre-sizes the point list for the rolling window.
            lineSeries.Points.Capacity = MaxPlotPoints;
            TelemetryGraphModel.Series.Add(lineSeries);

            return lineSeries;
        }

        /// <summary>
        /// One frame's values, taken on the host's call before being handed to background tasks.
        /// The nullable fields stay null when the game supplied no data.
        /// </summary>
        public struct TelemetrySnapshot
        {
            public double? Speed;
            public double? Revolutions;
            public int? Gears;
            public string Gear;
            public double? Clutch;
            public double? Throttle;
            public bool IsActive;
        }
    }
}
