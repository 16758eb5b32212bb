/*
 * Runs a SimHub plugin for a shifter device: Init loads settings, connects the DeviceController in
 * the background and builds a rolling OxyPlot chart. Each DataUpdate tick copies game values into
 * a TelemetrySnapshot, sends it to the device when active and appends it to the chart. Settings
 * changes move the biting-point line, toggle series visibility and resend settings to the device.
 * End disconnects and saves settings. Init must run before DataUpdate, because the chart and its
 * series are created there; chart writes share the plot model's SyncRoot lock.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SimHub.Plugins;
using User.ActiveShifter.Properties;

namespace User.ActiveShifter
{
    [PluginDescription("A control panel for the TORROFEN H-Pattern Active Shifter")]
    [PluginAuthor("TORROFEN Race Sim Hardware")]
    [PluginName("TORROFEN H-Pattern Active Shifter")]
    public class DevicePlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Read from the "GeneralSettings" key in Init and saved under the same key in End; its
        /// PropertyChanged events drive OnSettingsChanged.
        /// </summary>
        public DeviceSettings Settings;

        public PluginManager PluginManager { get; set; }

        public ImageSource PictureIcon => this.ToIcon(Resources.MenuIcon);

        public string LeftMenuTitle => "TORROFEN H-Pattern Active Shifter";

        /// <summary>
        /// Null until SimHub asks for the settings control; each GetWPFSettingsControl call
        /// replaces it with a new instance.
        /// </summary>
        public DeviceControl DeviceControl;

        /// <summary>
        /// Created in Init and used from background tasks to connect, disconnect, and send settings
        /// and telemetry.
        /// </summary>
        public DeviceController DeviceController;

        /// <summary>
        /// The four series share one x index and are appended and trimmed together, so their point
        /// counts stay equal.
        /// </summary>
        private LineSeries _speedSeries;
        private LineSeries _revolutionsSeries;
        private LineSeries _clutchSeries;
        private LineSeries _gearSeries;

        /// <summary>
        /// Horizontal line on the clutch axis that marks the biting point as a percentage.
        /// </summary>
        private LineAnnotation _clutchBitingPointAnnotation;

        /// <summary>
        /// X value for the next sample; it is never reset, so x keeps growing while the window
        /// keeps only the latest points.
        /// </summary>
        private int _plotPointIndex = 0;
        /// <summary>
        /// MinValue makes the first RedrawGraph call always invalidate the plot.
        /// </summary>
        private DateTime _lastPlotRefresh = DateTime.MinValue;
        private static readonly TimeSpan PlotRefreshInterval = TimeSpan.FromMilliseconds(33); // ~30fps
        /// <summary>
        /// Upper bound on points per series; it is also used as each series' initial list capacity.
        /// </summary>
        private const int MaxPlotPoints = 200;

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            this.DeviceControl = new DeviceControl(this);
            return this.DeviceControl;
        }

        /// <summary>
        /// Order matters: the graph must exist before UpdateTelemetryGraphThresholds sets the
        /// annotation, and the final call seeds one zero sample at x = 0.
        /// </summary>
        public void Init(PluginManager pluginManager)
        {
            // This is required for SimHub to locate the assembly at runtime
            // since it will not be in the "path"
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // For example, a request for "OxyPlot, Version=..." becomes "OxyPlot.dll", looked
                // up in a "User.ActiveShifter" folder next to this plugin's assembly.
                string assemblyName = new System.Reflection.AssemblyName(args.Name).Name + ".dll";
                string pluginDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string assemblyPath = System.IO.Path.Combine(pluginDirectory, "User.ActiveShifter", assemblyName);

                if (System.IO.File.Exists(assemblyPath))
                {
                    return System.Reflection.Assembly.LoadFrom(assemblyPath);
                }

                // Returning null lets other handlers, or the normal load failure, deal with
                // assemblies that are not in that folder.
                return null;
            };

            SimHub.Logging.Current.Info("TORROFEN: Initialising...");

            // Load settings
            Settings = this.ReadCommonSettings("GeneralSettings", () => new DeviceSettings());
            // Subscribed after loading, so only later edits reach the handler.
            Settings.PropertyChanged += OnSettingsChanged;

            this.DeviceController = new DeviceController(this);
            // Connect runs on the thread pool so Init does not block; any exception is only
            // logged.
            this.DoWithoutWaiting(devicePlugin =>
            {
                devicePlugin.DeviceController.Connect();
            });

            this.InitialiseTelemetryGraph();
            this.UpdateTelemetryGraphThresholds(this.Settings);
            this.UpdateTelemetryGraph(0, 0, 0, 0);
        }

        /// <summary>
        /// The whole handler runs on a background task, and every property change resends settings
        /// to the device, including properties not checked here.
        /// </summary>
        private void OnSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.DoWithoutWaiting(devicePlugin =>
            {
                if (e.PropertyName == nameof(DeviceSettings.ClutchBitingPoint))
                {
                    this.UpdateTelemetryGraphThresholds(this.Settings);
                }

                if (e.PropertyName == nameof(DeviceSettings.ShowSpeedPlot) ||
                    e.PropertyName == nameof(DeviceSettings.ShowRpmPlot) ||
                    e.PropertyName == nameof(DeviceSettings.ShowClutchPlot) ||
                    e.PropertyName == nameof(DeviceSettings.ShowGearPlot))
                {
                    this.UpdateTelemetryGraphFilters();
                }

                devicePlugin.DeviceController.SendSettings();
            });
        }

        /// <summary>
        /// Copies one tick's values so background tasks never touch the ref GameData; fields are
        /// nullable because NewData may be null.
        /// </summary>
        public struct TelemetrySnapshot
        {
            public double? Speed;
            public double? Revolutions;
            public int? Gears;
            public string Gear;
            public double? Clutch;
            public bool IsActive;
        }

        /// <summary>
        /// IsActive requires the plugin to be enabled and either a running game outside the menus
        /// or a replay. Sending and plotting are queued as separate tasks, so they may run
        /// concurrently and in either order.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            var telemetrySnapshot = new TelemetrySnapshot()
            {
                Speed = data.NewData?.SpeedKmh,
                Revolutions = data.NewData?.Rpms,
                Gears = data.NewData?.CarSettings_MaxGears,
                Gear = data.NewData?.Gear,
                Clutch = data.NewData?.Clutch,
                IsActive = Settings.IsEnabled && ((data.GameRunning && !data.GameInMenu) || data.GameReplay),
            };
            
            this.DoWithoutWaiting(devicePlugin =>
            {
                if (telemetrySnapshot.IsActive)
                {
                    devicePlugin.DeviceController.SendTelemetry(telemetrySnapshot);
                }
            });
            this.DoWithoutWaiting(devicePlugin =>
            {
                if (telemetrySnapshot.IsActive)
                {
                    // Missing values are plotted as 0, and the gear string is mapped onto the gear
                    // axis.
                    this.UpdateTelemetryGraph(telemetrySnapshot.Speed ?? 0, telemetrySnapshot.Revolutions ?? 0, telemetrySnapshot.Clutch ?? 0, ConvertGearToInt(telemetrySnapshot.Gear));
                }
            });
        }

        /// <summary>
        /// Disconnects before saving the current settings.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            this.DeviceController.Disconnect();

            // Save all settings
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Because this is async void, callers cannot await it; a failure inside the task is caught
        /// here and only its message is logged at Info level.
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
        /// Maps "R" to -1 and "3" to 3; null, "N" and any text that does not parse all give 0.
        /// </summary>
        private static int ConvertGearToInt(string gear)
        {
            if (gear == null)
            {
                return 0;
            }

            if (gear == "R")
            {
                return -1;
            }

            if (gear == "N")
            {
                return 0;
            }

            int result;
            if (int.TryParse(gear, out result))
            {
                return result;
            }

            return 0;
        }
        /// <summary>
        /// For example, ClampTo(120, 0, 100) returns 100 and ClampTo(-5, 0, 100) returns 0; values
        /// inside the range come back unchanged.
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
            return value;
        }

        /// <summary>
        /// Gets or sets the plot model.
        /// </summary>
        /// <value>
        /// The plot model.
        /// </value>
        public PlotModel TelemetryGraphModel { get; private set; }

        /// <summary>
        /// Builds one plot with four keyed y axes (S, R, G, C) and a hidden x axis; each series and
        /// the annotation attach to an axis by its key. Panning and zooming are disabled on every
        /// axis.
        /// </summary>
        private void InitialiseTelemetryGraph()
        {
            var rpmColor = OxyColor.Parse("#119eda");
            var clutchColor = OxyColor.Parse("#e04c2c");
            var speedColor = OxyColor.Parse("#007336");
            var gearColor = OxyColor.Parse("#fdb53a");
            var axisTextColor = OxyColor.Parse("#333333");
            var axisGridColor = OxyColor.Parse("#CCCCCC");

            this.TelemetryGraphModel = new PlotModel
            {
                Title = " ",
                TextColor = axisTextColor,
                PlotAreaBorderColor = OxyColors.Transparent,
                Background = OxyColors.White,
                PlotType = PlotType.XY,
                Padding = new OxyThickness(10, 10, 10, 40),
                IsLegendVisible = false,
            };

            this.TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                Key = "S",
                Title = "Speed (km/h)",
                TitleColor = speedColor,
                TextColor = speedColor,
                MajorGridlineStyle = LineStyle.None,
                TicklineColor = speedColor,
                Minimum = 0,
                Maximum = 300,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // PositionTier stacks the right-hand axes outward: speed at tier 0, RPM at 1 and gear
            // at 2.
            this.TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                PositionTier = 1,
                Key = "R",
                Title = "RPM",
                TitleColor = rpmColor,
                TextColor = rpmColor,
                MajorGridlineStyle = LineStyle.None,
                TicklineColor = rpmColor,
                Minimum = 0,
                Maximum = 20000,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // The range starts at -1 so reverse, as returned by ConvertGearToInt, stays on the
            // scale.
            this.TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                PositionTier = 2,
                Key = "G",
                Title = "Gear",
                TitleColor = gearColor,
                TextColor = gearColor,
                MajorGridlineStyle = LineStyle.None,
                TicklineColor = gearColor,
                Minimum = -1,
                Maximum = 8,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // The clutch series and the biting-point line both use this 0–100 axis.
            this.TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "C",
                Title = "Clutch %",
                TitleColor = clutchColor,
                TextColor = clutchColor,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = axisGridColor,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineColor = axisGridColor,
                TicklineColor = clutchColor,
                Minimum = 0,
                Maximum = 100,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            this.TelemetryGraphModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            this._speedSeries = AddTelemetryLine("Speed Kph", speedColor, "S");
            this._revolutionsSeries = AddTelemetryLine("RPM", rpmColor, "R");
            this._clutchSeries = AddTelemetryLine("Clutch %", clutchColor, "C");
            this._clutchBitingPointAnnotation = AddThresholdLine(clutchColor, "C");
            this._gearSeries = AddTelemetryLine("Gear", gearColor, "G");
        }

        /// <summary>
        /// Throttles redraws to one per PlotRefreshInterval. Points added in between still show up
        /// at the next redraw: calls at 0, 16 and 33 ms redraw only at 0 and 33 ms.
        /// </summary>
        private void RedrawGraph()
        {
            var now = DateTime.UtcNow;
            if (now - _lastPlotRefresh >= PlotRefreshInterval)
            {
                TelemetryGraphModel.InvalidatePlot(true);
                _lastPlotRefresh = now;
            }
        }

        private void UpdateTelemetryGraph(double speed, double revolutions, double clutch, int gear)
        {
            // Uses the plot model's own lock object so that adding and removing points does not
            // overlap with other code that locks the model.
            lock (this.TelemetryGraphModel.SyncRoot)
            {
                // Post-increment, so the first sample gets x = 0 and the next gets x = 1.
                double x = _plotPointIndex++;

                this._speedSeries.Points.Add(new DataPoint(x, speed));
                this._revolutionsSeries.Points.Add(new DataPoint(x, revolutions));
                this._clutchSeries.Points.Add(new DataPoint(x, clutch));
                this._gearSeries.Points.Add(new DataPoint(x, gear));

                // Checking one series is enough because all four always change together; the 201st
                // sample drops the oldest from each, leaving 200.
                if (this._speedSeries.Points.Count > MaxPlotPoints)
                {
                    this._speedSeries.Points.RemoveAt(0);
                    this._revolutionsSeries.Points.RemoveAt(0);
                    this._clutchSeries.Points.RemoveAt(0);
                    this._gearSeries.Points.RemoveAt(0);
                }

                RedrawGraph();
            }
        }

        /// <summary>
        /// Updates the telemetry graph thresholds.
        /// </summary>
        /// <param name="settings">The settings.</param>
        private void UpdateTelemetryGraphThresholds(DeviceSettings settings)
        {
            // For example, a fraction of 0.35 puts the line at 35 on the clutch axis.
            this._clutchBitingPointAnnotation.Y = settings.ClutchBitingPointFraction * 100;

            // Forces an update regardless of the throttle; RedrawGraph may then invalidate again
            // if the interval has passed.
            this.TelemetryGraphModel.InvalidatePlot(true);
            RedrawGraph();
        }

        /// <summary>
        /// Updates the telemetry graph filters.
        /// </summary>
        private void UpdateTelemetryGraphFilters()
        {
            // The null checks cover calls made before InitialiseTelemetryGraph has created the
            // series.
            if (this._speedSeries != null)
            {
                this._speedSeries.IsVisible = this.Settings.ShowSpeedPlot;
            }
            if (this._revolutionsSeries != null)
            {
                this._revolutionsSeries.IsVisible = this.Settings.ShowRpmPlot;
            }
            if (this._clutchSeries != null)
            {
                this._clutchSeries.IsVisible = this.Settings.ShowClutchPlot;
            }
            if (this._gearSeries != null)
            {
                this._gearSeries.IsVisible = this.Settings.ShowGearPlot;
            }

            this.TelemetryGraphModel.InvalidatePlot(true);
            RedrawGraph();
        }

        /// <summary>
        /// Adds a threshold line.
        /// </summary>
        /// <param name="color">The color.</param>
        private LineAnnotation AddThresholdLine(OxyColor color, string yAxisKey)
        {
            // Y starts at 0 until UpdateTelemetryGraphThresholds applies the stored biting point.
            var thresholdLine = new LineAnnotation { Type = LineAnnotationType.Horizontal, Color = color, StrokeThickness = 2, LineStyle = LineStyle.LongDash, Y = 0, YAxisKey = yAxisKey };
            this.TelemetryGraphModel.Annotations.Add(thresholdLine);
            return thresholdLine;
        }

        /// <summary>
        /// Adds a telemetry line.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="color">The color.</param>
        private LineSeries AddTelemetryLine(string title, OxyColor color, string axisKey)
        {
            var newSeries = new LineSeries { Title = title, Color = color, StrokeThickness = 1, YAxisKey = axisKey };
            // Presizing to the cap avoids regrowing the list while the window fills.
            newSeries.Points.Capacity = MaxPlotPoints;
            this.TelemetryGraphModel.Series.Add(newSeries);
            return newSeries;
        }
    }
}
