/*
 * Turns one device debug report into read-only values. The two thermistor readings, fan speed,
 * control mode and fan RPM are grouped into a Temperatures object. Counters and ADC values are
 * copied as given, and two packed bytes are split into single flags. All work happens in the
 * constructor, and the properties only return the stored fields.
 */
namespace Obvavia.Motion8 {
    public class DebugInfo {
        private readonly Temperatures _Temperatures;
        private readonly uint _PsuVoltage;
        private readonly ushort _AccFiteed1;
        private readonly ushort _AccFitted2;
        private readonly uint _AccCanRxCount;
        private readonly uint _BobCanRxCount;
        private readonly bool _Linked1;
        private readonly bool _Linked2;
        private readonly bool _Linked3;
        private readonly bool _Linked4;

        private readonly bool _MotorPower;
        private readonly bool _BobPower;
        private readonly bool _Acc1Power;
        private readonly bool _Acc2Power;
        private readonly bool _Logo;
        private readonly bool _AccTermination;
        private readonly bool _AccId11;
        private readonly bool _AccId12;
        private readonly uint _AccEcr;
        private readonly uint _BobEcr;
        private readonly uint _AccId11Count;
        private readonly uint _AccId12Count;


        /// <summary>
        /// linked packs four flags in bits 0 to 3, and its upper four bits are ignored. flags packs
        /// eight, bit 0 to bit 7. For example, flags 0x05 sets MotorPower and Acc1Power and clears
        /// the other six.
        /// </summary>
        public DebugInfo(int thermistor0, int thermistor1, FanSpeed fanSpeed, TemperatureControlMode control,
            uint psu, ushort accFitted1, ushort accFitted2, uint accCanRxCount, uint bobCanRxCount,
            byte linked, byte flags, uint accEcr, uint bobEcr, uint accId11Count, uint accId12Count, uint fanRMP) {
            // fanRMP is not kept as a field here; it goes only into Temperatures, together with
            // the thermistor readings, fan speed and control mode.
            _Temperatures = new Temperatures(thermistor0, thermistor1, fanSpeed, control, fanRMP);
            // PsuVoltage keeps the raw uint as received; no unit conversion happens in this class.
            _PsuVoltage = psu;
            _AccFiteed1 = accFitted1;
            _AccFitted2 = accFitted2;
            _AccCanRxCount = accCanRxCount;
            _BobCanRxCount = bobCanRxCount;

            // Each test masks one bit and compares with zero. linked 0x0A (binary 1010) gives
            // Linked2 and Linked4 true and Linked1 and Linked3 false.
            _Linked1 = ((1 << 0) & linked) != 0;
            _Linked2 = ((1 << 1) & linked) != 0;
            _Linked3 = ((1 << 2) & linked) != 0;
            _Linked4 = ((1 << 3) & linked) != 0;

            _MotorPower = ((1 << 0) & flags) != 0;
            _BobPower = ((1 << 1) & flags) != 0;
            _Acc1Power = ((1 << 2) & flags) != 0;
            _Acc2Power = ((1 << 3) & flags) != 0;
            _Logo = ((1 << 4) & flags) != 0;
            _AccTermination = ((1 << 5) & flags) != 0;
            _AccId11 = ((1 << 6) & flags) != 0;
            _AccId12 = ((1 << 7) & flags) != 0;
            _AccEcr = accEcr;
            _BobEcr = bobEcr;
            _AccId11Count = accId11Count;
            _AccId12Count = accId12Count;
        }

        /// <summary>
        /// the temperatures
        /// </summary>
        public Temperatures Temperatures { get { return _Temperatures; } }

        /// <summary>
        /// the psu voltage
        /// </summary>
        public uint PsuVoltage { get { return _PsuVoltage; } }

        /// <summary>
        /// the adc value on power in on the first accessory
        /// </summary>
        public ushort AccFitted1 { get { return _AccFiteed1; } }

        /// <summary>
        /// the adc value 
        /// </summary>
        public ushort AccFitted2 { get { return _AccFitted2; } }

        /// <summary>
        /// the number of messages received on the accessories can bus
        /// </summary>
        public uint AccCanRxCount { get { return _AccCanRxCount; } }

        /// <summary>
        /// the number of messages received on the bob can bus
        /// </summary>
        public uint BobCanRxCount { get { return _BobCanRxCount; } }

        /// <summary>
        /// is this instrument the emd of the chain
        /// </summary>
        public bool Linked1 { get { return _Linked1; } }

        /// <summary>
        /// has datalink been received on this instrument
        /// </summary>
        public bool Linked2 { get { return _Linked2; } }

        /// <summary>
        /// Linked3 and Linked4 come from bits 2 and 3 of the linked byte.
        /// </summary>
        public bool Linked3 { get { return _Linked3; } }

        public bool Linked4 { get { return _Linked4; } }

        /// <summary>
        /// MotorPower through AccId12 read bits 0 to 7 of the flags byte, in the order they are
        /// declared.
        /// </summary>
        public bool MotorPower { get { return _MotorPower; } }
        public bool BobPower { get { return _BobPower; } }

        public bool Acc1Power { get { return _Acc1Power; } }

        public bool Acc2Power { get { return _Acc2Power; } }

        public bool Logo { get { return _Logo; } }

        public bool AccTermination { get { return _AccTermination; } }
        public bool AccId11 { get { return _AccId11; } }
        public bool AccId12 { get { return _AccId12; } }

        /// <summary>
        /// The two ECR values and the two AccId counts are stored exactly as passed, without
        /// scaling.
        /// </summary>
        public uint AccEcr { get { return _AccEcr; } }
        public uint BobEcr { get { return _BobEcr; } }

        public uint AccId11Count { get { return _AccId11Count; } }
        public uint AccId12Count { get { return _AccId12Count; } }
    }
}
