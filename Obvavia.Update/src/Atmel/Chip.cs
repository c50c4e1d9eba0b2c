/*
 * Describes one chip variant as a fixed set of values: a name, a revision and several register,
 * address and flash values. They are set once in the constructor and exposed read-only. ToString
 * joins the name and revision with " Rev ".
 */
namespace Obvavia.Update.Atmel
{
    public class Chip
    {
        string _Name;
        string _Rev;
        uint _Cidr;
        uint _Exid;
        uint _EefcBase;
        uint _FlashAddr;
        uint _FlashSize;
        byte _Gpnvm;
        
        public string Name => _Name;
        public string Rev => _Rev;
        public uint Cidr => _Cidr;
        public uint Exid => _Exid;
        public uint EefcBase => _EefcBase;
        public uint FlashAddr => _FlashAddr;
        public uint FlashSize => _FlashSize;
        /// <summary>
        /// FlashSize is held in units of 1024 bytes, so a stored 512 reads back as 524288 bytes.
        /// </summary>
        public uint FlashSizeBytes => _FlashSize * 1024;
        public byte Gpnvm => _Gpnvm;

        public Chip(string name, string rev, uint cidr, uint exid, uint eefc_base, uint flash_addr, uint flash_size, byte gpnvm)
        {
            _Name = name;
            _Rev = rev;
            _Cidr = cidr;
            _Exid = exid;
            _EefcBase = eefc_base;
            _FlashAddr = flash_addr;
            _FlashSize = flash_size;
            _Gpnvm = gpnvm;
        }

        public override string ToString()
        {
            return $"{Name} Rev {Rev}";
        }
    }//end Chip
}
