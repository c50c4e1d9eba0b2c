/*
 * Holds one poll of the wheel positions and the last button event, parsed from a V reply. It is
 * handed to listeners through PatchPadEvoVolatileInfoEventArgs. Parsing errors are not caught
 * here, so a short or malformed reply throws out of the constructor to the device's tick handler.
 */
namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvoVolatileInfo
    {
        private readonly int _WheelPosX;
        private readonly int _WheelPosY;
        private readonly int _WheelPosZ;

        private readonly int _ButtonState;
        private readonly int _Button_id;



        public PatchPadEvoVolatileInfo(IResponseConverter response)
        {
            _WheelPosX = response.GetArgument<int>(0);
            _WheelPosY = response.GetArgument<int>(1);
            _WheelPosZ = response.GetArgument<int>(2);
            // Button data is optional. A reply with three or four arguments keeps the wheel values
            // and reports button ID and state as 0.
            if (response.Count >= 5)
            {
                _Button_id = response.GetArgument<int>(3);
                _ButtonState = response.GetArgument<int>(4);
            }
            else
            {
                _Button_id = 0;
                _ButtonState = 0;
            }

        }

        public int Wheel_X => _WheelPosX;
        public int Wheel_Y => _WheelPosY;
        public int Wheel_Z => _WheelPosZ;

        public int Button_State => _ButtonState;
        public int Button_ID => _Button_id;


        public override string ToString()
        {
            // The button ID is printed before the state, matching the reply order.
            return string.Format("Wheels - X: {0}, Y: {1}, Z: {2} Buttons {3}, {4}", _WheelPosX, _WheelPosY, _WheelPosZ, _Button_id, _ButtonState);
        }
    }

    public class PatchPadEvoVolatileInfoEventArgs: EventArgs
    {
        public PatchPadEvoVolatileInfo VolatileInfo { get; }

        public PatchPadEvoVolatileInfoEventArgs(PatchPadEvoVolatileInfo info)
        {
            this.VolatileInfo = info;
        }
    } // End PatchPadEvoInfoEventArgs class


}
