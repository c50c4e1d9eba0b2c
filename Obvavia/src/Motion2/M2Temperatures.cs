namespace Obvavia.Motion2
{
    /// <summary>
    /// Contains the temperatures reported by the heat sink and CPU sensors of a SliceScope/Condenser/Stereo.
    /// </summary>
    public class M2Temperatures
    {
        private readonly double _HeatSink;
        private readonly double _Cpu;

        /// <summary>
        /// Heat sink is read before CPU; this order must match the order of values in the reply.
        /// </summary>
        public M2Temperatures(IResponseConverter response)
        {
            _HeatSink = response.GetNextArgument<double>();
            _Cpu = response.GetNextArgument<double>();
        }

        /// <summary>
        /// The heat sink temperature in degrees Celcius.
        /// </summary>
        public double HeatSink => _HeatSink;
        /// <summary>
        /// The CPU temperature in degrees Celcius.
        /// </summary>
        public double Cpu => _Cpu;

        public override string ToString()
        {
            return $"HeatSink: {HeatSink}, Cpu: {Cpu}";
        }
    }
}
