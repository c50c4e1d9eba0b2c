/*
 * Runs a four-step wizard that calibrates the follow devices against the master device found by
 * FollowController. Each press of Next calls HandleNext, which acts on the current _Step (setting
 * offsets, then recording three calibration points from the master's position) and then calls
 * SetStep, which changes the prompt and button text and starts or stops the polling timer. During
 * steps 1 and 2, timer ticks marshal PollMaster onto the UI thread, and PollMaster shows how far
 * the master has moved along X or Y since the step began. Calibration ends when HandleNext
 * finishes step 3 or when Cancel runs; both clear the parent's Calibrating flag.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Timers;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Serilog;

namespace Obvavia.LinLab3.ViewModels
{
    public class FollowCalibrationViewModel : ViewModelBase
    {
        private FollowViewModel _Parent;

        /// <summary>
        /// Current wizard step, 0 to 3; it picks both the texts SetStep shows and the action
        /// HandleNext takes on the next press.
        /// </summary>
        private int _Step;

        private string _Message;

        private bool _DisplayDelta;

        private string _DeltaLabel;

        private string _DeltaContent;

        private string _ButtonContent;

        private bool _TargetDeltaHit;

        private Timer _Timer;

        /// <summary>
        /// Baseline master position that the live delta is measured from; it is re-read on entering
        /// steps 1 and 2, and it is null if no master answered at that moment.
        /// </summary>
        private Xyz<int> _ZeroMaster;

        /// <summary>
        /// Threshold in displayed units (raw position difference divided by 100); TargetDeltaHit
        /// turns true once the delta reaches it.
        /// </summary>
        private double _MinimumTargetDelta;

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public ReactiveCommand<Unit, Unit> NextCommand { get; }

        public string Message
        {
            get { return _Message; }
            set { this.RaiseAndSetIfChanged(ref _Message, value); }
        }

        public bool DisplayDelta
        {
            get { return _DisplayDelta; }
            set { this.RaiseAndSetIfChanged(ref _DisplayDelta, value); }
        }

        public string DeltaLabel
        {
            get { return _DeltaLabel; }
            set { this.RaiseAndSetIfChanged(ref _DeltaLabel, value); }
        }

        public string DeltaContent
        {
            get { return _DeltaContent; }
            set { this.RaiseAndSetIfChanged(ref _DeltaContent, value); }
        }

        public bool TargetDeltaHit
        {
            get { return _TargetDeltaHit; }
            set { this.RaiseAndSetIfChanged(ref _TargetDeltaHit, value); }
        }

        public string ButtonContent
        {
            get { return _ButtonContent; }
            set { this.RaiseAndSetIfChanged(ref _ButtonContent, value); }
        }

        public FollowCalibrationViewModel(FollowViewModel parent)
        {
            _Parent = parent;
            CancelCommand = ReactiveCommand.Create(Cancel);
            NextCommand = ReactiveCommand.Create(Next);
            _MinimumTargetDelta = 2000.0;
            _Timer = new Timer();
            // Poll ten times a second while a delta is on screen.
            _Timer.Interval = 100.0;
            // Elapsed runs on a thread-pool thread, so each tick's work is scheduled onto the UI
            // thread.
            _Timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// The parent calls this every time Calibrating is set true, so each run restarts at step 0
        /// with the timer stopped before the master is looked up again.
        /// </summary>
        public void Initialise()
        {
            SetStep(0);
            FollowController.FindMaster();
            IFollow iFollow = FollowController.Master;
        }

        /// <summary>
        /// Stops polling before leaving, so no scheduled PollMaster keeps reading the master after
        /// the wizard closes; _Step is reset by the next Initialise.
        /// </summary>
        private void Cancel()
        {
            _Timer.Stop();
            _Parent.Calibrating = false;
        }

        private void Next()
        {
            HandleNext();
        }

        /// <summary>
        /// Step values other than 0 to 3 only store _Step and leave the display untouched.
        /// </summary>
        private void SetStep(int step)
        {
            _Step = step;
            switch (step)
            {
                case 0:
                    Message = DynamicResource.GetString("FollowCalibrate_Step1");
                    ButtonContent = DynamicResource.GetString("Next");
                    DisplayDelta = false;
                    _Timer.Stop();
                    break;
                case 1:
                    // The baseline is taken before the timer starts, so the first poll measures
                    // movement since this step began rather than since the previous one.
                    ZeroMaster();
                    Message = DynamicResource.GetString("FollowCalibrate_Step2");
                    ButtonContent = DynamicResource.GetString("Next");
                    DisplayDelta = true;
                    DeltaLabel = DynamicResource.GetString("FollowCalibrate_DeltaX");
                    _Timer.Start();
                    break;
                case 2:
                    ZeroMaster();
                    Message = DynamicResource.GetString("FollowCalibrate_Step3");
                    ButtonContent = DynamicResource.GetString("Next");
                    DisplayDelta = true;
                    DeltaLabel = DynamicResource.GetString("FollowCalibrate_DeltaY");
                    _Timer.Start();
                    break;
                case 3:
                    Message = DynamicResource.GetString("FollowCalibrate_Step4");
                    ButtonContent = DynamicResource.GetString("Finish");
                    DisplayDelta = false;
                    _Timer.Stop();
                    break;
            }
        }

        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            RxApp.MainThreadScheduler.Schedule(() => PollMaster());
        }

        private void PollMaster()
        {
            // Polling stops itself once the delta is hidden or the master is gone, which covers
            // ticks already queued when a step switches off the display.
            if (!DisplayDelta || FollowController.Master == null)
            {
                _Timer.Stop();
                return;
            }

            // Covers the case where ZeroMaster found no master on step entry: the first successful
            // poll becomes the baseline, so the delta starts at 0.
            if (_ZeroMaster == null)
            {
                _ZeroMaster = FollowController.Master.GetFollowPosition();
            }

            double delta = 0.0;
            Xyz<int> followPosition = FollowController.Master.GetFollowPosition();
            switch (_Step)
            {
                case 1:
                    // Example: baseline X = 1000 and current X = 201000 give |200000 / 100.0| =
                    // 2000.0, which is shown as "2000.0" and meets the 2000 threshold.
                    delta = Math.Abs((followPosition.X - _ZeroMaster.X) / 100.0);
                    break;
                case 2:
                    delta = Math.Abs((followPosition.Y - _ZeroMaster.Y) / 100.0);
                    break;
            }

            SetDeltaContent(delta);
        }

        private void SetDeltaContent(double delta)
        {
            // Inclusive test, so a delta of exactly 2000.0 already counts as reached.
            TargetDeltaHit = _MinimumTargetDelta <= delta;
            DeltaContent = $"{delta:0.0}";
        }

        private void ZeroMaster()
        {
            _ZeroMaster = FollowController.Master?.GetFollowPosition();
        }

        /// <summary>
        /// With no master, Next does nothing and the wizard stays on its step. TargetDeltaHit is
        /// not checked here, so a press advances whatever the delta shows.
        /// </summary>
        private void HandleNext()
        {
            if (FollowController.Master == null)
            {
                return;
            }

            switch (_Step)
            {
                case 0:
                    {
                        // Step 0 sets the offset on every visible device, including the master,
                        // and logs the position each reports afterwards.
                        foreach (FollowDeviceViewModel checkDevice in _Parent.Devices)
                        {
                            checkDevice.Follow.SetFollowOffset();
                            var position = checkDevice.Follow.GetFollowPosition();
                            Log.Information("Follow Offset {Device}, {X}, {Y}, {Z}", checkDevice.Description, position.X, position.Y, position.Z);
                        }

                        SetStep(1);
                        break;
                    }
                case 1:
                    {
                        // The master position at the moment Next is pressed becomes the first
                        // calibration point for every non-master device.
                        var master = FollowController.Master.GetFollowPosition();
                        Log.Information("Follow Calibrate S2 master({Device}) {X}, {Y}, {Z}", FollowController.Master.Description, master.X, master.Y, master.Z);

                        // Only devices in the parent's visible list are calibrated, and the master
                        // itself is skipped.
                        foreach (FollowDeviceViewModel followDevice in _Parent.Devices)
                        {
                            if (!followDevice.FollowMaster)
                            {
                                followDevice.Follow.FollowCalibratePoint1(master);
                                var position = followDevice.Follow.GetFollowPosition();
                                Log.Information("Follow Calibrate S2 {Device}, {X}, {Y}, {Z}", followDevice.Description, position.X, position.Y, position.Z);
                            }
                        }

                        SetStep(2);
                        break;
                    }
                case 2:
                    {
                        var master = FollowController.Master.GetFollowPosition();
                        Log.Information("Follow Calibrate S3 master({Device}) {X}, {Y}, {Z}", FollowController.Master.Description, master.X, master.Y, master.Z);

                        foreach (FollowDeviceViewModel followDevice in _Parent.Devices)
                        {
                            if (!followDevice.FollowMaster)
                            {
                                // The second point is taken after the user has moved along Y,
                                // since step 2 measured Y movement.
                                followDevice.Follow.FollowCalibratePoint2(master);
                                var position = followDevice.Follow.GetFollowPosition();
                                Log.Information("Follow Calibrate S3 {Device}, {X}, {Y}, {Z}", followDevice.Description, position.X, position.Y, position.Z);
                            }
                        }

                        SetStep(3);
                        break;
                    }
                case 3:
                    {
                        var master = FollowController.Master.GetFollowPosition();
                        Log.Information("Follow Calibrate S4 master({Device}) {X}, {Y}, {Z}", FollowController.Master.Description, master.X, master.Y, master.Z);

                        foreach (FollowDeviceViewModel followDevice in _Parent.Devices)
                        {
                            if (!followDevice.FollowMaster)
                            {
                                // The third point completes each device's calibration; its
                                // resulting reverse-Z flag and matrix are then logged.
                                followDevice.Follow.FollowCalibratePoint3(master);
                                var position = followDevice.Follow.GetFollowPosition();
                                bool reverseZ = followDevice.Follow.GetFollowReverseZ();
                                var matrix = followDevice.Follow.GetFollowMatrix();
                                Log.Information("Follow Calibrate S4 {Device}, {X}, {Y}, {Z}", followDevice.Description, position.X, position.Y, position.Z);
                                Log.Information("Follow Calibrate S4 {Device}, {ReverseZ}", followDevice.Description, reverseZ);
                                Log.Information("Follow Calibrate S4 {Device}, {Matrix}", followDevice.Description, matrix);
                            }
                        }

                        // Clearing Calibrating closes the wizard. The timer is already stopped
                        // because step 3 turned it off.
                        _Parent.Calibrating = false;
                        break;
                    }
            }
        }
    }
}
