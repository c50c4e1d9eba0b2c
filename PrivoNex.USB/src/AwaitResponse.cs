/*
 * Tracks one outstanding request slot: the WriteInfo awaiting a reply and its optional deadline.
 * The slot is free while no WriteInfo is held. CleanupIfExpired reports Timedout and frees the
 * slot once the deadline has passed, while Empty frees it without notifying anyone.
 */
using System;

namespace PrivoNex.USB
{
    public class AwaitResponse
    {
        private WriteInfo _WriteInfo;
        private DateTimeOffset? _Expiry;

        public AwaitResponse() { }

        public bool IsFree 
        {
            get
            {
                return _WriteInfo == null;
            }
        }

        public WriteInfo WriteInfo
        {
            get
            {
                return _WriteInfo;
            }
        }

        public void SetWriteInfo(WriteInfo info)
        {
            _WriteInfo = info;
            // With no deadline set, the slot cannot expire until SetExpiry is called.
            _Expiry = null;
        }

        public void SetExpiry(uint timeoutMilliSeconds)
        {
            _Expiry = DateTimeOffset.Now.AddMilliseconds(timeoutMilliSeconds);
        }

        public void Empty()
        {
            _WriteInfo = null;
            _Expiry = null;
        }

        public void CleanupIfExpired()
        {
            if (_Expiry != null && _Expiry < DateTimeOffset.Now)
            {
                _WriteInfo?.Timedout();
                _WriteInfo = null;
            }
        }
    }
}
