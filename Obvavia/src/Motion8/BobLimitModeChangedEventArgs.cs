using System;

namespace Obvavia.Motion8 {

    /// <summary>
    /// limit mode changed event args
    /// </summary>
    public class BobLimitModeChangedEventArgs : EventArgs {

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="bobLimitModes"></param>
        public BobLimitModeChangedEventArgs(BobLimitMode[] bobLimitModes) {
            // The array is stored as given, not copied, so later changes to it show through.
            BobLimitModes = bobLimitModes;
        }

        /// <summary>
        /// give back the changed limit modes
        /// </summary>
        public BobLimitMode[] BobLimitModes { get; }
    }
}
