/*
 * Presents a device's stored points as a list of row view models and can run through them as an
 * automatic tour. The list is rebuilt on the UI thread from the device's StoredPoints whenever
 * that collection raises Changed, and the axis and title data are refreshed from their own events.
 * The add, delete, goto and clear commands call the device instead of editing the list. The tour
 * runs on a BackgroundWorker that walks Points by index, moves to each point, waits for motion to
 * end and dwells for DelayMilliSeconds. Play/pause starts or cancels the worker, and Stop or a
 * device stop request resets its position and cycle count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Avalonia.Collections;
using Avalonia.Threading;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;

namespace Obvavia.LinLab3.ViewModels;

public class StoredPointsViewModel : ViewModelBase
{
    #region Fields

    private readonly Motion8Device? _Motion8;
    private readonly AvaloniaList<StoredPointViewModel> _Points;
    private string _Title;

    private Axis? _Axis0;
    private Axis? _Axis1;
    private Axis? _Axis2;
    private Axis? _Axis3;
    /// <summary>
    /// Holds the selection bound from the view. Commands that act on the selection only log when it
    /// is null or is not a StoredPointViewModel.
    /// </summary>
    private object? _Selected;
    private int _DelayMilliSeconds;
    private bool _DelayMilliSecondsValid = false;


    private readonly BackgroundWorker _AutoRun;
    /// <summary>
    /// Position in Points of the next point the tour moves to. The worker thread and StopAutoRun
    /// share it, and it is reset to 0 on each wrap, on stop and when the worker loop exits.
    /// </summary>
    private uint _AutoRunNextIndex;
    private int _AutoRunCycles;
    private bool _AutoRunRunning;
    private bool _AutoRunIndefinitely;
    private int _NumberOfCyclesToRun = 1;
    private bool _NumberOfCyclesToRunValid = false;

    /// <summary>
    /// Optional map from Id to name, applied to matching points during the next reload. Each entry
    /// is removed once it has been used.
    /// </summary>
    private Dictionary<uint, string>? _NameDictionary;

    #endregion

    public StoredPointsViewModel()
    {
        PlayPauseCommand = ReactiveCommand.Create(PlayPauseAutoRun);
        StopCommand = ReactiveCommand.Create(StopAutoRun);


        AddStoredPointCommand = ReactiveCommand.Create(AddStoredPointCommandMethod);
        DeleteStoredPointCommand = ReactiveCommand.Create(DeleteStoredPointCommandMethods);
        GotoStoredPointCommand = ReactiveCommand.Create(GotoStoredPointCommandMethod);
        ClearStoredPointsCommand = ReactiveCommand.Create(ClearStoredPointsCommandMethod);

        _Title = "";
        _Points = new AvaloniaList<StoredPointViewModel>();


        // Cancellation is enabled so that pause and stop can request it, but the worker checks for
        // it only at the top of each step.
        _AutoRun = new BackgroundWorker()
        {
            WorkerSupportsCancellation = true
        };
        _AutoRun.DoWork += AutoRun_DoWork;
        // Assigned through the property setter, so the text is parsed and DelayMilliSecondsValid
        // becomes true with a dwell of 1000 ms.
        DelayMilliSeconds = "1000";
        AutoRunCycles = 0;
        _AutoRunRunning = false;
        _AutoRunIndefinitely = true;
        _NumberOfCyclesToRun = 1;

    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the commands, the list and the worker
    /// exist before the device is wired up.
    /// </summary>
    public StoredPointsViewModel(Motion8Device motion) : this()
    {
        _Motion8 = motion;
        if (_Motion8 != null)
        {
            _Motion8.Motion8.UpdateStoredPoints = true;
            _Motion8.StopRequested += Motion8_StopRequested;


            // The first load runs before the Changed and AxisFlagsChanged handlers are attached,
            // and after that those events trigger the same reloads.
            ReloadAxisFlags();
            ReloadPoints();


            _Motion8.StoredPoints.Changed += StoredPoints_Changed;
            _Motion8.StoredPoints.AxisFlagsChanged += StoredPoints_AxisFlagsChanged;
            _Motion8.SettingChanged += Motion8_SettingChanged;

            ReloadTitle();
        }
    }

    private void Motion8_SettingChanged(object? sender, SettingChangedEventArgs e)
    {
        // Only a change to the "Description" setting refreshes the title; every other setting is
        // ignored here.
        if (e.Setting.Equals("Description"))
        {
            ReloadTitle();
        }
    }

    private void ReloadTitle()
    {
        Title = WindowTitle.Get("Stored_Points_Window", _Motion8);
    }

    private void StoredPoints_AxisFlagsChanged(object? sender, EventArgs e)
    {
        ReloadAxisFlags();
    }

    private void StoredPoints_Changed(object? sender, EventArgs e)
    {
        ReloadPoints();
    }

    public Motion8Device? Motion8Device => _Motion8;
    public String Title { get => _Title; set => this.RaiseAndSetIfChanged(ref _Title, value); }
    public Axis? Axis0 => _Axis0;
    public Axis? Axis1 => _Axis1;
    public Axis? Axis2 => _Axis2;
    public Axis? Axis3 => _Axis3;
    public object? Selected
    {
        get => _Selected;
        set
        {
            Log.Information("Selection Changed");
            _Selected = value;
            // HasSelection is computed from _Selected, so its change notice has to be raised by
            // hand. It is raised on every assignment, even when the value is unchanged.
            this.RaisePropertyChanged(nameof(HasSelection));
        }
    }



    /// <summary>
    /// Dwell time in milliseconds, bound as text. "250" stores 250 and sets the valid flag. "-5" or
    /// "abc" clears the flag and throws, leaving the previous number stored, so a running tour
    /// keeps using the last good value. Zero is accepted.
    /// </summary>
    public string DelayMilliSeconds
    {
        get => _DelayMilliSeconds.ToString();
        set
        {
            if (int.TryParse(value, out var integer))
            {
                if (integer >= 0)
                {
                    DelayMilliSecondsValid = true;
                    this.RaiseAndSetIfChanged(ref _DelayMilliSeconds, integer);

                }
                else
                {
                    DelayMilliSecondsValid = false;
                    throw DataValidationHelper.MustBePositive();
                }
            }
            else
            {
                DelayMilliSecondsValid = false;
                throw DataValidationHelper.NotANumber();
            }
        }
    }
    public bool DelayMilliSecondsValid { get => _DelayMilliSecondsValid; set => this.RaiseAndSetIfChanged(ref _DelayMilliSecondsValid, value); }



    /// <summary>
    /// With 3 cycles done, this reads "3 Cycles Complete" when running indefinitely, or "3 of 5
    /// Cycles Complete" with a limit of 5.
    /// </summary>
    public string CyclesMessage
    {
        get
        {
            if (AutoRunIndefinitely) return $"{AutoRunCycles} Cycles Complete";
            else return $"{AutoRunCycles} of {_NumberOfCyclesToRun} Cycles Complete";
        }
    }
    public bool HasSelection => _Selected != null;
    public AvaloniaList<StoredPointViewModel> Points => _Points;
    /// <summary>
    /// Also raises CyclesMessage, because that text is built from this count.
    /// </summary>
    public int AutoRunCycles { get => _AutoRunCycles; set { this.RaiseAndSetIfChanged(ref _AutoRunCycles, value); this.RaisePropertyChanged(nameof(CyclesMessage)); } }
    public bool AutoRunRunning => _AutoRunRunning;

    /// <summary>
    /// Parsed the same way as DelayMilliSeconds: a non-negative integer is stored, and anything
    /// else clears NumberOfCyclesToRunValid and throws. The limit applies only when
    /// AutoRunIndefinitely is false.
    /// </summary>
    public string NumberOfCyclesToRun
    {
        get => _NumberOfCyclesToRun.ToString();
        set
        {
            if (int.TryParse(value, out var integer))
            {
                if (integer >= 0)
                {
                    NumberOfCyclesToRunValid = true;
                    this.RaiseAndSetIfChanged(ref _NumberOfCyclesToRun, integer);

                }
                else
                {
                    NumberOfCyclesToRunValid = false;
                    throw DataValidationHelper.MustBePositive();
                }
            }
            else
            {
                NumberOfCyclesToRunValid = false;
                throw DataValidationHelper.NotANumber();
            }
        }
    }
    public bool NumberOfCyclesToRunValid { get => _NumberOfCyclesToRunValid; set => this.RaiseAndSetIfChanged(ref _NumberOfCyclesToRunValid, value); }
    public bool AutoRunIndefinitely
    {
        get => _AutoRunIndefinitely;
        set
        {
            this.RaiseAndSetIfChanged(ref _AutoRunIndefinitely, value);
            this.RaisePropertyChanged(nameof(CyclesMessage));
        }
    }

    #region Commands

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PlayPauseCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> StopCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddStoredPointCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteStoredPointCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> GotoStoredPointCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ClearStoredPointsCommand { get; }

    internal void SetNameDictionary(Dictionary<uint, string>? nameDictionary)
    {
        _NameDictionary = nameDictionary;
    }

    /// <summary>
    /// Sends the selected row's point back to the device by Id, but only if an edit set
    /// NeedsSaving. The flag is then cleared, so a second call does not send the point again.
    /// </summary>
    public void EndEdit()
    {
        if (_Motion8 != null)
        {
            if (_Selected != null && _Selected is StoredPointViewModel storedPointViewModel)
            {
                if (storedPointViewModel.NeedsSaving)
                {
                    Log.Information("StoredPointsViewModel - End Edit(Device {Device}) ID:{ID}", _Motion8.LocalID, storedPointViewModel.Id);
                    _Motion8.EditStoredPointFromId(storedPointViewModel.Id, storedPointViewModel.Point);
                    storedPointViewModel.NeedsSaving = false;
                }
                else Log.Information("StoredPointsViewModel - End Edit - Save not required (Device {Device}) ID:{ID}", _Motion8.LocalID, storedPointViewModel.Id);
            }
            else Log.Information("StoredPointsViewModel - End Edit (Device {Device}) Nothing selected", _Motion8.LocalID);
        }
        else Log.Information("StoredPointsViewModel - End Edit NULL");
    }

    public void DoubleTapGoto()
    {
        Log.Information("StoredPointsViewModel - Double Tap Goto");
        GotoStoredPointCommandMethod();
    }

    #endregion Commands


    #region Methods

    private void ReloadAxisFlags()
    {
        if (_Motion8 == null) return;
        _Axis0 = _Motion8.StoredPoints.Axis0;
        _Axis1 = _Motion8.StoredPoints.Axis1;
        _Axis2 = _Motion8.StoredPoints.Axis2;
        _Axis3 = _Motion8.StoredPoints.Axis3;
        this.RaisePropertyChanged(nameof(Axis0));
        this.RaisePropertyChanged(nameof(Axis1));
        this.RaisePropertyChanged(nameof(Axis2));
        this.RaisePropertyChanged(nameof(Axis3));
    }

    /// <summary>
    /// The rebuild is posted to the UI thread and this method returns before it runs. It is also
    /// called from the device's Changed event.
    /// </summary>
    public void ReloadPoints()
    {
        if (_Motion8 == null) return;

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Every reload replaces all the row objects, so AutoRun flags and NeedsSaving set on
            // the old rows do not carry over.
            _Points.Clear();

            foreach (StoredPoint point in _Motion8.StoredPoints)
            {
                // A matching name overrides the point's own name, and the entry is then removed,
                // so each dictionary name is applied at most once.
                if (_NameDictionary != null && _NameDictionary.ContainsKey(point.Id))
                {
                    point.Name = _NameDictionary[point.Id];
                    _NameDictionary.Remove(point.Id);
                }
                // Rows get the context-menu handlers, which act on the Id they are given rather
                // than on the current selection.
                _Points.Add(new StoredPointViewModel(point, DeleteStoredPointContextMenuAciton, GotoStoredPointContextMenuAction));
            }
        });


    }

    #region Button Commands

    private void AddStoredPointCommandMethod()
    {
        if (_Motion8 != null)
        {
            Log.Information("StoredPointsViewModel - Add Stored Point Command (Device {Device})", _Motion8.LocalID);
            _Motion8.AddStoredPoint();
        }
        else Log.Information("StoredPointsViewModel - Add Stored Point Command NULL");
    }

    private void DeleteStoredPointCommandMethods()
    {
        if (_Motion8 != null)
        {
            if (_Selected != null && _Selected is StoredPointViewModel storedPointViewModel)
            {
                Log.Information("StoredPointsViewModel - Delete Stored Point Command (Device {Device}) ID:{ID}", _Motion8.LocalID, storedPointViewModel.Id);
                // Only the device is asked; the list itself changes only when ReloadPoints runs.
                _Motion8.DeleteStoredPointFromId(storedPointViewModel.Id);
            }
            else Log.Information("StoredPointsViewModel - Delete Stored Point Command (Device {Device}) Nothing selected", _Motion8.LocalID);
        }
        else Log.Information("StoredPointsViewModel - Delete Stored Point Command NULL");
    }
    private void GotoStoredPointCommandMethod()
    {
        if (_Motion8 != null)
        {
            if (_Selected != null && _Selected is StoredPointViewModel storedPointViewModel)
            {
                Log.Information("StoredPointsViewModel - Goto Stored Point Command (Device {Device}) ID:{ID}", _Motion8.LocalID, storedPointViewModel.Id);
                _Motion8.GotoIdStoredPoint(storedPointViewModel.Id);
            }
            else Log.Information("StoredPointsViewModel - Goto Stored Point Command (Device {Device}) Nothing selected", _Motion8.LocalID);
        }
        else Log.Information("StoredPointsViewModel - Goto Stored Point Command NULL");
    }

    private void ClearStoredPointsCommandMethod()
    {
        if (_Motion8 != null)
        {
            Log.Information("StoredPointsViewModel - Clear Stored Points Command (Device {Device})", _Motion8.LocalID);
            _Motion8.ClearStoredPoints();
        }
        else Log.Information("StoredPointsViewModel - Clear Stored Points Command NULL");
    }

    #region Context Menu

    private void DeleteStoredPointContextMenuAciton(uint id)
    {
        if (_Motion8 != null)
        {
            Log.Information("StoredPointsViewModel - Delete Stored Point Context Menu (Device {Device}) ID:{ID}", _Motion8.LocalID, id);
            _Motion8.DeleteStoredPointFromId(id);
        }
        else Log.Information("StoredPointsViewModel - Delete Stored Point Context Menu NULL");
    }

    private void GotoStoredPointContextMenuAction(uint id)
    {
        if (_Motion8 != null)
        {
            Log.Information("StoredPointsViewModel - Goto Stored Point Context Menu (Device {Device}) ID:{ID}", _Motion8.LocalID, id);
            _Motion8.GotoIdStoredPoint(id);
        }
        else Log.Information("StoredPointsViewModel - Goto Stored Point Context Menu NULL");
    }
    #endregion Context Menu

    #endregion Button Commands



    #region AutoRun

    /// <summary>
    /// CyclesMessage is raised first so the current count shows on both play and pause.
    /// </summary>
    private void PlayPauseAutoRun()
    {
        this.RaisePropertyChanged(nameof(CyclesMessage));
        // Pausing only requests cancellation. The worker finishes its current move and dwell, then
        // exits and resets the next index to 0. Resuming therefore starts again from the first
        // point, while AutoRunCycles keeps its count.
        if (_AutoRun.IsBusy) { _AutoRun.CancelAsync(); _AutoRunRunning = false; }
        else
        {
            _AutoRun.RunWorkerAsync();
            _AutoRunRunning = true;
        }
        this.RaisePropertyChanged(nameof(AutoRunRunning));
    }

    private void StopAutoRun()
    {
        StopAutoRun(false);
    }

    /// <summary>
    /// stopRequested is true when the device raised StopRequested, and GracefulStop is sent only
    /// when it is false. Either way the index, the cycle count and every row's flags are reset.
    /// </summary>
    private void StopAutoRun(bool stopRequested)
    {
        _AutoRunNextIndex = 0;
        AutoRunCycles = 0;

        this.RaisePropertyChanged(nameof(CyclesMessage));

        if (_AutoRun.IsBusy) _AutoRun.CancelAsync();
        _AutoRunRunning = false;

        if (!stopRequested) _Motion8?.GracefulStop();
        this.RaisePropertyChanged(nameof(AutoRunRunning));

        if (Points != null)
            foreach (StoredPointViewModel point in Points)
            {
                point.IsAutoRunTarget = false;
                point.IsAutoRunWaitingAt = false;
            }
    }

    /// <summary>
    /// Runs on the BackgroundWorker thread, handling one point per pass of the loop: wrap and cycle
    /// check, row lookup, move, wait, dwell, advance. An empty list ends the run at once.
    /// </summary>
    private void AutoRun_DoWork(object? sender, DoWorkEventArgs e)
    {
        BackgroundWorker? worker = sender as BackgroundWorker;

        if (worker != null && _Motion8 != null)
        {
            while (!worker.CancellationPending)
            {
                if (Points == null || Points.Count == 0) return;

                // Reaching the end of the list completes a cycle. With 3 points and a limit of 2,
                // indexes 0,1,2 give cycle 1 and the next 0,1,2 give cycle 2; since 2 >= 2, the
                // run stops after six moves. A limit of 0 still makes one full pass, because the
                // check runs only after a wrap.
                if (_AutoRunNextIndex >= Points.Count)
                {
                    _AutoRunNextIndex = 0;
                    AutoRunCycles++;

                    if (!AutoRunIndefinitely && AutoRunCycles >= _NumberOfCyclesToRun)
                    {
                        // StopAutoRun also requests a graceful stop from the device, sets
                        // AutoRunCycles to 0 and clears the row flags.
                        StopAutoRun();
                        _AutoRunNextIndex = 0;
                        return;
                    }

                }

                StoredPointViewModel? target = null;
                // The row is read on the UI thread, and Wait blocks this worker until that is
                // done. The index is checked again there because the list may have been rebuilt
                // with fewer rows in the meantime.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_AutoRunNextIndex < Points.Count) target = Points[(int)_AutoRunNextIndex];
                }).Wait();
                // When no row is found, the loop repeats, and the check at the top sees the index
                // past the end and wraps it.
                if (target == null) continue;
                // The move is requested by list position cast to ushort, unlike the goto commands,
                // which use the point Id.
                _Motion8.GotoStoredPoint((ushort)_AutoRunNextIndex);
                target.IsAutoRunTarget = true;

                // After a 100 ms pause, IsMoving is polled every 10 ms, and the target flag marks
                // the row for the whole move.
                Thread.Sleep(100);
                while (_Motion8.IsMoving)
                {
                    Thread.Sleep(10);
                }

                target.IsAutoRunTarget = false;
                target.IsAutoRunWaitingAt = true;
                // The dwell uses the last valid DelayMilliSeconds, and the waiting flag marks the
                // row while it lasts.
                Thread.Sleep(_DelayMilliSeconds);
                target.IsAutoRunWaitingAt = false;

                _AutoRunNextIndex++;
            }
            // Reached after cancellation, so the next run starts from the first point.
            _AutoRunNextIndex = 0;
        }
    }

    /// <summary>
    /// Takes the stopRequested path, so no second stop is sent to the device.
    /// </summary>
    private void Motion8_StopRequested(object? sender, EventArgs e)
    {
        StopAutoRun(true);
    }
    #endregion AutoRun


    #endregion Methods

}
