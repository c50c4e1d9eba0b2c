/*
 * Top-level follow page: it initialises FollowController, wraps each reported device in a
 * FollowDeviceViewModel and exposes only the non-hidden ones as Devices. Commands enable or
 * disable every visible device, zero them against the master, or open the calibration wizard by
 * setting Calibrating, which resets the wizard first.
 */
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;
using Obvavia.Motion8;

namespace Obvavia.LinLab3.ViewModels
{
    public class FollowViewModel : ViewModelBase
    {
        private FollowCalibrationViewModel _CalibrationViewModel;

        /// <summary>
        /// Every device that FollowController reported, hidden or not; Devices is filtered from
        /// this list.
        /// </summary>
        private readonly List<FollowDeviceViewModel> _AllDevices;

        private List<FollowDeviceViewModel> _Devices;

        private bool _Calibrating;

        public FollowCalibrationViewModel CalibrationViewModel
        {
            get { return _CalibrationViewModel; }
        }

        public List<FollowDeviceViewModel> Devices
        {
            get { return _Devices; }
        }

        public ReactiveCommand<Unit, Unit> EnableAllCommand { get; }

        public ReactiveCommand<Unit, Unit> DisableAllCommand { get; }

        public ReactiveCommand<Unit, Unit> CalibrateCommand { get; }

        public ReactiveCommand<Unit, Unit> ZeroCommand { get; }

        public bool Calibrating
        {
            get { return _Calibrating; }
            // Initialise runs before the flag is stored and on every true assignment, even when
            // already calibrating, so the wizard always restarts at step 0.
            set
            {
                if (value)
                {
                    _CalibrationViewModel.Initialise();
                }
                this.RaiseAndSetIfChanged(ref _Calibrating, value);
            }
        }

        public static bool AutoZero
        {
            get { return FollowController.AutoZero; }
            set { FollowController.AutoZero = value; }
        }

        public FollowViewModel()
        {
            FollowController.Initialize();

            _Devices = new List<FollowDeviceViewModel>();

            _AllDevices = new List<FollowDeviceViewModel>();

            // A null device collection yields an empty page rather than an error.
            if (FollowController.Devices != null)
            {
                foreach (IFollow follow in FollowController.Devices)
                {
                    _AllDevices.Add(new FollowDeviceViewModel(follow));
                }
            }

            RefreshNonHidden();

            EnableAllCommand = ReactiveCommand.Create(EnableAllCommandMethod);
            DisableAllCommand = ReactiveCommand.Create(DisableAllCommandMethod);
            CalibrateCommand = ReactiveCommand.Create(CalibrateCommandMethod);
            ZeroCommand = ReactiveCommand.Create(ZeroCommandMethod);

            // Assigning false does not touch _CalibrationViewModel, which is only created on the
            // next line; assigning true here would dereference null.
            Calibrating = false;

            _CalibrationViewModel = new FollowCalibrationViewModel(this);
        }

        /// <summary>
        /// A new list is built and announced because a plain List gives bindings no item-level
        /// change events.
        /// </summary>
        private void RefreshNonHidden()
        {
            _Devices = new List<FollowDeviceViewModel>();

            foreach (FollowDeviceViewModel follow in _AllDevices)
            {
                if (!follow.Hide)
                {
                    _Devices.Add(follow);
                }
            }

            this.RaisePropertyChanged("Devices");
        }

        private void EnableAllCommandMethod()
        {
            foreach (FollowDeviceViewModel device in _Devices)
            {
                device.FollowEnable = true;
            }
        }

        private void DisableAllCommandMethod()
        {
            foreach (FollowDeviceViewModel device in _Devices)
            {
                device.FollowEnable = false;
            }
        }

        private void CalibrateCommandMethod()
        {
            Calibrating = true;
        }

        /// <summary>
        /// The master's offset is set first, and its position is read after that, so every visible
        /// device, the master included if shown, is zeroed against that reading.
        /// </summary>
        private void ZeroCommandMethod()
        {
            IFollow iFollow = FollowController.Master;
            if (iFollow != null)
            {
                iFollow.SetFollowOffset();

                Xyz<int> xyz = iFollow.GetFollowPosition();

                foreach (FollowDeviceViewModel device in _Devices)
                {
                    device.Zero(xyz);
                }
            }
        }
    }
}
