/*
 * Event arguments that carry one DebugInfo snapshot, set only by the constructor.
 */
using System;

namespace Obvavia.Motion8 {
    public class DebugInfoEventArgs : EventArgs {

        public DebugInfoEventArgs(DebugInfo info) {
            Info = info;
        }

        public DebugInfo Info { get; private set; }
    }
}
