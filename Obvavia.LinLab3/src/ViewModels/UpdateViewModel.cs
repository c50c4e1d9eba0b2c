/*
 * Drives an update window through its stages by listening to GlobalDevices update events. The
 * Update command asks GlobalDevices to start, and each event then sets a single state to finding
 * loaders, updating, finalising, complete or error. Each state is exposed as a boolean so the view
 * can show one panel per stage. Progress events supply fractions that are stored and shown as
 * whole percentages. The handlers are subscribed to static events in the constructor.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using Obvavia.Update;
using Serilog;
using System;
using System.Reactive;
using System.Text;
using System.Threading;

namespace Obvavia.LinLab3.ViewModels;

public class UpdateViewModel : ViewModelBase
{
    enum UpdateState
    {
        /// <summary>
        /// Instructions is the starting state and stays until the first update event arrives.
        /// </summary>
        Instructions = 0,
        FindingLoaders,
        Updating,
        Finalising,
        Complete,
        Error,
    }

    UpdateState _UpdateState;
    int _Progress, _FinalisingProgress;
    string? _Errors;

    public UpdateViewModel()
    {
        _UpdateState = UpdateState.Instructions;

        UpdateCommand = ReactiveCommand.Create(Update);
        CloseCommand = ReactiveCommand.Create<Window>(WindowClose);

        GlobalDevices.UpdateFindingLoaders += GlobalDevices_UpdateFindingLoaders;
        GlobalDevices.UpdateStarted += GlobalDevices_UpdateStarted;
        GlobalDevices.ProgressChanged += GlobalDevices_ProgressChanged;
        GlobalDevices.FinalisingProgressChanged += GlobalDevices_FinalisingProgressChanged;
        GlobalDevices.FinalisingUpdate += GlobalDevices_FinalisingUpdate;
        GlobalDevices.UpdateComplete += GlobalDevices_UpdateComplete;
    }

    //Binding properties

    public bool UpdateStateIsInstructions => _UpdateState == UpdateState.Instructions;
    public bool UpdateStateIsFindingLoaders => _UpdateState == UpdateState.FindingLoaders;
    public bool UpdateStateIsUpdating => _UpdateState == UpdateState.Updating;
    public bool UpdateStateIsFinalising => _UpdateState == UpdateState.Finalising;
    public bool UpdateStateIsComplete => _UpdateState == UpdateState.Complete;
    public bool UpdateStateIsError => _UpdateState == UpdateState.Error;
    public int Progress => _Progress;
    public string ProgressText => $"{_Progress}%";
    public int FinalisingProgress => _FinalisingProgress;
    public string FinalisingProgressText => $"{_FinalisingProgress}%";
    public string? Errors => _Errors;

    //Button Commands

    public ReactiveCommand<Unit, Unit> UpdateCommand { get; }
    public ReactiveCommand<Window, Unit> CloseCommand { get; }

    void Update()
    {
        GlobalDevices.StartUpdate();
    }

    void WindowClose(Window window)
    {
        // Hiding and closing are queued on the UI thread rather than run inline. The 5 ms sleep
        // blocks that thread briefly before the window is hidden and closed.
        Dispatcher.UIThread.Post(() =>
        {
            Thread.Sleep(5);
            window.Hide();
            window.Close();
        });
    }

    /// <summary>
    /// Raises change notifications for all six flags because one state change flips two of them;
    /// raising only the new flag would leave the old panel visible.
    /// </summary>
    void SetUpdateState(UpdateState state)
    {
        _UpdateState = state;

        this.RaisePropertyChanged(nameof(UpdateStateIsInstructions));
        this.RaisePropertyChanged(nameof(UpdateStateIsFindingLoaders));
        this.RaisePropertyChanged(nameof(UpdateStateIsUpdating));
        this.RaisePropertyChanged(nameof(UpdateStateIsFinalising));
        this.RaisePropertyChanged(nameof(UpdateStateIsComplete));
        this.RaisePropertyChanged(nameof(UpdateStateIsError));
    }

    void GlobalDevices_UpdateFindingLoaders(object? sender, EventArgs e)
    {
        Log.Information(nameof(GlobalDevices_UpdateFindingLoaders));

        SetUpdateState(UpdateState.FindingLoaders);
    }

    void GlobalDevices_UpdateStarted(object? sender, EventArgs e)
    {
        Log.Information(nameof(GlobalDevices_UpdateStarted));

        SetUpdateState(UpdateState.Updating);
    }

    void GlobalDevices_ProgressChanged(object? sender, ProgressEventArgs e)
    {
        // The cast truncates, so a fraction of 0.457 becomes 45 and 0.999 becomes 99. 100 appears
        // only when the fraction reaches 1.0.
        _Progress = (int)(e.Progress * 100);

        Log.Information("GlobalDevices_ProgressChanged {Progress}", _Progress);

        // Both properties are notified because ProgressText is computed from _Progress.
        this.RaisePropertyChanged(nameof(Progress));
        this.RaisePropertyChanged(nameof(ProgressText));
    }

    void GlobalDevices_FinalisingProgressChanged(object? sender, ProgressEventArgs e)
    {
        _FinalisingProgress = (int)(e.Progress * 100);

        Log.Information("GlobalDevices_FinalisingProgressChanged {Progress}", _FinalisingProgress);

        this.RaisePropertyChanged(nameof(FinalisingProgress));
        this.RaisePropertyChanged(nameof(FinalisingProgressText));
    }

    void GlobalDevices_FinalisingUpdate(object? sender, EventArgs e)
    {
        Log.Information(nameof(GlobalDevices_FinalisingUpdate));

        SetUpdateState(UpdateState.Finalising);
    }

    void GlobalDevices_UpdateComplete(object? sender, EventArgs e)
    {
        Log.Information(nameof(GlobalDevices_UpdateComplete));

        // A null or empty error list counts as success.
        if (GlobalDevices.UpdateErrors != null && GlobalDevices.UpdateErrors.Count > 0)
        {
            SetUpdateState(UpdateState.Error);

            StringBuilder sb = new StringBuilder();

            foreach (string err in GlobalDevices.UpdateErrors)
            {
                // Each error becomes its own "- " line ending in a newline.
                sb.AppendFormat("- {0}\n", err);
            }

            _Errors = sb.ToString();
            this.RaisePropertyChanged(nameof(Errors));
        }
        else
        {
            SetUpdateState(UpdateState.Complete);
        }
    }
}
