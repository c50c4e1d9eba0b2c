/*
 * Describes where a supported device's traffic goes: vendor and product IDs, the interface number,
 * the main in and out endpoint addresses, and optional bulk-out and bulk-in addresses. The longer
 * constructors chain to the shorter ones, and each adds one bulk address. GetConnectionParameters
 * holds the table of supported VID/PID pairs and returns null for any other pair.
 */
namespace PrivoNex.USB
{
    public class ConnectionParameters
    {
        #region Private Properties
        private readonly ushort _VID;
        private readonly ushort _PID;
        #endregion Private Properties

        #region Constructor
        /// <summary>
        /// VID and PID are readonly and set only by the other constructors, so here they stay 0.
        /// </summary>
        public ConnectionParameters()
        {
        }

        public ConnectionParameters(ushort vid, ushort pid, int interfaceNumber, byte inPipeAddress, byte outPipeAddress)
        {
            this.InterfaceNumber = interfaceNumber;
            this.InPipeAddress = inPipeAddress;
            this.OutPipeAddress = outPipeAddress;
            this.BulkOutPipeAddress = null;
            _VID = vid;
            _PID = pid;
        }

        /// <summary>
        /// The chained constructor first sets BulkOutPipeAddress to null, and this body then
        /// overwrites it.
        /// </summary>
        public ConnectionParameters(ushort vid, ushort pid, int interfaceNumber, byte inPipeAddress, byte outPipeAddress, byte? bulkOutPipeAddress) : this(vid, pid, interfaceNumber, inPipeAddress, outPipeAddress)
        {
            this.BulkOutPipeAddress = bulkOutPipeAddress;
        }

        /// <summary>
        /// The shorter constructors never assign BulkInPipeAddress, so it stays null unless this
        /// overload or the setter provides it.
        /// </summary>
        public ConnectionParameters(ushort vid, ushort pid, int interfaceNumber, byte inPipeAddress, byte outPipeAddress, byte? bulkOutPipeAddress, byte? bulkInpipeAddress) : this(vid, pid, interfaceNumber, inPipeAddress, outPipeAddress, bulkOutPipeAddress)
        {
            this.BulkInPipeAddress = bulkInpipeAddress;
        }
        #endregion Constructor

        #region Public Properties
        /// <summary>
        /// No constructor sets ConfigNumber, so it is 0 unless assigned.
        /// </summary>
        public int ConfigNumber { get; set; }
        public int InterfaceNumber { get; set; }
        public byte InPipeAddress { get; set; }
        public byte OutPipeAddress { get; set; }
        public byte? BulkOutPipeAddress { get; set; }
        public byte? BulkInPipeAddress { get; set; }
        public ushort VID { get { return _VID; } }
        public ushort PID { get { return _PID; } }
        #endregion Public Properties

        #region Static Functions
        /// <summary>
        /// EsDevice.GetDevices and GetDeviceCount treat a null result as an unsupported device and
        /// enumerate nothing.
        /// </summary>
        public static ConnectionParameters GetConnectionParameters(ushort vid, ushort pid)
        {
            if (vid == 0x3592)
            {
                switch (pid)
                {
                    // B020e
                    case 0x03F2:
                        {
                            return new ConnectionParameters(0x3592, 0x03F2, 0, 0x82, 0x01);
                        }
                    // B200e+
                    case 0x83F2:
                        {
                            return new ConnectionParameters(0x3592, 0x83F2, 0, 0x82, 0x01, 0x03);
                        }
                    // B21
                    case 0x03E9:
                        {
                            // Addresses follow the USB rule that bit 7 marks an IN endpoint, so
                            // 0x82 and 0x86 are IN and 0x07 is OUT. This device gets a bulk-in
                            // pipe but no bulk-out pipe.
                            return new ConnectionParameters(0x3592, 0x03E9, 0, 0x82, 0x07, null, 0x86);
                        }
                }
            }

            return null;
        }
        #endregion Static Functions
    }
}
