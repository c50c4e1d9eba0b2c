/*
 * Drives the firmware update dialog from events raised by GlobalDevices. The constructor
 * subscribes to those events, and UpdateCommand starts the update. Events then move the state
 * through FindingLoaders, Updating and Finalising to Complete or Error. Each state is exposed as a
 * boolean property, and progress is exposed as a whole percentage with matching text.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using Obvavia.Update;
using Serilog;
using System;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Obvavia.LinLab3.ViewModels
{
    public class UpdateViewModel : ViewModelBase
    {
        private enum UpdateState
        {
            Instructions,
            FindingLoaders,
            Updating,
            Finalising,
            Complete,
            Error
        }

        /// <summary>
        /// Single source for all six UpdateStateIs properties.
        /// </summary>
        private UpdateState _UpdateState;

        private int _Progress;
        private int _FinalisingProgress;
        private string _Errors;

        #region Constructors

        public UpdateViewModel()
        {
            _UpdateState = UpdateState.Instructions;

            // Both commands are created with no can-execute condition, so the button state does
            // not depend on the update state.
            UpdateCommand = ReactiveCommand.Create(Update);
            CloseCommand = ReactiveCommand.Create<Window>(WindowClose);

            GlobalDevices.UpdateFindingLoaders += GlobalDevices_UpdateFindingLoaders;
            GlobalDevices.UpdateStarted += GlobalDevices_UpdateStarted;
            GlobalDevices.ProgressChanged += GlobalDevices_ProgressChanged;
            GlobalDevices.FinalisingProgressChanged += GlobalDevices_FinalisingProgressChanged;
            GlobalDevices.FinalisingUpdate += GlobalDevices_FinalisingUpdate;
            GlobalDevices.UpdateComplete += GlobalDevices_UpdateComplete;
        }

        #endregion Constructors

        #region Public Properties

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

        #endregion Public Properties

        #region Commands

        public ReactiveCommand<Unit, Unit> UpdateCommand { get; }
        public ReactiveCommand<Window, Unit> CloseCommand { get; }

        #endregion Commands

        #region Event Handlers

        private void GlobalDevices_UpdateFindingLoaders(object? sender, EventArgs e)
        {
            Log.Information("GlobalDevices_UpdateFindingLoaders");
            SetUpdateState(UpdateState.FindingLoaders);
        }

        private void GlobalDevices_UpdateStarted(object? sender, EventArgs e)
        {
            Log.Information("GlobalDevices_UpdateStarted");
            SetUpdateState(UpdateState.Updating);
        }

        private void GlobalDevices_ProgressChanged(object? sender, ProgressEventArgs e)
        {
            // Progress arrives as a fraction and is truncated to a whole percent: 0.456 becomes
            // 45.
            _Progress = (int)(e.Progress * 100);

            Log.Information("GlobalDevices_ProgressChanged {Progress}", _Progress);

            // Both the number and its text depend on _Progress, so both are raised.
            this.RaisePropertyChanged(nameof(Progress));
            this.RaisePropertyChanged(nameof(ProgressText));
        }

        private void GlobalDevices_FinalisingProgressChanged(object? sender, ProgressEventArgs e)
        {
            _FinalisingProgress = (int)(e.Progress * 100);

            Log.Information("GlobalDevices_FinalisingProgressChanged {Progress}", _FinalisingProgress);

            this.RaisePropertyChanged(nameof(FinalisingProgress));
            this.RaisePropertyChanged(nameof(FinalisingProgressText));
        }

        private void GlobalDevices_FinalisingUpdate(object? sender, EventArgs e)
        {
            Log.Information("GlobalDevices_FinalisingUpdate");
            SetUpdateState(UpdateState.Finalising);
        }

        private void GlobalDevices_UpdateComplete(object? sender, EventArgs e)
        {
            Log.Information("GlobalDevices_UpdateComplete");

            // A null or empty error list counts as success.
            if (GlobalDevices.UpdateErrors == null || GlobalDevices.UpdateErrors.Count == 0)
            {
                SetUpdateState(UpdateState.Complete);
                return;
            }

            // The state is set to Error before the error text is built; Errors is raised
            // separately once the text is ready.
            SetUpdateState(UpdateState.Error);

            StringBuilder sb = new StringBuilder();

            foreach (string error in GlobalDevices.UpdateErrors)
            {
                // Each error becomes its own "- message" line, so the property holds a
                // newline-separated list.
                sb.AppendFormat("- {0}\n", error);
            }

            _Errors = sb.ToString();

            this.RaisePropertyChanged(nameof(Errors));
        }

        #endregion Event Handlers

        #region Actions

        private void Update()
        {
            GlobalDevices.StartUpdate();
        }

        private void WindowClose(Window window)
        {
            // Posted to the UI thread, so the window is hidden and closed there after the command
            // returns.
            Dispatcher.UIThread.Post(() =>
            {
                Thread.Sleep(5);
                window.Hide();
                window.Close();
            });
        }

        #endregion Actions

        #region Helper Functions

        /// <summary>
        /// All six booleans are derived from the one field, so every one is raised; raising only
        /// the new state would leave the old one showing true.
        /// </summary>
        private void SetUpdateState(UpdateState state)
        {
            _UpdateState = state;

            this.RaisePropertyChanged(nameof(UpdateStateIsInstructions));
            this.RaisePropertyChanged(nameof(UpdateStateIsFindingLoaders));
            this.RaisePropertyChanged(nameof(UpdateStateIsUpdating));
            this.RaisePropertyChanged(nameof(UpdateStateIsFinalising));
            this.RaisePropertyChanged(nameof(UpdateStateIsComplete));
            this.RaisePropertyChanged(nameof(UpdateStateIsError));
        }

        #endregion Helper Functions
    }
}
