/*
 * Immutable record of a link state, start and end flags, an Id, a next Id and two
 * AccSingleLinkedInfo entries. Every field is assigned once by the constructor and exposed only
 * through read-only properties.
 */
#nullable disable
namespace Obvavia.Motion8.Utils
{
    public class AccLinkData
    {
        private AccLinkState _State;
        private bool _IsEnd;
        private bool _IsStart;
        private ushort _Id;
        private ushort _NextId;
        private AccSingleLinkedInfo _Link1;
        private AccSingleLinkedInfo _Link2;

        public AccLinkData(
          AccLinkState state,
          bool isEnd,
          bool isStart,
          ushort id,
          ushort nextId,
          AccSingleLinkedInfo link1,
          AccSingleLinkedInfo link2)
        {
            _State = state;
            _IsEnd = isEnd;
            _IsStart = isStart;
            _Id = id;
            _NextId = nextId;
            _Link1 = link1;
            _Link2 = link2;
        }

        public AccLinkState State => _State;

        public bool IsEnd => _IsEnd;

        public bool IsStart => _IsStart;

        public ushort Id => _Id;

        public ushort NextId => _NextId;

        public AccSingleLinkedInfo Link1 => _Link1;

        public AccSingleLinkedInfo Link2 => _Link2;
    }
}
