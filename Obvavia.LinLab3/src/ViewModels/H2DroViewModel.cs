/*
 * Shows live readings from a heater device, keeps a history of bath and heater temperatures for
 * export, and drives a chart of the recent minutes with the target temperature drawn as a dashed
 * line. Device events feed Device_NewVolatileData, which works only while the view is selected. It
 * updates the readouts, appends to the history and the two graph lists, and recomputes the axis
 * separators. Changes to the graph lists, the target section and the separators happen inside
 * lock(Sync). Commands toggle the heater, export the history to CSV through a save-file picker,
 * refresh the target entry and open the settings window.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CsvHelper;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Material.Styles;
using ReactiveUI;
using Obvavia.Heater2;
using Obvavia.LinLab3.Util;
using Serilog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;

namespace Obvavia.LinLab3.ViewModels
{
    public partial class H2DroViewModel : SelectableViewModelBase
    {
        private readonly Heater2Device _Device;
        private bool _Selected;
        private bool _LostConnection;
        private double _BathTemperature;
        private double _HeaterTemperature;
        private double _TargetTemperature;
        private bool _HeaterEnabled;
        private double _HeaterCurrent;
        private bool _TargetTemperatureOpened;

        /// <summary>
        /// Export history; points go through AddIfTimeHasElapsed with an interval argument of 1000,
        /// and the oldest point is dropped once it holds more than 720000.
        /// </summary>
        private List<H2HistoryPoint> _History;
        private readonly DateTimeAxis _XAxis;
        private List<DateTimePoint> _GraphPoints;
        private List<DateTimePoint> _HeaterGraphPoints;
        /// <summary>
        /// Single-element array; SetTargetTemperatureSection replaces slot 0 rather than the array.
        /// </summary>
        private RectangularSection[] _Sections;
        /// <summary>
        /// Chart window length; each graph list is capped at _ChartMinutes * 60 points, 600 for the
        /// default of 10.
        /// </summary>
        private byte _ChartMinutes;

        /// <summary>
        /// Builds the history, the chart (bath and heater lines over the last ten minutes, with the
        /// target as a section) and the commands; the view creates one with no device.
        /// </summary>
        public H2DroViewModel()
        {
            _History = new List<H2HistoryPoint>();
            _GraphPoints = new List<DateTimePoint>();
            _HeaterGraphPoints = new List<DateTimePoint>();
            _ChartMinutes = 10;
            _Sections = new RectangularSection[1];
            // Must run after _Sections is allocated because it writes slot 0; TargetTemperature is
            // still 0 here, so the line starts at 0 °C until a sample arrives.
            SetTargetTemperatureSection();
            Sync = new object();

            // The series hold the same list instances as _GraphPoints and _HeaterGraphPoints, so
            // additions and removals in the event handler reach the chart without reassigning
            // Values.
            Series = new ObservableCollection<ISeries>
            {
                new LineSeries<DateTimePoint> { Name = "Bath", Values = _GraphPoints, GeometrySize = 0, Fill = null },
                new LineSeries<DateTimePoint> { Name = "Heater", Values = _HeaterGraphPoints, GeometrySize = 0, Fill = null },
            };
            // One-minute step with labels relative to now from Formatter; GetSeparators later
            // supplies the actual tick positions.
            _XAxis = new DateTimeAxis(TimeSpan.FromMinutes(1), Formatter);
            XAxes = new Axis[] { _XAxis };
            YAxes = new Axis[] { new Axis { Labeler = value => $"{value:0.0}°C" } };

            HeaterToggleCommand = ReactiveCommand.Create(HeaterToggleCommandMethod);
            ExportCommand = ReactiveCommand.Create<UserControl>(ExportCommandMethod);
            TargetTemperatureOpenedCommand = ReactiveCommand.Create(TargetTemperatureOpenedCommandMethod);
            SettingsCommand = ReactiveCommand.Create(SettingsCommandMethod);
        }

        /// <summary>
        /// Events are subscribed only for a non-null device; without one, no live data arrives and
        /// the commands only log.
        /// </summary>
        public H2DroViewModel(Heater2Device device): this()
        {
            _Device = device;

            if (_Device != null)
            {
                _Device.NewVolatileData += Device_NewVolatileData;
                _Device.SettingChanged += Device_SettingChanged;
                _Device.ConnectionStateChanged += Device_ConnectionStateChanged;
            }
        }

        public Heater2Device Device => _Device;

        public override bool Selected
        {
            get => _Selected;
            set => this.RaiseAndSetIfChanged(ref _Selected, value);
        }

        public override int DefaultPriority => 17;

        /// <summary>
        /// Sort key falls back to the connection name when the device has no UID, and is empty
        /// without a device.
        /// </summary>
        public override string FallbackOrderString
        {
            get
            {
                if (_Device == null)
                    return "";

                return _Device.UID ?? _Device.ConnectionName;
            }
        }

        public bool LostConnection => _LostConnection;

        public double BathTemperature => _BathTemperature;

        public double HeaterTemperature => _HeaterTemperature;

        public double TargetTemperature => _TargetTemperature;

        /// <summary>
        /// Text entry for the target: the getter formats the last reported target, and the setter
        /// parses with the current culture and writes straight to the device. Non-numeric text
        /// throws the DataValidationHelper exception so the binding can show an error.
        /// _TargetTemperature is not changed here; it follows the next volatile sample.
        /// </summary>
        public string SetTargetTemperature
        {
            get
            {
                if (_Device == null)
                    return "0";

                return _TargetTemperature.ToString();
            }
            set
            {
                if (_Device != null)
                {
                    if (double.TryParse(value, out double result))
                        _Device.TargetTemperature = result;
                    else
                        throw DataValidationHelper.NotANumber();
                }
            }
        }

        public bool HeaterEnabled => _HeaterEnabled;

        public double HeaterCurrent => _HeaterCurrent;

        public bool TargetTemperatureOpened
        {
            get => _TargetTemperatureOpened;
            set => this.RaiseAndSetIfChanged(ref _TargetTemperatureOpened, value);
        }

        public static FilePickerFileType Csv { get; } = new("Comma-separated values")
        {
            Patterns = new[] { "*.csv" },
        };

        public object Sync { get; }

        public ObservableCollection<ISeries> Series { get; set; }

        public RectangularSection[] Sections => _Sections;

        public Axis[] XAxes { get; set; }

        public Axis[] YAxes { get; set; }

        private void Device_ConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            // LostConnection is simply the inverse of the reported connection state.
            _LostConnection = !e.Connected;
            this.RaisePropertyChanged(nameof(LostConnection));
        }

        private void Device_NewVolatileData(object sender, H2VolatileInfoEventArgs e)
        {
            // Samples arriving while unselected are dropped entirely, so the history and chart
            // have gaps for that time.
            if (Selected)
            {
                H2VolatileInfo volatileInfo = e.VolatileInfo;

                _BathTemperature = volatileInfo.BathTemperature;
                _HeaterTemperature = volatileInfo.HeaterTemperature;
                _HeaterEnabled = volatileInfo.HeaterEnabled;
                // Output current is scaled by 1/1000, e.g. 1500 becomes 1.5.
                _HeaterCurrent = volatileInfo.HeaterOutputCurrent / 1000d;

                _History.AddIfTimeHasElapsed(new H2HistoryPoint(volatileInfo.BathTemperature, volatileInfo.HeaterTemperature), 1000);

                // Removes one point per sample, which keeps the cap as long as each sample adds at
                // most one point.
                if (_History.Count > 720000)
                {
                    _History.RemoveAt(0);
                }

                lock (Sync)
                {
                    _GraphPoints.AddIfTimeHasElapsed(new DateTimePoint(DateTime.Now, volatileInfo.BathTemperature), 1000);

                    // With the default 10 minutes, a 601st point drops the oldest, keeping the
                    // window at 600 points.
                    if (_GraphPoints.Count > _ChartMinutes * 60)
                        _GraphPoints.RemoveAt(0);

                    _HeaterGraphPoints.AddIfTimeHasElapsed(new DateTimePoint(DateTime.Now, volatileInfo.HeaterTemperature), 1000);

                    if (_HeaterGraphPoints.Count > _ChartMinutes * 60)
                        _HeaterGraphPoints.RemoveAt(0);

                    // The section is rebuilt only when the reported target differs, so a new paint
                    // and a Sections notification are not created on every sample.
                    if (_TargetTemperature != volatileInfo.TargetTemperature)
                    {
                        _TargetTemperature = volatileInfo.TargetTemperature;

                        SetTargetTemperatureSection();
                    }

                    // Recomputed on every sample because the separators are anchored to
                    // DateTime.Now and would drift otherwise.
                    _XAxis.CustomSeparators = GetSeparators();
                }

                this.RaisePropertyChanged(nameof(BathTemperature));
                this.RaisePropertyChanged(nameof(HeaterTemperature));
                this.RaisePropertyChanged(nameof(HeaterEnabled));
                this.RaisePropertyChanged(nameof(HeaterCurrent));
                this.RaisePropertyChanged(nameof(TargetTemperature));
            }
        }

        private void Device_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only a "Type" change is forwarded, under the literal property name "Type"; every
            // other setting is ignored.
            if (e.Setting.Equals("Type"))
                this.RaisePropertyChanged("Type");
        }

        #region Commands
        public ReactiveCommand<Unit, Unit> HeaterToggleCommand { get; }

        public ReactiveCommand<UserControl, Unit> ExportCommand { get; }

        public ReactiveCommand<Unit, Unit> TargetTemperatureOpenedCommand { get; }

        public ReactiveCommand<Unit, Unit> SettingsCommand { get; }

        private void HeaterToggleCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("H2 DRO VM - Heater Toggle Command (Device {Device})", _Device.ConnectionName);

                // The local field is set to the toggled value at once so the UI updates before the
                // next sample, which then overwrites it with the state the device reports.
                bool enabled = _Device.HeaterEnabled;
                _Device.HeaterEnabled = !enabled;
                _HeaterEnabled = !enabled;

                this.RaisePropertyChanged(nameof(HeaterEnabled));
            }
            else
            {
                Log.Information("H2 DRO VM - Stop Command NULL");
            }
        }

        /// <summary>
        /// Does nothing when the history is empty. The picker comes from the control's top level,
        /// and a cancelled picker yields a null file, so nothing is written. The log line is
        /// written whatever the picker outcome.
        /// </summary>
        private async void ExportCommandMethod(UserControl userControl)
        {
            if (_History.Count > 0)
            {
                TopLevel topLevel = TopLevel.GetTopLevel(userControl);

                if (topLevel != null)
                {
                    IStorageProvider storage = topLevel.StorageProvider;

                    IStorageFile file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = DynamicResource.GetString("H2DRO_ExportTitle"),
                        DefaultExtension = "csv",
                        FileTypeChoices = new[] { Csv },
                        SuggestedFileName = $"Obvavia_Heater_History_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}",
                        ShowOverwritePrompt = true,
                    });

                    if (file != null)
                    {
                        // Invariant culture keeps decimal points regardless of the user's locale;
                        // WriteRecords emits a header from H2HistoryPoint's members followed by
                        // one row per point.
                        await using (Stream stream = await file.OpenWriteAsync())
                        using (StreamWriter streamWriter = new(stream))
                        using (CsvWriter csvWriter = new(streamWriter, CultureInfo.InvariantCulture, false))
                        {
                            csvWriter.WriteRecords(_History);
                        }
                    }
                }

                if (_Device != null)
                {
                    Log.Information("H2 DRO VM - Export Command (Device {Device})", _Device.ConnectionName);
                }
                else
                {
                    Log.Information("H2 DRO VM - Export Command NULL");
                }
            }
        }

        /// <summary>
        /// Raising SetTargetTemperature when the editor opens makes the entry re-read the current
        /// target instead of showing stale text.
        /// </summary>
        private void TargetTemperatureOpenedCommandMethod()
        {
            if (_Device != null)
                this.RaisePropertyChanged(nameof(SetTargetTemperature));
        }

        /// <summary>
        /// Yi equals Yj, so the section has zero height and renders as a horizontal dashed red line
        /// at the target.
        /// </summary>
        private void SetTargetTemperatureSection()
        {
            _Sections[0] = new RectangularSection
            {
                Yi = TargetTemperature,
                Yj = TargetTemperature,
                Stroke = new SolidColorPaint()
                {
                    Color = SKColors.Red,
                    StrokeThickness = 3,
                    PathEffect = new DashEffect(new float[] { 6, 6 }),
                },
            };

            this.RaisePropertyChanged(nameof(Sections));
        }

        private void SettingsCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("H2 DRO VM - Settings Command (Device {Device})", _Device.ConnectionName);
            }
            else
            {
                Log.Information("H2 DRO VM - Settings Command NULL");
            }

            // The settings window opens whether or not a device is attached.
            GlobalWindows.ShowSettingsWindow();
        }
        #endregion

        #region Graph
        /// <summary>
        /// Places ticks at whole minutes before now, with the spacing chosen from the rounded span
        /// of the bath points: up to 10 minutes every minute, up to 25 every 2, otherwise every 5.
        /// A span of 7 minutes gives 7 ticks at now-1 through now-7, and a span of 18 gives
        /// Round(9) = 9 ticks at now-2 through now-18. A 30-second span rounds to 0 and yields no
        /// ticks. Values are Ticks, matching the DateTimeAxis scale.
        /// </summary>
        private double[] GetSeparators()
        {
            double[] result = new double[0];

            if (_GraphPoints.Count > 0)
            {
                DateTime now = DateTime.Now;
                DateTimePoint firstPoint = _GraphPoints.First();
                TimeSpan timeSpan = _GraphPoints.Last().DateTime - firstPoint.DateTime;

                int totalMinutes = (int)Math.Round(timeSpan.TotalMinutes);

                if (totalMinutes <= 10)
                {
                    result = new double[totalMinutes];

                    for (int i = 0; i < totalMinutes; i++)
                    {
                        result[i] = now.AddMinutes(-i - 1).Ticks;
                    }
                }
                else if (totalMinutes <= 25)
                {
                    int length = (int)Math.Round(totalMinutes / 2d);
                    result = new double[length];

                    for (int i = 0; i < length; i++)
                    {
                        result[i] = now.AddMinutes(-((i + 1) * 2)).Ticks;
                    }
                }
                else
                {
                    int length = (int)Math.Round(totalMinutes / 5d);
                    result = new double[length];

                    for (int i = 0; i < length; i++)
                    {
                        result[i] = now.AddMinutes(-((i + 1) * 5)).Ticks;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gives "now" under one minute, otherwise whole minutes rounded by N0, e.g. 2.6 minutes
        /// gives "3m ago".
        /// </summary>
        private static string Formatter(DateTime date)
        {
            TimeSpan timeSpan = DateTime.Now - date;

            var totalMinutes = timeSpan.TotalMinutes;
            return !(totalMinutes < 1) ? $"{totalMinutes:N0}m ago" : "now";
        }
        #endregion
    }
}
