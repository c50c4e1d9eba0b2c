/*
 * Holds the wheel magnet readings, an automatic gain and a magnitude for each of the X, Y and Z
 * wheels. They are parsed from a MAGNETS reply or set to zero when there is none. Values are
 * read-only once constructed.
 */
namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvomagnet_info
    {
        private readonly ushort _automatic_gain_x;
        private readonly ushort _magnitude_x;
        private readonly ushort _automatic_gain_y;
        private readonly ushort _magnitude_y;
        private readonly ushort _automatic_gain_z;
        private readonly ushort _magnitude_z;

        /// <summary>
        /// The reply is read as gain and magnitude pairs in X, Y, Z order at indexes 0 to 5. Any
        /// failure zeroes all six, so if index 4 is missing, the X and Y values already read are
        /// discarded too.
        /// </summary>
        public PatchPadEvomagnet_info(IResponseConverter response)
        {
            try
            {
                _automatic_gain_x = response.GetArgument<ushort>(0);
                _magnitude_x = response.GetArgument<ushort>(1);

                _automatic_gain_y = response.GetArgument<ushort>(2);
                _magnitude_y = response.GetArgument<ushort>(3);

                _automatic_gain_z = response.GetArgument<ushort>(4);
                _magnitude_z = response.GetArgument<ushort>(5);
            }
            catch
            {
                _automatic_gain_x = 0;
                _automatic_gain_y = 0;
                _automatic_gain_z = 0;

                _magnitude_x = 0;
                _magnitude_y = 0;
                _magnitude_z = 0;
            }
        }
        /// <summary>
        /// Fallback used when the device does not answer.
        /// </summary>
        public PatchPadEvomagnet_info()
        {
            _automatic_gain_x = 0;
            _automatic_gain_y = 0;
            _automatic_gain_z = 0;

            _magnitude_x = 0;
            _magnitude_y = 0;
            _magnitude_z = 0;
        }


        
        public ushort Wheel_AGC_X => _automatic_gain_x;
        public ushort Wheel_Magnitude_X => _magnitude_x;

        public ushort Wheel_AGC_Y => _automatic_gain_y;
        public ushort Wheel_Magnitude_Y => _magnitude_y;

        public ushort Wheel_AGC_Z => _automatic_gain_z;
        public ushort Wheel_Magnitude_Z => _magnitude_z;



        public override string ToString()
        {
            // The text lists all gains first and then all magnitudes, which differs from the
            // reply's pair order.
            return string.Format("AGC X: {0}, AGC Y: {1}, AGC Z: {2}, Mag X: {3}, Mag Y: {4}, Mag Z: {5}"
                , Wheel_AGC_X, Wheel_AGC_Y, Wheel_AGC_Z, Wheel_Magnitude_X, Wheel_Magnitude_Y, Wheel_Magnitude_Z);
        }
    }
    


} // End namespace
