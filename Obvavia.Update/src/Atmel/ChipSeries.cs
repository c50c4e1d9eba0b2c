/*
 * Groups an array of Chip descriptions under a series name and two register values. The array
 * reference passed to the constructor is the one Chips returns.
 */
namespace Obvavia.Update.Atmel
{
    public class ChipSeries
    {
        string _Name;
        uint _CidrReg;
        uint _ExidReg;
        Chip[] _Chips;

        public string Name => _Name;
        public uint CidrReg => _CidrReg;
        public uint ExidReg => _ExidReg;
        public Chip[] Chips => _Chips;

        public ChipSeries(string name, uint cidr_reg, uint exid_reg, Chip[] chips)
        {
            _Name = name;
            _CidrReg = cidr_reg;
            _ExidReg = exid_reg;
            _Chips = chips;
        }
    }
}
