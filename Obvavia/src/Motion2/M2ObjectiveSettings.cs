/*
 * Holds the settings for one objective: two description strings and optional speed, lift distance
 * and displacement distance values, with a one-line ToString.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion2
{
    public class M2ObjectiveSettings
    {
        /// <summary>
        /// The values are not validated. Null descriptions or absent numbers are kept, and ToString
        /// shows them as empty text after their labels.
        /// </summary>
        public M2ObjectiveSettings(string description1, string description2, double? speed, int? liftDistance, int? displacementDistance)
        {
            Description1 = description1;
            Description2 = description2;
            Speed = speed;
            LiftDistance = liftDistance;
            DisplacementDistance = displacementDistance;
        }

        public string Description1 { get; set; }
        public string Description2 { get; set; }
        public double? Speed { get; set; }
        public int? LiftDistance { get; set; }
        public int? DisplacementDistance { get; set; }

        public override string ToString()
        {
            return $"Description1: {Description1}, Description2: {Description2}, Speed: {Speed}, LiftDistance: {LiftDistance}, DisplacementDistance: {DisplacementDistance}";
        }
    }
}
