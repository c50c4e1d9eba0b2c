/*
 * Drives device velocity from on-screen joysticks. Four SingleJoystickViewModel instances each get
 * a callback that receives a deflection pair, scales one component by 230000 and Sensitivity,
 * rounds it to an int velocity and sends it only when it differs from the last value sent. The XY
 * and Z pads share one VelocityXYZ call, so moving either pad sends all three components, while A
 * and C each use a single-axis Velocity call. With a device, the window widens when an A or C axis
 * exists, and device events keep the title and the per-axis enabled flags current.
 */
using ReactiveUI;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System;
using Obvavia.LinLab3.Util;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using CsvHelper;
using CsvHelper.Configuration;
using DynamicData;
using DynamicData.Binding;



namespace Obvavia.LinLab3.ViewModels
{
    public class JoyViewModel : ViewModelBase
    {    
        private Obvavia.Motion8.Motion8Device _Motion8;

        private SingleJoystickViewModel _XYViewModel;
        private SingleJoystickViewModel _ZViewModel;
        private SingleJoystickViewModel _AViewModel;
        private SingleJoystickViewModel _CViewModel;

        private int _X;
        private int _Y;
        private int _Z;
        private int _A;
        private int _C;

        /// <summary>
        /// Last velocity sent per axis; starts at 0, so a first callback that computes 0 sends
        /// nothing.
        /// </summary>
        private int _LastX;
        private int _LastY;
        private int _LastZ;
        private int _LastA;
        private int _LastC;

        /// <summary>
        /// Multiplier on joystick deflection; set to 1 only in the device constructor, so with the
        /// parameterless constructor alone it stays 0 and every computed velocity is 0.
        /// </summary>
        private double _Sensitivity;

        private string _Title;

        private double _Width;

        private bool _XEnabled;
        private bool _YEnabled;
        private bool _ZEnabled;
        private bool _AEnabled;
        private bool _CEnabled;


        


        public JoyViewModel()
        {
            _Title = "";
            // Default width; the device constructor raises it to 1200 when the device has an A or
            // C axis.
            _Width = 800;

            // Each joystick view model calls back into this instance with its deflection, and the
            // callback chooses which component is used.
            _XYViewModel = new SingleJoystickViewModel(XYProcess);
            _ZViewModel = new SingleJoystickViewModel(ZProcess);
            _AViewModel = new SingleJoystickViewModel(AProcess);
            _CViewModel = new SingleJoystickViewModel(CProcess);
        }

        public JoyViewModel(Motion8Device motion):
            this()
        {
            _Motion8 = motion;
            _Sensitivity = 1;

            if (_Motion8 != null)
            {
                _Motion8.SettingChanged += Motion8_SettingChanged;
                _Motion8.NewDroData += Motion8_NewDroData;
                ReloadTitle();

                if ((_Motion8.HasC || _Motion8.HasA))
                {
                    Width = 1200;
                }
            }
        }


        

        public string Title
        {
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        

        public double Width
        {
            get => _Width;
            set => this.RaiseAndSetIfChanged(ref _Width, value);
        }

        

        public SingleJoystickViewModel XYViewModel
        {
            get => _XYViewModel;
            set => this.RaiseAndSetIfChanged(ref _XYViewModel, value);
        }

       

        public SingleJoystickViewModel ZViewModel
        {
            get => _ZViewModel;
            set => this.RaiseAndSetIfChanged(ref _ZViewModel, value);
        }

   

        public SingleJoystickViewModel AViewModel
        {
            get => _AViewModel;
            set => this.RaiseAndSetIfChanged(ref _AViewModel, value);
        }

        

        public SingleJoystickViewModel CViewModel
        {
            get => _CViewModel;
            set => this.RaiseAndSetIfChanged(ref _CViewModel, value);
        }

       

        public double Sensitivity
        {
            get => _Sensitivity;
            set => this.RaiseAndSetIfChanged(ref _Sensitivity, value);
        }

        

        public bool XEnabled
        {
            get => _XEnabled;
            set => this.RaiseAndSetIfChanged(ref _XEnabled, value);
        }

        

        public bool YEnabled
        {
            get => _YEnabled;
            set => this.RaiseAndSetIfChanged(ref _YEnabled, value);
        }

        

        public bool ZEnabled
        {
            get => _ZEnabled;
            set => this.RaiseAndSetIfChanged(ref _ZEnabled, value);
        }

     

        public bool AEnabled
        {
            get => _AEnabled;
            set => this.RaiseAndSetIfChanged(ref _AEnabled, value);
        }

     

        public bool CEnabled
        {
            get => _CEnabled;
            set => this.RaiseAndSetIfChanged(ref _CEnabled, value);
        }



        

        private void ReloadTitle()
        {
            Title = WindowTitle.Get("Virtual_Joystick", _Motion8);
        }

        private void Motion8_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                ReloadTitle();
            }
        }


       

        

        

        private void SendXYZToDevice()
        {
            // Resends all three components when any one changed, so a Z change also re-sends the
            // current X and Y.
            if (_LastX != _X || _LastY != _Y || _LastZ != _Z)
            {
                // With no device the call is skipped, but the last values are still updated.
                _Motion8?.VelocityXYZ(_X, _Y, _Z);

                _LastX = _X;
                _LastY = _Y;
                _LastZ = _Z;
            }
        }

        private void SendCToDevice()
        {
            if (_LastC != _C)
            {
                _Motion8?.Velocity(Axis.C, _C);
                
                _LastC = _C;
            }
        }

        private void SendAToDevice()
        {
            if (_LastA != _A)
            {
                _Motion8?.Velocity(Axis.A, _A);
                
                _LastA = _A;
            }
        }

        

        public void XYProcess(double x, double y)
        {
            // Example: x = 0.5 with Sensitivity 1 gives 115000; Math.Round rounds halves to the
            // even integer.
            _X = (int)Math.Round(x * 230000 * _Sensitivity);
            _Y = (int)Math.Round(y * 230000 * _Sensitivity);

            SendXYZToDevice();
        }

        public void ZProcess(double x, double y)
        {
            // Only the y component of the Z pad is used; x is ignored, as it is for A and C.
            _Z = (int)Math.Round(y * 230000 * _Sensitivity);

            SendXYZToDevice();
        }

        public void AProcess(double x, double y)
        {
            _A = (int)Math.Round(y * 230000 * _Sensitivity);

            SendAToDevice();
        }

        public void CProcess(double x, double y)
        {
            _C = (int)Math.Round(y * 230000 * _Sensitivity);

            SendCToDevice();
        }

        private void Motion8_NewDroData(object sender, DeviceDroDataEventArgs e)
        {
            // A missing axis entry, or an IsEnabled other than true, yields false for that axis.
            XEnabled = (e.Values.X != null && e.Values.X.IsEnabled == true);
            YEnabled = (e.Values.Y != null && e.Values.Y.IsEnabled == true);
            ZEnabled = (e.Values.Z != null && e.Values.Z.IsEnabled == true);
            AEnabled = (e.Values.A != null && e.Values.A.IsEnabled == true);
            CEnabled = (e.Values.C != null && e.Values.C.IsEnabled == true);
        }
    }
   
}
