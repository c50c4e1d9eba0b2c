/*
 * Shows a device's stored points as a list of per-point view models. The list is rebuilt on the UI
 * thread whenever the device's stored-point collection signals a change, and pending names and
 * categories are applied from dictionaries as it is rebuilt. The add, delete, goto and clear
 * commands forward to the device or its Interface, and goto turns a point's Id into its list
 * index. Auto-run is a BackgroundWorker loop that visits the points in list order: it moves to
 * each one, waits for motion to end, dwells for DelayMilliSeconds, then advances. It counts
 * completed passes and stops after NumberOfCyclesToRun unless it runs indefinitely. The next index
 * and the running flag are shared between the UI thread and the worker.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Collections;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Obvavia.Motion2;
using Obvavia.Motion8.Utils;
using Serilog;
using Avalonia.Threading;

namespace Obvavia.LinLab3.ViewModels;

public class M2StoredPointsViewModel : ViewModelBase
{
    /// <summary>
    /// This stays null when the parameterless constructor is used, and then every command only
    /// logs.
    /// </summary>
    private Motion2Device? _Device;
    private AvaloniaList<M2StoredPointViewModel> _Points;
    private object? _Selected;
    private int _DelayMilliSeconds;
    private bool _DelayMilliSecondsValid;
    private string _Title;

    private BackgroundWorker _AutoRun;
    /// <summary>
    /// Holds the index of the next point to visit. The worker treats null or negative as 0, and
    /// treats a value at or past Count as the end of a pass.
    /// </summary>
    private int? _AutoRunNextIndex;
    /// <summary>
    /// Guards _AutoRunRunning and _AutoRunNextIndex together. When StopAutoRun resets the index to
    /// 0, the worker cannot then overwrite it with ix + 1, because it advances only while it holds
    /// the lock and sees the flag still set.
    /// </summary>
    private readonly object _AutoRunLock = new object();
    private int _AutoRunCycles;
    private bool _AutoRunRunning;
    private bool _AutoRunIndefinitely;
    private int _NumberOfCyclesToRun;
    private bool _NumberOfCyclesToRunValid;

    /// <summary>
    /// Pending names keyed by point Id. Each entry is removed once it has been applied to a point.
    /// </summary>
    private Dictionary<uint, string>? _NameDictionary;
    private Dictionary<uint, byte>? _CategoryDictionary;

    public M2StoredPointsViewModel()
    {
        PlayPauseCommand = ReactiveCommand.Create(PlayPauseAutoRun);
        StopCommand = ReactiveCommand.Create(StopAutoRun);
        AddStoredPointCommand = ReactiveCommand.Create(AddStoredPointCommandMethod);
        DeleteStoredPointCommand = ReactiveCommand.Create(DeleteStoredPointCommandMethods);
        GotoStoredPointCommand = ReactiveCommand.Create(GotoStoredPointCommandMethod);
        ClearStoredPointsCommand = ReactiveCommand.Create(ClearStoredPointsCommandMethod);
        _Title = "";

        _Points = new AvaloniaList<M2StoredPointViewModel>();

        _AutoRun = new BackgroundWorker();
        _AutoRun.WorkerSupportsCancellation = true;
        _AutoRun.DoWork += AutoRun_DoWork;

        // Set through the property so that the valid flag also becomes true.
        DelayMilliSeconds = "1000";
        AutoRunCycles = 0;
        _AutoRunRunning = false;
        _AutoRunIndefinitely = true;
        _NumberOfCyclesToRun = 1;
    }

    public M2StoredPointsViewModel(Motion2Device motion)
        : this()
    {
        _Device = motion;

        if (_Device != null)
        {
            _Device.StoredPoints.Changed += StoredPoints_Changed;
            _Device.StopRequested += Device_StopRequested;

            ReloadPoints();
            ReloadTitle();
        }
    }

    public Motion2Device? Device
    {
        get { return _Device; }
    }

    public string Title
    {
        get => _Title;
        set => this.RaiseAndSetIfChanged(ref _Title, value);
    }

    public object? Selected
    {
        get => _Selected;
        set
        {
            // There is no equality check here, so every assignment raises both Selected and
            // HasSelection; HasSelection is derived from _Selected.
            Log.Information("Selection Changed");

            _Selected = value;
            this.RaisePropertyChanged(nameof(Selected));
            this.RaisePropertyChanged(nameof(HasSelection));
        }
    }

    public string DelayMilliSeconds
    {
        get { return _DelayMilliSeconds.ToString(); }
        set
        {
            // Bad input is rejected by throwing, and the stored delay keeps its last valid value.
            // For example, "-5" clears the valid flag and raises MustBePositive while the worker
            // keeps the old delay, and "0" is accepted as no dwell.
            if (int.TryParse(value, out int v))
            {
                if (v >= 0)
                {
                    DelayMilliSecondsValid = true;
                    this.RaiseAndSetIfChanged(ref _DelayMilliSeconds, v);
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

    public bool DelayMilliSecondsValid
    {
        get => _DelayMilliSecondsValid;
        set => this.RaiseAndSetIfChanged(ref _DelayMilliSecondsValid, value);
    }

    public string CyclesMessage
    {
        get
        {
            // With 3 cycles done out of a target of 5, this reads "3 of 5 Cycles Complete"; when
            // running indefinitely it reads "3 Cycles Complete".
            return AutoRunIndefinitely ? $"{_AutoRunCycles} Cycles Complete" :
            $"{_AutoRunCycles} of {_NumberOfCyclesToRun} Cycles Complete";
        }
    }

    public bool HasSelection
    {
        get => _Selected != null;
    }

    public AvaloniaList<M2StoredPointViewModel> Points
    {
        get => _Points;
    }

    public int AutoRunCycles
    {
        get => _AutoRunCycles;
        set
        {
            // This setter also runs on the worker thread through AutoRunCycles++, and
            // CyclesMessage is raised alongside it because that text is derived.
            this.RaiseAndSetIfChanged(ref _AutoRunCycles, value);
            this.RaisePropertyChanged(nameof(CyclesMessage));
        }
    }

    public bool AutoRunRunning
    {
        get { return _AutoRunRunning; }
    }

    public string NumberOfCyclesToRun
    {
        get { return _NumberOfCyclesToRun.ToString(); }
        set
        {
            if (int.TryParse(value, out int v))
            {
                // Zero is accepted. When not running indefinitely, the first completed pass makes
                // AutoRunCycles 1, and since 1 >= 0 the run stops, just as it would with 1.
                if (v >= 0)
                {
                    NumberOfCyclesToRunValid = true;
                    _ = this.RaiseAndSetIfChanged(ref _NumberOfCyclesToRun, v);
                    this.RaisePropertyChanged(nameof(CyclesMessage));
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

    public bool NumberOfCyclesToRunValid
    {
        get => _NumberOfCyclesToRunValid;
        set => this.RaiseAndSetIfChanged(ref _NumberOfCyclesToRunValid, value);
    }

    public bool AutoRunIndefinitely
    {
        get => _AutoRunIndefinitely;
        set
        {
            this.RaiseAndSetIfChanged(ref _AutoRunIndefinitely, value);
            this.RaisePropertyChanged(nameof(CyclesMessage));
        }
    }


    public ReactiveCommand<Unit, Unit> PlayPauseCommand { get; }
    public ReactiveCommand<Unit, Unit> StopCommand { get; }
    public ReactiveCommand<Unit, Unit> AddStoredPointCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteStoredPointCommand { get; }
    public ReactiveCommand<Unit, Unit> GotoStoredPointCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearStoredPointsCommand { get; }

    internal void SetNameDictionary(Dictionary<uint, string> nameDictionary)
    {
        _NameDictionary = nameDictionary;
    }

    internal void SetCategoryDictionary(Dictionary<uint, byte> categoryDictionary)
    {
        _CategoryDictionary = categoryDictionary;
    }

    private void StoredPoints_Changed(object? sender, EventArgs e)
    {
        // The handler may be raised on any thread; ReloadPoints marshals its work onto the UI
        // thread.
        ReloadPoints();
    }

    private void ReloadTitle()
    {
        Title = WindowTitle.Get("Stored_Points_Window", _Device);
    }

    /// <summary>
    /// Every reload throws away all the point view models and builds new ones, so their auto-run
    /// and NeedsSaving flags start out cleared again.
    /// </summary>
    public void ReloadPoints()
    {
        if (_Device == null)
        {
            return;
        }

        Dispatcher.UIThread.InvokeAsync(() =>
        {
            _Points.Clear();
            foreach (M2StoredPoint p in _Device.StoredPoints)
            {
                if (_NameDictionary != null && _NameDictionary.ContainsKey((uint)p.Id))
                {
                    p.Name = _NameDictionary[(uint)p.Id];
                    // Removing the entry means a pending name is applied only on the first reload
                    // that sees that Id.
                    _NameDictionary.Remove((uint)p.Id);
                }

                if (_CategoryDictionary != null && _CategoryDictionary.ContainsKey((uint)p.Id))
                {
                    p.CategoryId = _CategoryDictionary[(uint)p.Id];
                    _CategoryDictionary.Remove((uint)p.Id);
                }

                _Points.Add(new M2StoredPointViewModel(p,
                    new Action<int>(DeleteStoredPointContextMenuAciton),
                    new Action<int>(GotoStoredPointContextMenuAction)));
            }
        });
    }

    private void AddStoredPointCommandMethod()
    {
        if (_Device != null)
        {
            Log.Information("M2StoredPointsViewModel - Add Stored Point Command (Device {Device})", _Device.ConnectionName);
            _Device.AddStoredPoint();
        }
        else
        {
            Log.Information("M2StoredPointsViewModel - Add Stored Point Command NULL");
        }
    }

    private void DeleteStoredPointCommandMethods()
    {
        if (_Device != null)
        {
            if (_Selected != null && _Selected is M2StoredPointViewModel)
            {
                M2StoredPointViewModel p = (M2StoredPointViewModel)_Selected;
                Log.Information("M2StoredPointsViewModel - Delete Stored Point Command (Device {Device}) ID:{ID}", _Device.ConnectionName, p.Id);

                // Deletion goes by Id, so the selected point's position in the list does not
                // matter here.
                _Device.Interface.DeleteMemoryPointFromID(p.Id);
            }
            else
            {
                Log.Information("M2StoredPointsViewModel - Delete Stored Point Command (Device {Device}) Nothing selected", _Device.ConnectionName);
            }
        }
        else
        {
            Log.Information("M2StoredPointsViewModel - Delete Stored Point Command NULL");
        }
    }

    private void GotoStoredPointCommandMethod()
    {
        if (_Device != null)
        {
            if (_Selected != null && _Selected is M2StoredPointViewModel)
            {
                M2StoredPointViewModel p = (M2StoredPointViewModel)_Selected;
                Log.Information("M2StoredPointsViewModel - Goto Stored Point Command (Device {Device}) ID:{ID}", _Device.ConnectionName, p.Id);

                //
                // Find the index from the given ID
                //
                int? ix = null;
                // GotoMemoryPoint takes a list position, not an Id. Points is built by walking
                // _Device.StoredPoints in order, so with Ids [4, 7, 9], selecting Id 7 gives ix =
                // 1.
                for (int i = 0; i < Points.Count; i++)
                {
                    if (Points[i].Id == p.Id)
                    {
                        ix = i;
                        break;
                    }
                }
                //
                // Only goto store point if found
                //
                if (ix != null)
                {
                    _Device.Interface.GotoMemoryPoint((int)ix);
                }
            }
            else
            {
                Log.Information("M2StoredPointsViewModel - Goto Stored Point Command (Device {Device}) Nothing selected", _Device.ConnectionName);
            }
        }
        else
        {
            Log.Information("M2StoredPointsViewModel - Goto Stored Point Command NULL");
        }
    }

    private void ClearStoredPointsCommandMethod()
    {
        if (_Device != null)
        {
            Log.Information("M2StoredPointsViewModel - Clear Stored Points Command (Device {Device})", _Device.ConnectionName);
            _Device.ClearStoredPoints();
        }
        else
        {
            Log.Information("M2StoredPointsViewModel - Clear Stored Points Command NULL");
        }
    }

    private void Device_StopRequested(object? sender, EventArgs e)
    {
        // Passing true keeps StopAutoRun from calling _Device.Stop in response to a stop that came
        // from the device itself.
        StopAutoRun(stopRequested: true);
    }

    private void DeleteStoredPointContextMenuAciton(int id)
    {
        if (_Device != null)
        {
            Log.Information("M2StoredPointsViewModel - Delete Stored Point Context Menu (Device {Device}) ID:{ID}", _Device.ConnectionName, id);

            _Device.Interface.DeleteMemoryPointFromID(id);
        }
        else
        {
            Log.Information("M2StoredPointsViewModel - Delete Stored Point Context Menu NULL");
        }
    }

    private void GotoStoredPointContextMenuAction(int id)
    {
        if (_Device != null)
        {
            Log.Information("M2StoredPointsViewModel - Goto Stored Point Context Menu (Device {Device}) ID:{ID}", _Device.ConnectionName, id);

            //
            // Find the index from the given ID
            //
            int? ix = null;
            // This is the same Id-to-index lookup as the selection-based goto, but it uses the Id
            // passed in by the point's own command.
            for (int i = 0; i < Points.Count; i++)
            {
                if (Points[i].Id == id)
                {
                    ix = i;
                    break;
                }
            }
            //
            // Only goto store point if found
            //
            if (ix != null)
            {
                _Device.Interface.GotoMemoryPoint((int)ix);
            }
        }
        else
        {
            Log.Information("M2StoredPointsViewModel - Goto Stored Point Context Menu NULL");
        }
    }

    public void EndEdit()
    {
    }

    /// <summary>
    /// Acts on whatever is currently Selected, not on the row that was tapped.
    /// </summary>
    public void DoubleTapGoto()
    {
        Log.Information("M2StoredPointsViewModel - Double Tap Goto");
        GotoStoredPointCommandMethod();
    }

    //
    // Auto Run
    //
    private void PlayPauseAutoRun()
    {
        this.RaisePropertyChanged(nameof(CyclesMessage));

        // Pausing only requests cancellation and keeps the index and cycle count. Because
        // _AutoRunRunning is cleared, the worker does not advance past the point it is on. For
        // example, pausing while dwelling at index 2 leaves the index at 2, so the next play moves
        // to point 2 again.
        if (_AutoRun.IsBusy)
        {
            _AutoRun.CancelAsync();
            _AutoRunRunning = false;
        }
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

    private void StopAutoRun(bool stopRequested)
    {
        // The running flag and the index are reset under the lock so that a worker finishing its
        // step cannot move the index on after the reset.
        lock (_AutoRunLock)
        {
            _AutoRunRunning = false;
            _AutoRunNextIndex = 0;
        }
        AutoRunCycles = 0;
        this.RaisePropertyChanged(nameof(CyclesMessage));

        if (_AutoRun.IsBusy)
        {
            _AutoRun.CancelAsync();
        }

        // Stopping from the UI also halts the device's motion.
        if (!stopRequested)
        {
            _Device?.Stop();
        }
        this.RaisePropertyChanged(nameof(AutoRunRunning));

        if (Points != null)
        {
            foreach (M2StoredPointViewModel p in Points)
            {
                p.IsAutoRunTarget = false;
                p.IsAutoRunWaitingAt = false;
            }
        }
    }

    private M2StoredPointViewModel? AutoRunGetPoint()
    {
        M2StoredPointViewModel? ret = null;
        if ((Points != null) && (Points.Count > 0))
        {
            if (_AutoRunNextIndex != null && (_AutoRunNextIndex >= 0) && (_AutoRunNextIndex < Points.Count))
            {
                ret = Points[(int)_AutoRunNextIndex];
            }
            else
            {
                ret = Points.First();
                _AutoRunNextIndex = 0;
            }
        }

        return ret;
    }

    /// <summary>
    /// Runs on the worker thread. Cancellation is checked only at the top of the loop, so a move
    /// and its dwell always finish before a pause or stop takes effect.
    /// </summary>
    private void AutoRun_DoWork(object? sender, DoWorkEventArgs e)
    {
        BackgroundWorker? worker = sender as BackgroundWorker;

        if ((worker != null) && (_Device != null))
        {
            while (!worker.CancellationPending)
            {
                // An empty list ends the worker at once.
                if (Points == null || Points.Count == 0)
                {
                    // No points to run - exit work loop
                    return;
                }

                if (_AutoRunNextIndex == null || _AutoRunNextIndex < 0)
                {
                    _AutoRunNextIndex = 0;
                }
                else if (_AutoRunNextIndex >= Points.Count)
                {
                    _AutoRunNextIndex = 0;
                    AutoRunCycles++;
                    if (AutoRunIndefinitely == false && AutoRunCycles >= _NumberOfCyclesToRun)
                    {
                        StopAutoRun();
                        _AutoRunNextIndex = 0;
                        return;
                    }
                }

                int ix = (int)_AutoRunNextIndex;
                // Blocks the worker until the UI thread reads the list. The bounds are checked
                // again there because a reload may have shrunk the list; a null result loops back,
                // and the next pass through the top sees the index at or past Count and wraps.
                M2StoredPointViewModel? point = Dispatcher.UIThread.InvokeAsync<M2StoredPointViewModel?>(() => ix < Points.Count ? Points[ix] : null).Result;
                if (point == null)
                {
                    continue;
                }
                _Device.Interface.GotoMemoryPoint(ix);
                point.IsAutoRunTarget = true;

                // Without this pause, the wait below could read IsMoving before the move has begun
                // and skip straight to the dwell.
                System.Threading.Thread.Sleep(100);  // Give time to start moving

                // Wait until not moving
                while (_Device.VolatileInfo != null && _Device.VolatileInfo.IsMoving)
                {
                    System.Threading.Thread.Sleep(10);  // Give time to complete move
                }

                point.IsAutoRunTarget = false;
                point.IsAutoRunWaitingAt = true;
                // The delay is read at this moment, so an edit made during a run applies from the
                // next dwell.
                System.Threading.Thread.Sleep(_DelayMilliSeconds); // Pause while at point

                point.IsAutoRunWaitingAt = false;
                lock (_AutoRunLock)
                {
                    // A pause or stop clears the flag, which leaves the index where it is so the
                    // run can resume from the same point.
                    if (_AutoRunRunning)
                    {
                        _AutoRunNextIndex = ix + 1;
                    }
                }
            }
        }
    }

}
