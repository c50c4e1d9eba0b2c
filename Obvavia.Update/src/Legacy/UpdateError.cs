/*
 * Wraps one ErrorCode value and reads its details from the UpdateErrorAttribute on that enum
 * member. Code, Message, Type, DeviceType and Recovery each repeat the reflection lookup on every
 * read. They fall back to 0, null, null, null and Recovery.Unknown when the member carries no
 * attribute. Extra and Port are free text that callers can set after construction.
 */
using System;
using System.Reflection;

namespace Obvavia.Update.Legacy
{
    public class UpdateError
    {
        readonly ErrorCode _Error;
        string _Extra;
        /// <summary>
        /// Neither constructor sets this; it is filled only through the Port setter.
        /// </summary>
        string _Port;

        public UpdateError(ErrorCode code)
        {
            _Error = code;
        }

        public UpdateError(ErrorCode code, string extra) : this(code)
        {
            _Extra = extra;
        }

        /// <summary>
        /// Numeric Error Code
        /// </summary>
        public int Code
        {
            get
            {
                // The attribute lookup is not cached, so each property read performs its own
                // reflection call.
                var attrib = ToErrorCode(_Error);
                if (attrib != null)
                    return attrib.code;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Actual Error message
        /// </summary>
        public string Message
        {
            get
            {
                var attrib = ToErrorCode(_Error);
                if (attrib != null)
                    return attrib.Message;
                else
                    return null;
            }
        }
        /// <summary>
        /// Catergory/Method of an Error 
        /// </summary>
        public ErrorType? Type 
        {
            get 
            {
                var attrib = ToErrorCode(_Error);
                if (attrib != null)
                    return attrib.Type;
                else
                    return null; 

            }

        }
        /// <summary>
        /// Aditional information about the error.
        /// </summary>
        public string Extra { get => _Extra; set => _Extra = value; }

        public string Port { get => _Port; set => _Port = value; }

        public UpdateDeviceType? DeviceType
        {
            get
            {
                var attrib = ToErrorCode(_Error);
                if (attrib != null)
                    return attrib.DeviceType;
                else
                    return null;
            }
        }

        /// <summary>
        /// Recommended recovery procedure for an error.
        /// </summary>
        public Recovery Recovery
        {
            get
            {
                var attrib = ToErrorCode(_Error);
                if (attrib != null)
                    return attrib.Recovery;
                else
                    return Recovery.Unknown;
            }
        }

        /// <summary>
        /// Finds the enum's field by the name ToString returns and takes the first
        /// UpdateErrorAttribute on it, including inherited ones. A value that matches no named
        /// member prints as a number such as "42". No field has that name, so the result is null.
        /// </summary>
        static UpdateErrorAttribute ToErrorCode(Enum value)
        {

            FieldInfo fi = value.GetType().GetField(value.ToString());
            if (fi != null)
            {
                UpdateErrorAttribute[] attributes = (UpdateErrorAttribute[])fi.GetCustomAttributes(typeof(UpdateErrorAttribute), true);

                if (attributes != null && attributes.Length > 0)
                {
                    return attributes[0];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

    }
}
