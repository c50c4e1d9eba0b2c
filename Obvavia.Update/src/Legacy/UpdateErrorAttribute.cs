/*
 * Carries the details attached to an ErrorCode member: a numeric code, a message, a category, a
 * device type and a recovery step. UpdateError reads them back through reflection. The single
 * constructor sets all five fields, so the field initialisers are replaced whenever the attribute
 * is applied. The read-only properties simply expose those fields.
 */
using System;
using System.Linq;

namespace Obvavia.Update.Legacy
{
    [AttributeUsage(AttributeTargets.All)]
    class UpdateErrorAttribute : Attribute
    {
        /// <summary>
        /// Fields are public and writable, so named attribute arguments can also set them alongside
        /// the constructor arguments.
        /// </summary>
        public int code = 0;
        public string message = "No Error";
        public ErrorType type = ErrorType.Unknown;
        public UpdateDeviceType devType = UpdateDeviceType.Unknown;
        public Recovery recovery = Recovery.Unknown;

        public UpdateErrorAttribute(int c, string m, ErrorType t, UpdateDeviceType d, Recovery r)
        {
            code = c;
            message = m;
            type = t;
            devType = d;
            recovery = r;
        }
        /// <summary>
        /// Numeric Error Code
        /// </summary>	
        public int Code
        {
            get { return code; }
        }

        /// <summary>
        /// Actual Error message
        /// </summary>
        public string Message
        {
            get { return message; }
        }

        /// <summary>
        /// Catergory/Method of an Error 
        /// </summary>
        public ErrorType Type
        {
            get { return type; }
        }

        public UpdateDeviceType DeviceType
        {
            get { return devType; }
        }

        /// <summary>
        /// Recommended recovery procedure for an error.
        /// </summary>
        public Recovery Recovery
        {
            get { return recovery; }
        }
    }
}
