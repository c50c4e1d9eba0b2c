/*
 * Holds a nudge count and the Connected, Stable, OtherPortStable, OtherEndStable, AccFitted and
 * End flags. The setters are private and only the constructor assigns them, so the values stay as
 * constructed.
 */
#nullable disable
namespace Obvavia.Motion8.Utils
{
    public class AccSingleLinkedInfo
    {
        public AccSingleLinkedInfo(
          int nudgeCount,
          bool connected,
          bool stable,
          bool otherPortStable,
          bool otherEndStable,
          bool accFitted,
          bool end)
        {
            NudgeCount = nudgeCount;
            Connected = connected;
            Stable = stable;
            OtherPortStable = otherPortStable;
            OtherEndStable = otherEndStable;
            AccFitted = accFitted;
            End = end;
        }

        public int NudgeCount { get; private set; }

        public bool Connected { get; private set; }

        public bool Stable { get; private set; }

        public bool OtherPortStable { get; private set; }

        public bool OtherEndStable { get; private set; }

        public bool AccFitted { get; private set; }

        public bool End { get; private set; }
    }
}
