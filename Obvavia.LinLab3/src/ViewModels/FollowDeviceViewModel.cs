/*
 * Wraps one IFollow device for binding. It passes Description, FollowEnable and FollowMaster
 * through to the device and re-raises the device's own change notifications for those three names.
 * It also keeps a selected index into a fixed three-entry mode list in step with the FollowMode
 * value, writing any mode change to the device.
 */
using System.ComponentModel;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Serilog;

namespace Obvavia.LinLab3.ViewModels
{
    public class FollowDeviceViewModel : ViewModelBase
    {
        private readonly IFollow _Follow;

        /// <summary>
        /// Local copy of the mode last written to the device; it starts at the enum default and is
        /// not read back from _Follow.
        /// </summary>
        private FollowMode _Mode;

        private int _ModeSelectedIndex;

        private readonly StringValuePair<FollowMode>[] _ModeList;

        private bool _Hide;

        public string Description
        {
            get { return _Follow.Description; }
        }

        public IFollow Follow
        {
            get { return _Follow; }
        }

        public bool FollowEnable
        {
            get
            {
                return _Follow.FollowEnable;
            }

            // Writes straight to the device and logs the change; the notification is raised here
            // whatever the device does.
            set
            {
                Log.Information("FollowDeviceViewModel - FollowEnable: {Enable}, (Device {Device})", value, _Follow.LoggingDeviceName);
                _Follow.FollowEnable = value;
                this.RaisePropertyChanged();
            }
        }

        public bool FollowMaster
        {
            get { return _Follow.FollowMaster; }
        }

        public StringValuePair<FollowMode>[] FollowModeList
        {
            get
            {
                return _ModeList;
            }
        }

        public int ModeSelectedIndex
        {
            get { return _ModeSelectedIndex; }
            set
            {
                SetFollowModeSelectedIndex(value);
            }
        }

        public FollowMode FollowMode
        {
            get
            {
                return _Mode;
            }
            set
            {
                SetFollowMode(value);
            }
        }

        public bool Hide
        {
            get { return _Hide; }
            set { this.RaiseAndSetIfChanged(ref _Hide, value); }
        }

        /// <summary>
        /// Subscribes to the device's PropertyChanged for the life of this object so UI bindings
        /// track changes made on the device side.
        /// </summary>
        public FollowDeviceViewModel(IFollow follow)
        {
            _Follow = follow;
            _Follow.PropertyChanged += Follow_PropertyChanged;
            // Order matters: each entry's position is the index that ModeSelectedIndex uses, e.g.
            // index 2 means FollowMode.Z.
            _ModeList = new StringValuePair<FollowMode>[3]
            {
            new StringValuePair<FollowMode>("XYZ", FollowMode.Xyz),
            new StringValuePair<FollowMode>("XY", FollowMode.Xy),
            new StringValuePair<FollowMode>("Z", FollowMode.Z)
            };

            // Hide is fixed at construction from HasNoAxes; the parent filters its visible list on
            // it once.
            Hide = follow.HasNoAxes;
        }

        /// <summary>
        /// Without a master there is no reference position, so the call is ignored.
        /// </summary>
        public void Zero()
        {
            IFollow iFollow = FollowController.Master;
            if (iFollow != null)
            {
                Zero(iFollow.GetFollowPosition());
            }
        }

        public void Zero(Xyz<int> masterPosition)
        {
            Log.Information("FollowDeviceViewModel - Zero, (Device {Device})", _Follow.LoggingDeviceName);
            _Follow.FollowZero(masterPosition);
        }

        /// <summary>
        /// Only these three names are relayed; a null name is dropped rather than treated as 'all
        /// properties'.
        /// </summary>
        private void Follow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null)
            {
                return;
            }

            if (e.PropertyName.Equals("Description"))
            {
                this.RaisePropertyChanged("Description");
            }
            else if (e.PropertyName.Equals("FollowEnable"))
            {
                this.RaisePropertyChanged("FollowEnable");
            }
            else if (e.PropertyName.Equals("FollowMaster"))
            {
                this.RaisePropertyChanged("FollowMaster");
            }
        }

        /// <summary>
        /// Example: FollowMode.Xy matches at i = 1, so index 1 is selected. A value not in the list
        /// leaves the selection unchanged.
        /// </summary>
        private void SetFollowMode(FollowMode map)
        {
            for (int i = 0; i < _ModeList.Length; i++)
            {
                if (_ModeList[i].Value == map)
                {
                    SetFollowModeSelectedIndex(i);
                }
            }
        }

        private void SetFollowModeSelectedIndex(int index)
        {
            // Repeat selections and out-of-range indices such as -1 or 3 are ignored, so no
            // duplicate notifications or device writes happen.
            if (_ModeSelectedIndex != index && index < _ModeList.Length && index >= 0)
            {
                _ModeSelectedIndex = index;
                this.RaisePropertyChanged("ModeSelectedIndex");
                FollowMode followMode = _ModeList[_ModeSelectedIndex].Value;
                // Both notifications are raised, so binding either the index or the mode keeps the
                // other in step; the device is written only when the mode actually changes.
                if (followMode != _Mode)
                {
                    _Mode = followMode;
                    _Follow.FollowMode = _Mode;
                    Log.Information("FollowDeviceViewModel - Mode:{X}, (Device {Device})", _Mode, _Follow.LoggingDeviceName);
                    this.RaisePropertyChanged("FollowMode");
                }
            }
        }
    }
}
