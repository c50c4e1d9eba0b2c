/*
 * Shows a heater device's live readings and a rolling temperature chart, and exposes commands to
 * toggle the heater, set the target, export history and open settings. Device events feed the view
 * model. Volatile data updates the readings, appends to a long CSV history and to two short chart
 * series, and moves the target line and the time-axis separators. The chart lists, the target
 * section and the axis are changed inside a lock on Sync, which is also exposed publicly so a
 * reader can take the same lock.
 */
using Obvavia.Heater2;
using Obvavia.LinLab3.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CsvHelper;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Material.Icons.Avalonia;
using ReactiveUI;
using Serilog;
using SkiaSharp;

using Obvavia.YDS;
namespace Obvavia.LinLab3.ViewModels
{
    public partial class H2DroViewModel : SelectableViewModelBase
    {
        private readonly Heater2Device? _Device;
        private bool _Selected;
        private bool _LostConnection;
        private double _BathTemperature;
        private double _HeaterTemperature;
        private double _TargetTemperature;
        private bool _HeaterEnabled;
        private double _HeaterCurrent;
        private bool _TargetTemperatureOpened;
        private List<H2HistoryPoint> _History;
        private List<DateTimePoint> _GraphPoints;
        private List<DateTimePoint> _HeaterGraphPoints;
        private readonly DateTimeAxis _XAxis;
        private RectangularSection[] _Sections;
        private byte _ChartMinutes;

        /// <summary>
        /// File type offered in the export dialog, matching the *.csv pattern.
        /// </summary>
        public static FilePickerFileType Csv { get; } = new("Comma-separated values")
        {
            Patterns = new[] { "*.csv" },
        };

        /// <summary>
        /// The parameterless constructor chained by this() runs first. The null check means a null
        /// device leaves the view model with no event subscriptions and every device-dependent
        /// member falls back to its empty value.
        /// </summary>
        public H2DroViewModel(Heater2Device device)
            : this()
        {
            _Device = device;
            if (_Device != null)
            {
                _Device.NewVolatileData += Device_NewVolatileData;
                _Device.SettingChanged += Device_SettingChanged;
                _Device.ConnectionStateChanged += Device_ConnectionStateChanged;
            }
        }
        public Heater2Device? Device => _Device;
        public override bool Selected
        {
            get => _Selected;
            set
            {
                this.RaiseAndSetIfChanged(ref _Selected, value);
            }
        }
        public override int DefaultPriority => 17;
        /// <summary>
        /// Uses the device UID, or ConnectionName when UID is null, and an empty string when there
        /// is no device.
        /// </summary>
        public override string FallbackOrderString => _Device == null ? "" : _Device.UID ?? _Device.ConnectionName;
        public bool LostConnection => _LostConnection;
        public double BathTemperature => _BathTemperature;
        public double HeaterTemperature => _HeaterTemperature;
        public double TargetTemperature => _TargetTemperature;
        /// <summary>
        /// Text-box binding for the target. Setting it writes straight to the device but does not
        /// change _TargetTemperature, so the shown value only moves when the next volatile data
        /// reports it. Text that is not a number raises a validation exception instead.
        /// </summary>
        public string SetTargetTemperature
        {
            get => _Device == null ? "0" : $"{_TargetTemperature}";
            set 
            {
                if (_Device != null)
                {
                    if (double.TryParse(value, out double temperature))
                    {
                        _Device.TargetTemperature = temperature;
                    }
                    else
                    {
                        throw DataValidationHelper.NotANumber();
                    }
                }
            }
        }
        public bool HeaterEnabled => _HeaterEnabled;
        public double HeaterCurrent => _HeaterCurrent;
        public bool TargetTemperatureOpened
        {
            get => _TargetTemperatureOpened;
            set
            {
                this.RaiseAndSetIfChanged(ref _TargetTemperatureOpened, value);
            }
        }

        public object Sync { get; }
        public ObservableCollection<ISeries> Series { get; set; }
        public RectangularSection[] Sections => _Sections;
        public Axis[] XAxes { get; set; }
        public Axis[] YAxes { get; set; }

        /// <summary>
        /// Mirrors the connection state inverted, so a disconnect sets LostConnection to true.
        /// </summary>
        private void Device_ConnectionStateChanged(object? sender, ConnectionStateChangedEventArgs e)
        {
            _LostConnection = !e.Connected;
            this.RaisePropertyChanged(nameof(LostConnection));
        }
        /// <summary>
        /// Updates are dropped while the view is not selected, so readings and history stay as they
        /// were until it is selected again.
        /// </summary>
        private void Device_NewVolatileData(object? sender, H2VolatileInfoEventArgs e)
        {
            if (!Selected)
            {
                return;
            }
            H2VolatileInfo volatileInfo = e.VolatileInfo;
            _BathTemperature = volatileInfo.BathTemperature;
            _HeaterTemperature = volatileInfo.HeaterTemperature;
            _HeaterEnabled = volatileInfo.HeaterEnabled;
            // Scales by 1000, e.g. a raw 1500 becomes 1.5.
            _HeaterCurrent = volatileInfo.HeaterOutputCurrent / 1000.0;
            _History.AddIfTimeHasElapsed(new H2HistoryPoint(volatileInfo.BathTemperature, volatileInfo.HeaterTemperature), 1000);
            // At most one point is removed per update, which keeps the history at 720000 entries
            // once that size is reached.
            if (_History.Count > 720000)
            {
                _History.RemoveAt(0);
            }
            // The chart series, the target section and the axis separators are all changed under
            // the lock so a reader holding Sync never sees them half-updated.
            lock (Sync)
            {
                _GraphPoints.AddIfTimeHasElapsed(new DateTimePoint(DateTime.Now, volatileInfo.BathTemperature), 1000);
                // The window is _ChartMinutes * 60 points, e.g. 10 minutes gives 600. Only one
                // point is dropped per update, so a smaller window shrinks the list gradually
                // rather than at once.
                if (_GraphPoints.Count > _ChartMinutes * 60)
                {
                    _GraphPoints.RemoveAt(0);
                }
                _HeaterGraphPoints.AddIfTimeHasElapsed(new DateTimePoint(DateTime.Now, volatileInfo.HeaterTemperature), 1000);
                if (_HeaterGraphPoints.Count > _ChartMinutes * 60)
                {
                    _HeaterGraphPoints.RemoveAt(0);
                }
                // The target line is rebuilt only when the reported target differs from the cached
                // one.
                if (_TargetTemperature != volatileInfo.TargetTemperature)
                {
                    _TargetTemperature = volatileInfo.TargetTemperature;
                    SetTargetTemperatureSection();
                }
                _XAxis.CustomSeparators = GetSeparators();
            }
            this.RaisePropertyChanged(nameof(BathTemperature));
            this.RaisePropertyChanged(nameof(HeaterTemperature));
            this.RaisePropertyChanged(nameof(HeaterEnabled));
            this.RaisePropertyChanged(nameof(HeaterCurrent));
            this.RaisePropertyChanged(nameof(TargetTemperature));
        }
        /// <summary>
        /// Only the "Type" setting produces a notification. The name raised is
        /// nameof(Heater2Device.Type), which is "Type".
        /// </summary>
        private void Device_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Type"))
            {
                this.RaisePropertyChanged(nameof(Heater2Device.Type));
            }
        }

        public ReactiveCommand<Unit, Unit> HeaterToggleCommand { get; }
        public ReactiveCommand<UserControl, Unit> ExportCommand { get; }
        public ReactiveCommand<Unit, Unit> TargetTemperatureOpenedCommand { get; }
        public ReactiveCommand<Unit, Unit> SettingsCommand { get; }
        /// <summary>
        /// Writes the inverse of the device's current state. It also updates the local flag at
        /// once, so the button reflects the change before the next volatile data arrives.
        /// </summary>
        private void HeaterToggleCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("H2 DRO VM - Heater Toggle Command (Device {Device})", _Device.ConnectionName);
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
        /// Does nothing, not even logging, when there is no history. A missing top level or a
        /// cancelled dialog skips writing but still logs.
        /// </summary>
        private async void ExportCommandMethod(UserControl userControl)
        {
            if (_History.Count == 0)
            {
                return;
            }
            var topLevel = TopLevel.GetTopLevel(userControl);
            if (topLevel != null)
            {
                var storageProvider = topLevel!.StorageProvider;
                var options = new FilePickerSaveOptions
                {
                    Title = DynamicResource.GetString("H2DRO_ExportTitle"),
                    DefaultExtension = "csv",
                    FileTypeChoices = new[] { Csv },
                    SuggestedFileName = $"Obvavia_Heater_History_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}",
                    ShowOverwritePrompt = true,
                };
                var file = await storageProvider.SaveFilePickerAsync(options);
                if (file != null)
                {
                    // The using declarations dispose in reverse order (CSV writer, stream writer,
                    // then stream), which flushes the written records into the file.
                    await using Stream stream = await file.OpenWriteAsync();
                    using StreamWriter streamWriter = new(stream);
                    using CsvWriter csvWriter = new(streamWriter, System.Globalization.CultureInfo.InvariantCulture);
                    csvWriter.WriteRecords(_History);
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
        /// <summary>
        /// Re-raises SetTargetTemperature so the editor text is refreshed from the latest target
        /// each time it opens.
        /// </summary>
        private void TargetTemperatureOpenedCommandMethod()
        {
            if (_Device != null)
            {
                this.RaisePropertyChanged(nameof(SetTargetTemperature));
            }
        }
        private void SetTargetTemperatureSection()
        {
            _Sections[0] = new RectangularSection
            {
                Yi = TargetTemperature,
                Yj = TargetTemperature,
                Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint
                {
                    Color = SKColors.Red,
                    StrokeThickness = 3,
                    PathEffect = new DashEffect(new float[] { 6, 6 }),
                }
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
            GlobalWindows.ShowSettingsWindow();
        }

        /// <summary>
        /// Places separators backwards from now rather than from the last point. The step depends
        /// on the rounded span of the bath series: every minute up to 10, every 2 minutes up to 25,
        /// otherwise every 5. Example: a 7.4-minute span rounds to 7 and gives separators at 1 to 7
        /// minutes ago. A 37-minute span gives 37/5.0 = 7.4, so 7 separators reaching 35 minutes
        /// ago. A span under 30 seconds rounds to 0 and yields an empty array.
        /// </summary>
        private double[] GetSeparators()
        {
            double[] separators = Array.Empty<double>();
            if (_GraphPoints.Count != 0)
            {
                DateTime now = DateTime.Now;
                DateTimePoint first = _GraphPoints.First();
                TimeSpan diff = _GraphPoints.Last().DateTime - first.DateTime;
                int rounded = (int)Math.Round(diff.TotalMinutes);
                if (rounded <= 10)
                {
                    separators = new double[rounded];
                    for (int minute = 0; minute < rounded; minute++)
                    {
                        separators[minute] = now.AddMinutes(-(minute + 1)).Ticks;
                    }
                }
                else if (rounded <= 25)
                {
                    // Math.Round defaults to banker's rounding, e.g. 13 gives 6.5, which rounds to
                    // 6, so the separators stop at 12 minutes ago.
                    int length = (int)Math.Round(rounded / 2.0);
                    separators = new double[length];
                    for (int minute = 0; minute < length; minute++)
                    {
                        separators[minute] = now.AddMinutes(-((minute + 1) * 2)).Ticks;
                    }
                }
                else
                {
                    int length = (int)Math.Round(rounded / 5.0);
                    separators = new double[length];
                    for (int minute = 0; minute < length; minute++)
                    {
                        separators[minute] = now.AddMinutes(-((minute + 1) * 5)).Ticks;
                    }
                }
            }
            return separators;
        }
        /// <summary>
        /// secsAgo holds minutes. Under one minute the label is "now", otherwise N0 rounds in the
        /// current culture, e.g. 4.6 gives "5m ago".
        /// </summary>
        private static string Formatter(DateTime date)
        {
            double secsAgo = (DateTime.Now - date).TotalMinutes;

            return secsAgo < 1
                ? "now"
                : $"{secsAgo:N0}m ago";
        }
    }
}
