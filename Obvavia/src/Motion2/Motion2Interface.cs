/*
 * Exposes each text command of a motion controller as a method on Motion2Interface, and every
 * command goes through one DeviceConnection. Setters build a CommandBuilder from a verb and add
 * arguments in a fixed order, then return the bool from SendLineSet. Scalar getters use
 * SendLineGetValue<T> and text getters use SendLineGetLine. Multi-value getters use
 * SendLineGetResponse and check the reply's Count before building a result, returning null on a
 * missing reply or a wrong count. Many verbs serve as both query and set, told apart by a trailing
 * "?", an axis or index written into the verb text, or the number of arguments. Free-text setters
 * strip non-ASCII characters and enforce word and length limits, throwing ArgumentException before
 * anything is sent when a limit is exceeded.
 */
using Obvavia.Motion2;
using Serilog;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obvavia.Motion2
{
    public partial class Motion2Interface
    {
        /// <summary>
        /// Every command goes through this one connection. The class keeps no other state, so each
        /// method is a single send and reply.
        /// </summary>
        private readonly DeviceConnection _Connection;

        /// <summary>
        /// The connection is stored as given, and the constructor does not check it for null.
        /// </summary>
        public Motion2Interface(DeviceConnection connection)
        {
            // The field is readonly, so this instance stays bound to one connection for its whole
            // life. Talking to a different device needs a new Motion2Interface built around that
            // device's connection.
            _Connection = connection;
        }

        /// <summary>
        /// Hands out the same connection that every command here uses. The follow and
        /// follow-calibration methods read Connection.ConnectionName through this property to tag
        /// their log entries with the device they addressed.
        /// </summary>
        public DeviceConnection Connection
        {
            get { return _Connection; }
        }

        public void Dispose()
        {
            // Disposing the interface disposes the connection it was given, so this object owns
            // that connection from construction on. Nothing here records that disposal happened,
            // and a command method called afterwards still goes to the disposed connection.
            _Connection.Dispose();
        }

        /// <summary>
        /// Returns null only when no reply arrives. The argument count is not checked here but left
        /// to the M2VolatileInfo constructor.
        /// </summary>
        public M2VolatileInfo? GetVolatileInfo()
        {
            // Starts as null, so a call that gets no reply returns null rather than an object
            // filled with default fields.
            M2VolatileInfo? result = null;

            // The bare verb string goes to SendLineGetResponse without a CommandBuilder, because V
            // takes no arguments. A non-null converter holds the parsed reply, which is passed
            // whole to M2VolatileInfo rather than unpacked here.
            IResponseConverter converter = _Connection.SendLineGetResponse("V");
            if (converter != null)
            {
                // Target-typed new calls the M2VolatileInfo constructor that takes the converter,
                // so how many values are read and how a short reply is handled are decided in that
                // constructor.
                result = new(converter);
            }

            return result;
        }

        //positional returns

        public M2PositionInfo? GetPositionInfo()
        {
            // Null is the answer for both a lost reply and a reply of the wrong length, so the
            // caller cannot tell these two cases apart from the return value alone.
            M2PositionInfo? result = null;

            // POSINFO is a pure query with no arguments, so it is sent as a plain string instead
            // of through a CommandBuilder.
            IResponseConverter converter = _Connection.SendLineGetResponse("POSINFO");
            // POSINFO must return exactly ten arguments, or the result is null. Argument 0 is
            // never read. Arguments 1–4 are taken as ushort and 5–8 as int.
            if (converter != null && converter.Count == 10)
            {
                // Argument order fixes meaning: four ushort values, then four int values, then the
                // hexadecimal field. If the ten arguments are x, 1, 2, 3, 4, 10, 20, 30, 40 and
                // 1F, the result gets 1, 2, 3 and 4, then 10, 20, 30 and 40, and finally 0x1F,
                // which is 31. The first argument, x here, never reaches the result.
                result = new(converter.GetArgument<ushort>(1),
                             converter.GetArgument<ushort>(2),
                             converter.GetArgument<ushort>(3),
                             converter.GetArgument<ushort>(4),
                             converter.GetArgument<int>(5),
                             converter.GetArgument<int>(6),
                             converter.GetArgument<int>(7),
                             converter.GetArgument<int>(8),
                             (int)converter.GetHex(9));
            }

            // The object is created only after the count check passes, so a partly filled
            // M2PositionInfo is never returned.
            return result;
        }

        //de-calibrated stage output
        public Xyz<ushort> GetRawADC()
        {
            // Null is returned unless the reply has exactly three values.
            Xyz<ushort> result = null;

            // RAWL goes out as a plain string, and its three values are read in X, Y, Z order into
            // an Xyz<ushort>.
            IResponseConverter converter = _Connection.SendLineGetResponse("RAWL");
            if (converter != null && converter.Count == 3)
            {
                // Each value is read as ushort, so the readings are handled as unsigned 16-bit
                // numbers from 0 to 65535.
                result = new(converter.GetArgument<ushort>(0), converter.GetArgument<ushort>(1), converter.GetArgument<ushort>(2));
            }

            // Null here means either no reply or a count other than three. A two-value or
            // four-value reply gives null just as a lost reply does.
            return result;
        }


        //12. Coarse Z
        public bool ZCalibrationPosition1()
        {
            // With no argument, ZCAL records the first calibration position. ZCalibrationPosition2
            // sends the same verb followed by a distance.
            CommandBuilder cBuilder = new("ZCAL");                                           //<CR>
            // The bool comes straight from SendLineSet with no retry or logging in this method, so
            // a false result has to be handled by the caller.
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }
        public bool ZCalibrationPosition2(int distance)
        {
            // Same verb as ZCalibrationPosition1, and only the added distance makes this the
            // second step. Nothing here checks that the first step ran, so the order of the two
            // calls is left to the caller.
            CommandBuilder cBuilder = new("ZCAL");
            cBuilder.Add(distance);                                                    //<CR>ACK or <CR>ERR nn
            return _Connection.SendLineSet(cBuilder);
        }

        //13. Stepping
        public bool StepIn()
        {
            // The bare verb with no argument is the inward step. StepOut differs only by the B
            // written into its verb text, and neither method takes a step count.
            CommandBuilder cBuilder = new("STEP");                                           //<CR>
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }
        public bool StepOut()
        {
            // The argument is embedded in the command text, so STEP B differs from StepIn only by
            // that suffix.
            CommandBuilder cBuilder = new("STEP B");
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }

        // 14. Stored Positions
        public bool SavePoint()
        {
            // No point number is sent with SAVE, so this method cannot choose where the point is
            // stored.
            CommandBuilder cBuilder = new("SAVE");                                           //<CR>
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }
        public bool GotoPoint()
        {
            // GOTO is sent bare. The only other GOTO form in this class is GotoPrevious, which
            // appends a fixed 1 inside the verb text.
            CommandBuilder cBuilder = new("GOTO");                                           //<CR>
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }
        public bool GotoPrevious()
        {
            // GOTO 1 shares the verb with GotoPoint and differs only by the fixed argument.
            CommandBuilder cBuilder = new("GOTO 1");                                           //<CR>
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }
        public bool ClearPoints()
        {
            // CLEAR is sent with no argument, so this method has no way to name a single stored
            // point.
            CommandBuilder cBuilder = new("CLEAR");                                       //<CR>
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }

        //15. Functional Control
        public bool ZeroAllAxis()
        {
            // ZERO carries no axis argument, and this class has no per-axis form of the command.
            CommandBuilder cBuilder = new("ZERO");
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nn
        }
        public bool SauronCalibrate()
        {
            // SAURONCAL is a bare verb. The Sauron descriptions, speed and position are read and
            // set through separate commands in the Sauron section.
            CommandBuilder cBuilder = new("SAURONCAL");                                           //<CR>
            return _Connection.SendLineSet(cBuilder);
        }                                  //<CR>ACK or <CR>ERR n

        //16. Motion Control
        public bool Stop()
        {
            // STOP is sent with no arguments. Like every setter here, the method returns as soon
            // as SendLineSet returns. It does not poll GetIsMoving to confirm that motion has
            // ended.
            CommandBuilder cBuilder = new("STOP");                                            //<CR>
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR n
        }
        /// <summary>
        /// Axes are sent in X, Y, Z order. The A axis has its own ABSA command.
        /// </summary>
        public bool MoveAbsolute(Xyz<int> value)
        {
            // ABS takes exactly X, Y and Z. MoveAbsoluteZ and MoveAbsoluteA use the separate verbs
            // ABSZ and ABSA for a single axis, and ABS never carries an A value.
            CommandBuilder cBuilder = new("ABS");                                             //<CR>
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);                                   //<CR>ACK or <CR>ERR nnnnnn
        }
        public bool MoveAbsoluteZ(int value)
        {
            // ABSZ takes one argument, so X and Y values are left out of the command entirely.
            CommandBuilder cBuilder = new("ABSZ");                                            //<CR>
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool MoveAbsoluteA(int value)
        {
            // ABSA is the only absolute move for the A axis in this class.
            CommandBuilder cBuilder = new("ABSA");                                         //<CR>
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool MoveRelative(Xyz<int> value)
        {
            // REL takes the same three arguments in the same X, Y, Z order as ABS, and only the
            // verb differs.
            CommandBuilder cBuilder = new("REL");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool MoveRelativeZ(int value)
        {
            // RELZ and RELA take a single argument each, matching the layout of ABSZ and ABSA.
            CommandBuilder cBuilder = new("RELZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool MoveRelativeA(int value)
        {
            CommandBuilder cBuilder = new("RELA");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        /// <summary>
        /// VEL takes all four axes, with A last.
        /// </summary>
        public bool MoveVelocity(Xyza<int> value)
        {
            // Unlike ABS and REL, VEL carries A as a fourth value, so one velocity line covers all
            // four axes. A caller with only X, Y and Z has to supply an A value too.
            CommandBuilder cBuilder = new("VEL");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            cBuilder.Add(value.A);
            return _Connection.SendLineSet(cBuilder);
        }

        //Incremental Snail

        public bool SnailStop()
        {
            // CREEP S stops creeping. The same verb with an axis letter queries or sets that axis.
            CommandBuilder cBuilder = new("CREEP S");
            // The S is part of the verb text, not an added argument, so the command carries no
            // values.
            return _Connection.SendLineSet(cBuilder);
        }
        public int? GetSnailRemainingX()
        {
            // CREEP with only an axis letter is a query and returns the remaining value. Null
            // means no value could be read.
            CommandBuilder cBuilder = new("CREEP X");
            // The value from SendLineGetValue<int> is returned unchanged, so whatever the
            // connection produces for an unreadable reply reaches the caller as is.
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public int? GetSnailRemainingY()
        {
            // Same query as GetSnailRemainingX with Y as the axis letter. Only the verb text
            // changes between the four axis getters.
            CommandBuilder cBuilder = new("CREEP Y");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public int? GetSnailRemainingZ()
        {
            CommandBuilder cBuilder = new("CREEP Z");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public int? GetSnailRemainingA()
        {
            CommandBuilder cBuilder = new("CREEP A");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public bool SetSnailSpeedX(int value)
        {
            // One argument after the axis letter sets speed only. Two arguments start a move.
            CommandBuilder cBuilder = new("CREEP X");
            // The speed becomes the single argument after the axis letter. A value of 50 on X
            // gives CREEP X followed by 50.
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetSnailSpeedY(int value)
        {
            // The four SetSnailSpeed methods differ only in the axis letter inside the verb
            // string.
            CommandBuilder cBuilder = new("CREEP Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetSnailSpeedZ(int value)
        {
            CommandBuilder cBuilder = new("CREEP Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetSnailSpeedA(int value)
        {
            CommandBuilder cBuilder = new("CREEP A");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool StartSnailMoveX(int distance, int speed)
        {
            // Distance comes before speed, and swapping them would send a speed as a distance.
            CommandBuilder cBuilder = new("CREEP X");
            // With distance 1000 and speed 50, the arguments go out as 1000 and then 50 after
            // CREEP X.
            cBuilder.Add(distance);
            cBuilder.Add(speed);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool StartSnailMoveY(int distance, int speed)
        {
            CommandBuilder cBuilder = new("CREEP Y");
            cBuilder.Add(distance);
            cBuilder.Add(speed);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool StartSnailMoveZ(int distance, int speed)
        {
            // Z uses the same two-argument form as X and Y, and the A variant below differs only
            // in its letter.
            CommandBuilder cBuilder = new("CREEP Z");
            cBuilder.Add(distance);
            cBuilder.Add(speed);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool StartSnailMoveA(int distance, int speed)
        {
            CommandBuilder cBuilder = new("CREEP A");
            cBuilder.Add(distance);
            cBuilder.Add(speed);
            return _Connection.SendLineSet(cBuilder);
        }

        public bool? GetIsMoving()
        {
            // S is a one-letter query with no argument, and its reply is read as a bool through
            // SendLineGetValue<bool>. How the reply text becomes true or false is decided inside
            // the connection, not here.
            CommandBuilder cBuilder = new("S");
            bool? value = _Connection.SendLineGetValue<bool>(cBuilder);
            return value;
        }

        public Xyza<int> GetPosition()
        {
            // Null covers both a lost reply and a reply that does not hold exactly four values.
            Xyza<int> result = null;

            // "P ?" is the query form. The reply must hold four values, X, Y, Z and A, or null is
            // returned.
            IResponseConverter converter = _Connection.SendLineGetResponse("P ?");
            if (converter != null && converter.Count == 4)
            {
                // Argument 0 becomes X and argument 3 becomes A, so the reply order X, Y, Z, A
                // maps directly onto the Xyza constructor.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2), converter.GetArgument<int>(3));
            }

            return result;
        }
        public bool SetPosition(Xyz<int> value)
        {
            // Three values set X, Y and Z only. The Xyza overload also sends A, so argument count
            // decides whether A is changed.
            CommandBuilder cBuilder = new("P");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);

            // With three arguments the command leaves A out, which is what separates this overload
            // from the four-value one.
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetPosition(Xyza<int> value)
        {
            CommandBuilder cBuilder = new("P");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            // The fourth argument is the only difference from the Xyz overload. The compiler picks
            // the overload from the argument's type, so passing an Xyza value always sends A as
            // well.
            cBuilder.Add(value.A);

            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetPositionX(int value)
        {
            // PX, PY, PZ and PA each set one axis with a single argument, unlike P, which sends at
            // least X, Y and Z.
            CommandBuilder cBuilder = new("PX");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetPositionY(int value)
        {
            CommandBuilder cBuilder = new("PY");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetPositionZ(int value)
        {
            CommandBuilder cBuilder = new("PZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetPositionA(int value)
        {
            CommandBuilder cBuilder = new("PA");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public int? GetStepSize()
        {
            // SETSTEP with no argument is the query form. SetStepSize sends the same verb with one
            // value, so the argument count alone separates reading from writing.
            CommandBuilder cBuilder = new("SETSTEP");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public bool SetStepSize(int value)
        {
            CommandBuilder cBuilder = new("SETSTEP");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public int? GetStepSizeX()
        {
            // SSX, SSY, SSZ and SSA are per-axis counterparts of SETSTEP, each with the same
            // query-or-set pattern and an int value.
            CommandBuilder cBuilder = new("SSX");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public bool SetStepSizeX(int value)
        {
            CommandBuilder cBuilder = new("SSX");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public int? GetStepSizeY()
        {
            CommandBuilder cBuilder = new("SSY");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public bool SetStepSizeY(int value)
        {
            CommandBuilder cBuilder = new("SSY");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public int? GetStepSizeZ()
        {
            CommandBuilder cBuilder = new("SSZ");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public bool SetStepSizeZ(int value)
        {
            CommandBuilder cBuilder = new("SSZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public int? GetStepSizeA()
        {
            CommandBuilder cBuilder = new("SSA");
            int? value = _Connection.SendLineGetValue<int>(cBuilder);
            return value;
        }
        public bool SetStepSizeA(int value)
        {
            CommandBuilder cBuilder = new("SSA");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }


        //17. Information

        public string GetHardwareRevision()
        {
            // This method does no parsing of its own, and the string from SendLineGetLine is
            // returned as it comes.
            return _Connection.SendLineGetLine(new CommandBuilder("HWREV"));   //<CR>HWREV nn
        }                                                       //nn = hardware id
        public string GetSerialNumber()
        {
            // The serial number stays a string, so no numeric conversion is applied to it here.
            return _Connection.SendLineGetLine(new CommandBuilder("SERIAL"));  //<CR>SERIAL ssssss
        }                                                        //ssssss = unit serial number
        public string GetUID()
        {
            // UID is also returned as text and is never converted to a number in this class.
            return _Connection.SendLineGetLine(new CommandBuilder("UID"));     //<CR>UID uuuuuuuuuuuuuuuuu
        }                                                                        //uuu = unit UID
        public byte? GetID()
        {
            // ID is read as a byte, so only values from 0 to 255 fit. The conversion happens
            // inside SendLineGetValue<byte>.
            byte? value = _Connection.SendLineGetValue<byte>(new CommandBuilder("ID"));
            return value;
        }   //<CR>ID ID
        public double? GetVersion()
        {
            // VER is read as one double through SendLineGetValue<double>. GetPplVersion, by
            // contrast, builds a System.Version from its reply.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("VER"));
            return value;
        }                                     //<CR>VER n.n.n
        public string GetDescription()
        {
            // DESC without an argument reads the description, and SetDescription sends the same
            // verb with text added.
            return _Connection.SendLineGetLine(new CommandBuilder("DESC"));     //<CR>DESC ...<40 CHARS>...
        }                                                             // Device description
        public bool SetDescription(string value)
        {
            // result stays false unless an acknowledgement comes back. A null value throws
            // ArgumentNullException from Regex.Replace before any limit check. An empty string
            // passes both limits, because Split gives one empty entry, and is sent as an empty
            // description.
            bool result = false;

            // Non-ASCII characters are removed before the limits are checked, so the 40-character
            // limit counts only what is actually sent. For example, "Stage é1" is sent as "Stage
            // 1".
            value = RemoveNonASCII().Replace(value, "");
            // Split() with no arguments splits on every whitespace character and keeps empty
            // entries. "a  b" with two spaces counts as three words, so runs of spaces use up the
            // six-word allowance.
            var words = value.Split();

            // Both limits are enforced here before anything is sent. Input over a limit throws
            // instead of returning false. False means only that no reply came back or the reply
            // was not an acknowledgement.
            if (words.Length <= 6 && value.Length <= 40)
            {

                // The cleaned value, not the caller's original, is what gets added. A caller who
                // needs to know whether characters were dropped has to compare the strings itself.
                CommandBuilder cBuilder = new CommandBuilder("DESC");  //<CR>DESC ...<40 CHARS>...
                cBuilder.Add(value);                               // Device description
                IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder);
                // This uses the raw response rather than SendLineSet because success is decided by
                // IsAcknowledge on the reply.
                if (converter != null && converter.IsAcknowledge)
                {
                    result = true;
                }
            }
            else
            {
                // The message states both limits at once, so it does not say which one was broken.
                // A seven-word value and a single 41-character word both throw the same exception.
                throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 40 characters");
            }

            return result;
        }
        public double? GetDeviceType()
        {
            // TYPE is read as a double rather than an integer, so both getter and setter carry the
            // type as a floating-point number.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("TYPE"));
            return value;
        }  //<CR>TYPE nnn
        public bool SetDeviceType(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TYPE");
            // The double is handed to CommandBuilder.Add unchanged, and how it is written into the
            // command, such as its decimal places, is decided there.
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetDeviceSubType()
        {
            // STYPE follows the same double-based get and set pattern as TYPE.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("STYPE"));
            return value;
        } //<CR>STYPE nnn
        public bool SetDeviceSubType(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("STYPE");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }


        // 18. Temperature

        public M2Temperatures? GetTemperatures()
        {

            M2Temperatures? result = null;

            // TEMPS goes out as a plain string, and the whole converter is handed to
            // M2Temperatures, the same pattern as GetVolatileInfo.
            IResponseConverter converter = _Connection.SendLineGetResponse("TEMPS");
            // Returns null only when no reply arrives. The argument count is left to the
            // M2Temperatures constructor.
            if (converter != null)
            {
                result = new(converter);
            }

            return result;
        }

        // 19. Motion Profile

        public double? GetAcceleration()
        {
            // ACC with no argument reads the acceleration, and with one double argument it sets
            // it. ACCZ is the separate verb for the Z value.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("ACC"));
            return value;
        } //<CR>ACC nn
        public bool SetAcceleration(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("ACC");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetAccelerationZ()
        {
            // The Z-suffixed verbs in this section, ACCZ, FIRSTZ, JERKZ and TOPZ, each have their
            // own getter and setter beside the general verb.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("ACCZ"));
            return value;
        } //<CR>ACCZ nn
        public bool SetAccelerationZ(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("ACCZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetFirst()
        {
            // FIRST is read and written as a double, like ACC and TOP.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("FIRST"));
            return value;
        } //<CR>FIRST nn
        public bool SetFirst(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("FIRST");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetFirstZ()
        {
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("FIRSTZ"));
            return value;
        }  //<CR>FIRSTZ nn
        public bool SetFirstZ(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("FIRSTZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public byte? GetJerk()
        {
            // JERK is a byte, so the setter's parameter type already keeps the value between 0 and
            // 255 before anything is sent.
            byte? value = _Connection.SendLineGetValue<byte>(new CommandBuilder("JERK"));
            return value;
        } //<CR>JERK percentage
        public bool SetJerk(byte value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JERK");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public byte? GetJerkZ()
        {
            byte? value = _Connection.SendLineGetValue<byte>(new CommandBuilder("JERKZ"));
            return value;
        } //<CR>JERKZ percentage
        public bool SetJerkZ(byte value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JERKZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetTopSpeed()
        {
            // TOP follows the same query-or-set pattern as ACC, with a double in both directions.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("TOP"));
            return value;
        } //<CR>TOP nn
        public bool SetTopSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TOP");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetTopSpeedZ()
        {
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("TOPZ"));
            return value;
        }  //<CR>TOPZ nn
        public bool SetTopSpeedZ(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TOPZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool? GetTrapezoid()
        {
            // The trailing "?" marks this as a query. SetTrapezoid sends the bare verb with a
            // value.
            bool? value = _Connection.SendLineGetValue<bool>(new CommandBuilder("TRAPEZOID ?"));
            return value;
        } //<CR>TRAPEZOID f
        public bool SetTrapezoid(bool value)
        {
            // TRAPEZOID is set with the bare verb and a bool. How true and false are written into
            // the command is left to CommandBuilder.Add.
            CommandBuilder cBuilder = new CommandBuilder("TRAPEZOID");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        // 20. Velocity Control

        public ushort GetPplMap()
        {
            // This returns ushort rather than ushort?, so a caller cannot test the result for null
            // the way it can with GetStepSize and similar getters.
            return _Connection.SendLineGetValue<ushort>(new CommandBuilder("PPLMAP"));  //<CR>PPLMAP nnn
        } //nn = mapping info

        public bool SetPplMap(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("PPLMAP");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// PPLTYPE text is returned unparsed, like the other string getters.
        /// </summary>
        public string GetPplType()
        { return _Connection.SendLineGetLine(new CommandBuilder("PPLTYPE")); }     //<CR>PPLTYPE ...<40 CHARS>...
                                                                                  // PML device type string

        public string GetPplUid()
        {
            return _Connection.SendLineGetLine(new CommandBuilder("PPLUID"));
        }    //<CR>PPLUID uuuuuuuuuuuuuuuuu 
                                                                                      //uuu = unit UID

        public string GetPplSerial()
        {
            // Like SERIAL, PPLSERIAL is kept as text with no numeric conversion.
            return _Connection.SendLineGetLine(new CommandBuilder("PPLSERIAL"));
        } //<CR>PPLSERIAL ssssss 
                                       //ssssss = unit serial number

        public Version GetPplVersion()
        {
            // Starts null, and only the one-number and three-number cases below replace it.
            Version result = null;

            // The integer check looks at the reply text in InputString, while Count and
            // GetArgument below read the converter's own split of the same reply. The number
            // parsed by TryParse is discarded through out _, because only pass or fail matters
            // here.
            IResponseConverter converter = _Connection.SendLineGetResponse("PPLVER");
            // The reply must collapse to one integer once all whitespace is stripped, parsed as
            // en-US with NumberStyles.Any. That style allows thousands separators, so a reply "1,
            // 2, 3" becomes "1,2,3" and parses as 123. Only then is it split into parts by Count.
            // A reply that fails this parse returns null even when its parts are numeric.
            if (converter != null && int.TryParse(RemoveWhiteSpace().Replace(converter.InputString, ""), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out _))
            {
                // A single number is taken as the build part alone, so a reply of "7" gives
                // Version 0.0.7.
                if (converter.Count == 1)
                {
                    // Major and minor are both 0, so a one-part reply compares lower than any
                    // three-part version with a non-zero major or minor under System.Version
                    // ordering.
                    result = new(0, 0, converter.GetArgument<int>(0));
                }
                else if (converter.Count == 3)
                {
                    // Three numbers map in order to major, minor and build, so "1, 2, 3" gives
                    // Version 1.2.3. Any count other than 1 or 3 leaves the result null.
                    result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
                }
            }

            return result;
        }    //<CR>PPLVER n.n.n

        public bool PplReset()
        { CommandBuilder cBuilder = new CommandBuilder("PPLRESET"); return _Connection.SendLineSet(cBuilder); }  //<CR>ACK
        public bool CalibrateJoystickCenter()
        { CommandBuilder cBuilder = new CommandBuilder("JOYCALC"); return _Connection.SendLineSet(cBuilder); } //<CR>JOYCALC
        public bool CalibrateJoystickRange(bool on)
        {
            // The single bool is the only value sent after JOYCALR, so the two possible calls
            // differ only in that argument.
            CommandBuilder cBuilder = new CommandBuilder("JOYCALR"); cBuilder.Add(on); return _Connection.SendLineSet(cBuilder);        } //<CR>JOYCALR
        /// <summary>
        /// Exactly three values, X, Y and Z, are required, or null is returned.
        /// </summary>
        public Xyz<int> GetJoystickCenter()
        {
            // Null stands for a lost reply or a count other than three.
            Xyz<int> result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("JOYCENTER");
            if (converter != null && converter.Count == 3)
            {
                // Arguments 0, 1 and 2 map to X, Y and Z, the same order SetJoystickCenter sends
                // them in.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
            }

            return result;
        }
        public bool SetJoystickCenter(Xyz<int> center)
        {
            // JOYCENTER with three values sets the center, while the getter sends the verb bare.
            CommandBuilder cBuilder = new("JOYCENTER");
            cBuilder.Add(center.X);
            cBuilder.Add(center.Y);
            cBuilder.Add(center.Z);
            return _Connection.SendLineSet(cBuilder);
        }  //<CR>JOYCENTER xxx, yyy, zzz
        public double? GetJoystickDeadzone()
        {
            // JOYDEADZONE is a double in both directions.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("JOYDEADZONE")); return value;
        }   //<CR>JOYDEADZONE
        public bool SetJoystickDeadzone(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JOYDEADZONE");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }     //<CR>JOYDEADZONE
        public M2JoystickRange GetJoystickRanges()
        {
            // Null means no reply or not exactly six values, so a partial range is never built.
            M2JoystickRange result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("JOYRANGE");
            // The six values arrive as min X, Y, Z and then max X, Y, Z. SetJoystickRanges sends
            // them in the same order.
            if (converter != null && converter.Count == 6)
            {
                // For a reply of -100, -90, -80, 100, 90, 80, min becomes (-100, -90, -80) and max
                // becomes (100, 90, 80).
                Xyz<int> min = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
                Xyz<int> max = new(converter.GetArgument<int>(3), converter.GetArgument<int>(4), converter.GetArgument<int>(5));
                result = new(min, max);
            }

            return result;
        } //<CR>JOYRANGE
        public bool SetJoystickRanges(M2JoystickRange range)
        {
            CommandBuilder cBuilder = new("JOYRANGE");
            // The order must mirror the JOYRANGE reply parsed in GetJoystickRanges, with all
            // minima first.
            cBuilder.Add(range.Min.X);
            cBuilder.Add(range.Min.Y);
            cBuilder.Add(range.Min.Z);
            cBuilder.Add(range.Max.X);
            cBuilder.Add(range.Max.Y);
            cBuilder.Add(range.Max.Z);
            return _Connection.SendLineSet(cBuilder);
        }   //<CR>JOYRANGE
        public M2JoystickScales GetJoystickScales()
        {
            // Null unless exactly two values arrive.
            M2JoystickScales result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("JOYSCALES");
            // Exactly two values are expected, normal scale then pressed scale.
            if (converter != null && converter.Count == 2)
            {
                // Both scales are read as doubles, so values such as 0.5 and 2.5 keep their
                // fractions.
                result = new(converter.GetArgument<double>(0), converter.GetArgument<double>(1));
            }

            return result;
        }  //<CR>JOYSCALES
        public bool SetJoystickScales(M2JoystickScales scales)
        {
            CommandBuilder cBuilder = new("JOYSCALES");
            // Normal scale goes first, matching the order read back in GetJoystickScales.
            cBuilder.Add(scales.NormalScale);
            cBuilder.Add(scales.PressedScale);
            return _Connection.SendLineSet(cBuilder);
        }   //<CR>JOYSCALES
        public double? GetJAcceleration()
        { 
            // The double? from SendLineGetValue<double> is returned directly, without the local
            // variable earlier getters use, and the result is the same.
            return _Connection.SendLineGetValue<double>(new CommandBuilder("JACC"));
        }      //<CR>JACC nn
        public bool SetJAcceleration(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JACC");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetJAccelerationZ()
        {
            return _Connection.SendLineGetValue<double>(new CommandBuilder("JACCZ"));
        }       //<CR>JACCZ nn
        public bool SetJAccelerationZ(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JACCZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetJSpeed()
        {
            // JSPEED, JSSPEED, JTOP and JTOPZ all use the same double query-or-set pattern as
            // JACC.
            return _Connection.SendLineGetValue<double>(new CommandBuilder("JSPEED"));
        }        //<CR>JSPEED nn
        public bool SetJSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JSPEED");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetJSSpeed()
        {
            return _Connection.SendLineGetValue<double>(new CommandBuilder("JSSPEED"));
        }      //<CR>JSSPEED nn
        public bool SetJSSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JSSPEED");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetJTopSpeed()
        {
            return _Connection.SendLineGetValue<double>(new CommandBuilder("JTOP"));
        }       //<CR>JTOP nn
        public bool SetJTopSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JTOP");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public double? GetJTopSpeedZ()
        {
            return _Connection.SendLineGetValue<double>(new CommandBuilder("JTOPZ"));
        }      //<CR>JTOPZ nn
        public bool SetJTopSpeedZ(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JTOPZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool? GetPplEnableX()
        {
            // VJENABLE puts the axis letter inside the verb text, and only the setter adds the
            // bool argument.
            return _Connection.SendLineGetValue<bool>(new CommandBuilder("VJENABLE X"));
        }     //<CR>VJENABLE X
        public bool SetPplEnableX(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("VJENABLE X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool? GetPplEnableY()
        {
            return _Connection.SendLineGetValue<bool>(new CommandBuilder("VJENABLE Y"));
        }     //<CR>VJENABLE Y
        public bool SetPplEnableY(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("VJENABLE Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool? GetPplEnableZ()
        {
            return _Connection.SendLineGetValue<bool>(new CommandBuilder("VJENABLE Z"));
        }     //<CR>VJENABLE Z
        public bool SetPplEnableZ(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("VJENABLE Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        // 21. Advanced Homing

        public bool HomeOut()
        { CommandBuilder cBuilder = new CommandBuilder("OUT"); return _Connection.SendLineSet(cBuilder); }          //<CR>OUT
        /// <summary>
        /// OUT and IN each go out bare, with no arguments.
        /// </summary>
        public bool HomeIn()
        { CommandBuilder cBuilder = new CommandBuilder("IN"); return _Connection.SendLineSet(cBuilder); }          //<CR>IN

        public bool? GetFixedHomeIn()
        {
            // INSET with no argument is read as a bool. The position is queried with INSET ?
            // instead, so the two reads use different command text.
            return _Connection.SendLineGetValue<bool>(new CommandBuilder("INSET"));
        }    //<CR>INSET f
        /// <summary>
        /// INSET is overloaded by its argument. A bool sets fixed home-in, a literal 2 is its own
        /// mode, three integers set the position, and "?" queries the position.
        /// </summary>
        public bool SetFixedHomeIn(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("INSET");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        } //<CR>INSET f
        public bool SetFixedHomeInWithoutPositionSet()
        {
            // The 2 is written into the verb text rather than added through CommandBuilder.Add.
            CommandBuilder cBuilder = new CommandBuilder("INSET 2"); return _Connection.SendLineSet(cBuilder);
        }
        public bool SetHomeInPosition(Xyz<int> value)
        {
            // Three int arguments after INSET store a home-in position, and GetHomeInPosition
            // reads it back with INSET ?.
            CommandBuilder cBuilder = new CommandBuilder("INSET");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder); 
        }                //<CR>INSET 1
        public Xyz<int> GetHomeInPosition()
        {
            Xyz<int> result = null;

            // "INSET ?" returns the stored position as three values. Any other count gives null.
            IResponseConverter converter = _Connection.SendLineGetResponse("INSET ?");
            if (converter != null && converter.Count == 3)
            {
                // Arguments map to X, Y and Z in order, matching SetHomeInPosition.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
            }

            return result;
        }        //<CR>INSET ?
        public Xyz<int> GetHomeOutPosition()
        {
            Xyz<int> result = null;

            // "SET ?" queries the home-out position. SetHomeOutPosition sends bare SET, or SET
            // with three coordinates.
            IResponseConverter converter = _Connection.SendLineGetResponse("SET ?");
            if (converter != null && converter.Count == 3)
            {
                // Same X, Y, Z mapping as GetHomeInPosition.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
            }

            return result;
        }         //<CR>SET
        /// <summary>
        /// With no coordinates, SET is sent without arguments.
        /// </summary>
        public bool SetHomeOutPosition() { CommandBuilder cBuilder = new CommandBuilder("SET"); return _Connection.SendLineSet(cBuilder); }                          //<CR>SET
        public bool SetHomeOutPosition(Xyz<int> value)
        {
            // With three coordinates SET stores the given position. The parameterless overload
            // sends SET alone.
            CommandBuilder cBuilder = new CommandBuilder("SET");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }
        public Xyz<int> GetOffset()
        {
            Xyz<int> result = null;

            // Exactly three offset values are required.
            IResponseConverter converter = _Connection.SendLineGetResponse("OFFSET");
            if (converter != null && converter.Count == 3)
            {
                // Values map to X, Y and Z in order, the same order SetOffset sends them.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
            }

            return result;
        }     //<CR>OFFSET
        public bool SetOffset(Xyz<int> value)
        {
            CommandBuilder cBuilder = new("OFFSET");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }    //<CR>OFFSET

        // 22. Turntable

        public int GetAngle()
        {
            // This returns a plain int rather than int?, so unlike GetStepSize there is no null
            // result for the caller to check.
            int value = _Connection.SendLineGetValue<int>(new CommandBuilder("ANGLE"));
            return value;
        }        //<CR>ANGLE 
        public bool SetAngle(int value)
        {
            // ANGLE with one int argument sets the angle, while the getter sends the bare verb.
            CommandBuilder cBuilder = new CommandBuilder("ANGLE");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }   //<CR>ANGLE nnn
        public bool? GetAutoAngle()
        {
            // The ? in ANGLE A ? makes this the auto-angle query. SetAutoAngle sends ANGLE A with
            // no value.
            return _Connection.SendLineGetValue<bool>(new CommandBuilder("ANGLE A ?"));
        }      //<CR>ANGLE A ?
        public bool SetAutoAngle()
        {
            // ANGLE A is sent with no argument, so this method passes no on or off value.
            CommandBuilder cBuilder = new CommandBuilder("ANGLE A");
            return _Connection.SendLineSet(cBuilder);
        }        //<CR>ANGLE A 
        public bool CalibrateAngleZero()
        {
            // ANGLE C with no argument is one calibration form. CalibrateAngle adds an int to the
            // same verb.
            CommandBuilder cBuilder = new CommandBuilder("ANGLE C");
            return _Connection.SendLineSet(cBuilder);
        }        //<CR>ANGLE C
        public bool CalibrateAngle(int angle)
        {
            // The angle is the single argument after ANGLE C, so 90 gives ANGLE C followed by 90.
            CommandBuilder cBuilder = new CommandBuilder("ANGLE C");
            cBuilder.Add(angle);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// APPROACH is queried bare and set with a bool, and the getter returns a plain bool.
        /// </summary>
        public bool GetApproach()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("APPROACH")); } //<CR>APPROACH
        public bool SetApproach(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("APPROACH");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        /// <summary>
        /// ANGLE S is read and written as ushort, so this pair cannot carry a negative adjustment.
        /// </summary>
        public ushort GetAngleAdjust()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("ANGLE S")); }    //<CR>ANGLE S
        public bool SetAngleAdjust(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("ANGLE S");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// NEGANGLES uses the bare verb for the query and the same verb with a bool for the set.
        /// </summary>
        public bool GetAllowNegativeAngle()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("NEGANGLES")); }  //<CR>NEGANGLES?
        public bool SetAllowNegativeAngle(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("NEGANGLES");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// XLEFTR follows the same bare-query, bool-set pattern.
        /// </summary>
        public bool GetXLeftR()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("XLEFTR")); }   //<CR>XLEFTR
        public bool SetXLeftR(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("XLEFTR");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }


        // 26. Switches & I/O

        public ushort? GetLimits()
        {
            // Null means no reply or a count other than one.
            ushort? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("LIMITS");
            // Exactly one argument is required. Any other count returns null.
            if (converter != null && converter.Count == 1)
            {
                // The limit bits arrive as hexadecimal. The cast to ushort keeps only the low 16
                // bits, so 0x1FFFF becomes 0xFFFF.
                result = (ushort)(converter.GetHex(0));
            }

            return result;
        }

        /// <summary>
        /// LOWL, HIGHL, INTOL and OUTTOL each read and write one ushort value through a single
        /// verb, and their getters have no null result.
        /// </summary>
        public ushort GetLowl()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("LOWL")); }     //<CR>LOWL       
        public bool SetLowl(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("LOWL");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetHighl()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("HIGHL")); }    //<CR>HIGHL
        public bool SetHighl(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("HIGHL");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetInTolerance()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("INTOL")); }    //<CR>INTOL
        public bool SetInTolerance(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("INTOL");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetOutTolerance()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("OUTTOL")); }   //<CR>OUTTOL
        public bool SetOutTolerance(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OUTTOL");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// LIMPOL carries the axis letter in the verb text. Only X, Y and Z have methods here, with
        /// no A variant.
        /// </summary>
        public bool GetLimitPolarityX()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("LIMPOL X")); }  //<CR>LIMPOL X
        public bool SetLimitPolarityX(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("LIMPOL X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public bool GetLimitPolarityY()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("LIMPOL Y")); }  //<CR>LIMPOL Y
        public bool SetLimitPolarityY(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("LIMPOL Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public bool GetLimitPolarityZ()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("LIMPOL Z")); }  //<CR>LIMPOL Z
        public bool SetLimitPolarityZ(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("LIMPOL Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        // 31. Axis Assignment

        public M2Currents? GetXCurrent()
        {
            // Null covers both a lost reply and a count other than two.
            M2Currents? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("CURRENT X");
            if (converter != null && converter.Count == 2)
            {
                // The two values are run current and then standby current, the same order
                // SetXCurrent sends them.
                result = new(converter.GetArgument<ushort>(0), converter.GetArgument<ushort>(1));
            }
            return result;
        } //<CR>CURRENT X

        public bool SetXCurrent(M2Currents value)
        {
            CommandBuilder cBuilder = new CommandBuilder("CURRENT X");
            // Run must come before Standby to match the CURRENT reply order.
            cBuilder.Add(value.Run);
            cBuilder.Add(value.Standby);
            return _Connection.SendLineSet(cBuilder);
        }

        public M2Currents? GetYCurrent()
        {
            M2Currents? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("CURRENT Y");
            // Same two-value check as for the X axis, and only the letter in the verb changes.
            if (converter != null && converter.Count == 2)
            {
                result = new(converter.GetArgument<ushort>(0), converter.GetArgument<ushort>(1));
            }
            return result;
        } //<CR>CURRENT Y

        public bool SetYCurrent(M2Currents value)
        {
            // Run then Standby, the same order as SetXCurrent.
            CommandBuilder cBuilder = new CommandBuilder("CURRENT Y");
            cBuilder.Add(value.Run);
            cBuilder.Add(value.Standby);
            return _Connection.SendLineSet(cBuilder);
        }

        public M2Currents? GetZCurrent()
        {
            M2Currents? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("CURRENT Z");
            if (converter != null && converter.Count == 2)
            {
                result = new(converter.GetArgument<ushort>(0), converter.GetArgument<ushort>(1));
            }
            return result;
        } //<CR>CURRENT Z

        public bool SetZCurrent(M2Currents value)
        {
            CommandBuilder cBuilder = new CommandBuilder("CURRENT Z");
            cBuilder.Add(value.Run);
            cBuilder.Add(value.Standby);
            return _Connection.SendLineSet(cBuilder);
        }

        public M2Currents? GetACurrent()
        {
            M2Currents? result = null;

            // The A axis has its own CURRENT A pair, unlike LIMPOL, which stops at Z.
            IResponseConverter converter = _Connection.SendLineGetResponse("CURRENT A");
            if (converter != null && converter.Count == 2)
            {
                result = new(converter.GetArgument<ushort>(0), converter.GetArgument<ushort>(1));
            }
            return result;
        } //<CR>CURRENT A

        public bool SetACurrent(M2Currents value)
        {
            CommandBuilder cBuilder = new CommandBuilder("CURRENT A");
            cBuilder.Add(value.Run);
            cBuilder.Add(value.Standby);
            return _Connection.SendLineSet(cBuilder);
        }


        /// <summary>
        /// RTIME, USTEP and SCALE each take the axis letter inside the verb and one ushort value.
        /// Their getters return a plain ushort with no null case.
        /// </summary>
        public ushort GetXReduceTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("RTIME X")); }    //<CR>RTIME X
        public bool SetXReduceTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("RTIME X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetYReduceTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("RTIME Y")); }    //<CR>RTIME Y
        public bool SetYReduceTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("RTIME Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetZReduceTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("RTIME Z")); }    //<CR>RTIME Z
        public bool SetZReduceTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("RTIME Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetAReduceTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("RTIME A")); }    //<CR>RTIME A
        public bool SetAReduceTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("RTIME A");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetXUStep()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("USTEP X")); }   //<CR>USTEP X
        public bool SetXUStep(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("USTEP X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetYUStep()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("USTEP Y")); }   //<CR>USTEP Y
        public bool SetYUStep(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("USTEP Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetZUStep()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("USTEP Z")); }  //<CR>USTEP Z
        public bool SetZUStep(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("USTEP Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetAUStep()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("USTEP A")); }    //<CR>USTEP A
        public bool SetAUStep(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("USTEP A");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetXScale()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("SCALE X")); }  //<CR>SCALE X
        public bool SetXScale(ushort value)
        {
            // SCALE is a ushort, so whole numbers from 0 to 65535 are the only scales this method
            // can send.
            CommandBuilder cBuilder = new CommandBuilder("SCALE X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetYScale()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("SCALE Y")); }  //<CR>SCALE Y
        public bool SetYScale(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("SCALE Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetZScale()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("SCALE Z")); }  //<CR>SCALE Z
        public bool SetZScale(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("SCALE Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetAScale()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("SCALE A")); }   //<CR>SCALE A
        public bool SetAScale(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("SCALE A");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// AXISTYPE has only getters here, and no method sends AXISTYPE with a value.
        /// </summary>
        public bool GetIsXResistive()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("AXISTYPE X")); } //<CR>AXISTYPE X
        public bool GetIsYResistive()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("AXISTYPE Y")); } //<CR>AXISTYPE Y
        public bool GetIsZResistive()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("AXISTYPE Z")); } //<CR>AXISTYPE Z

        /// <summary>
        /// The query appends "?", but the setter sends the bare verb with a value.
        /// </summary>
        public bool GetRX()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("JDX ?")); } //<CR>JDX ?
        /// <summary>
        /// JDX, JDY and JDZ have no A variant, unlike REVU and REVM below.
        /// </summary>
        public bool SetRX(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JDX");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRY()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("JDY ?")); } //<CR>JDY ?
        public bool SetRY(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JDY");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRZ()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("JDZ ?")); } //<CR>JDZ ?
        public bool SetRZ(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("JDZ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// REVMU follows the same pattern as JDX, with ? for the query and the bare verb for the
        /// set.
        /// </summary>
        public bool GetReverseMultiUseWheel()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVMU ?")); } //<CR>REVMU ?
        public bool SetReverseMultiUseWheel(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVMU");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// REVU puts the axis letter in the verb and is queried without a ?, unlike JDX.
        /// </summary>
        public bool GetRDX()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVU X")); }  //<CR>REVU X
        public bool SetRDX(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVU X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRDY()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVU Y")); }  //<CR>REVU Y
        public bool SetRDY(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVU Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRDZ()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVU Z")); }  //<CR>REVU Z
        public bool SetRDZ(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVU Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRDA()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVU A")); }  //<CR>REVU A
        public bool SetRDA(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVU A");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// REVM uses the same letter-in-verb form as REVU across all four axes.
        /// </summary>
        public bool GetRMX()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVM X")); }  //<CR>REVM X
        public bool SetRMX(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVM X");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRMY()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVM Y")); }  //<CR>REVM Y
        public bool SetRMY(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVM Y");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRMZ()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVM Z")); }  //<CR>REVM Z
        public bool SetRMZ(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVM Z");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool GetRMA()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVM A")); }  //<CR>REVM A
        public bool SetRMA(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVM A");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// REVS has no axis letter, and a single bool covers it.
        /// </summary>
        public bool GetRS()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("REVS")); }  //<CR>REVS
        public bool SetRS(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("REVS");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        // 32. Objectives

        public double? GetObjectiveChangeSpeed()
        {
            // OBJS and OBJSS are doubles, while OBJSD is an int, so the slow distance is sent as a
            // whole number.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("OBJS")); return value;
        }    //<CR>OBJS
        public bool SetObjectiveChangeSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJS");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }    //<CR>OBJS
        public double? GetObjectiveChangeSlowSpeed()
        {
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("OBJSS")); return value;
        }   //<CR>OBJSS
        public bool SetObjectiveChangeSlowSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJSS");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }  //<CR>OBJSS
        public int? GetObjectiveChangeSlowDistance()
        {
            int? value = _Connection.SendLineGetValue<int>(new CommandBuilder("OBJSD")); return value;
        }   //<CR>OBJSD
        public bool SetObjectiveChangeSlowDistance(int value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJSD");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }  //<CR>OBJSD

        public byte? GetObjective()
        {
            // OBJ is a byte in both directions, so objective numbers through this pair range from
            // 0 to 255 at most.
            byte? value = _Connection.SendLineGetValue<byte>(new CommandBuilder("OBJ")); return value;
        } //<CR>OBJ n
        public bool SetObjective(byte value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJ");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public int? GetObjectiveLift()
        {
            // OBJLIFT and OBJDISP are int values with the same query-or-set pattern.
            int? value = _Connection.SendLineGetValue<int>(new CommandBuilder("OBJLIFT")); return value;
        } //<CR>OBJLIFT
        public bool SetObjectiveLift(int value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJLIFT");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public int? GetObjectiveDisplacement()
        {
            int? value = _Connection.SendLineGetValue<int>(new CommandBuilder("OBJDISP")); return value;
        } //<CR>OBJDISP
        public bool SetObjectiveDisplacement(int value)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJDISP");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public bool ObjectiveUp(byte objective)
        {
            // OBJU and OBJD each take the objective number as their only argument.
            CommandBuilder cBuilder = new CommandBuilder("OBJU");
            cBuilder.Add(objective);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>OBJU n
        public bool ObjectiveDown(byte objective)
        {
            CommandBuilder cBuilder = new CommandBuilder("OBJD");
            cBuilder.Add(objective);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>OBJD n

        /// <summary>
        /// OBJ1DESC text comes back unparsed from SendLineGetLine.
        /// </summary>
        public string GetObjective1Description()
        { return _Connection.SendLineGetLine(new CommandBuilder("OBJ1DESC")); }     //<CR>OBJ1DESC ...<10 chars>...
        public bool SetObjective1Description(string value)
        { 
            // result stays false unless the reply is an acknowledgement. Over-limit input throws
            // instead of returning false.
            bool result = false;

            // '20× Plan ÜV' has 11 characters, but once × and Ü are stripped it becomes '20 Plan
            // V' at 9 characters, which fits the limit.
            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Objective descriptions follow the same rules as the device description, but with a
            // 10-character limit, measured after non-ASCII removal.
            if (words.Length <= 6 && value.Length <= 10)
            { CommandBuilder cBuilder = new CommandBuilder("OBJ1DESC"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 10 characters"); } return result; }
        public string GetObjective2Description()
        { return _Connection.SendLineGetLine(new CommandBuilder("OBJ2DESC")); }     //<CR>OBJ2DESC ...<10 chars>...
        public bool SetObjective2Description(string value)
        {
            // Repeats the objective 1 logic with only the verb changed to OBJ2DESC.
            bool result = false;

            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Same 6-word, 10-character limit as objective 1, checked after non-ASCII removal.
            if (words.Length <= 6 && value.Length <= 10)
            { CommandBuilder cBuilder = new CommandBuilder("OBJ2DESC"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 10 characters"); } return result;
        }

        // 33. Follow
        // 34. Follow Controls

        public Xyz<int> GetFollowPosition()
        {
            // FQ P is a query sent as a plain string, and the result is null unless three values
            // arrive.
            Xyz<int> result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("FQ P");
            if (converter != null && converter.Count == 3)
            {
                // X, Y and Z come from arguments 0, 1 and 2 in that order.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
            }

            return result;
        } //<CR>FQ P
        public bool FollowMoveXY(Xyz<int> value)
        {
            // Every follow command is logged with the connection name so that moves can be traced
            // per device.
            Log.Information("(Device {localID}) FollowXY X: {X}, Y: {Y}", Connection.ConnectionName, value.X, value.Y);
            // Only X and Y are sent. FOLLOW is told apart by argument count: one for Z, two for
            // XY, three for XYZ.
            CommandBuilder cBuilder = new("FOLLOW");
            // X is added before Y. With the value (100, 200, 5) the command carries 100 and then
            // 200, and the 5 is not sent.
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>FOLLOW nnn, nnn
        public bool FollowMoveZ(Xyz<int> value)
        {
            // The log entry names only Z, matching what is sent.
            Log.Information("(Device {localID}) FollowZ Z:{Z}", Connection.ConnectionName, value.Z);
            // Only Z is taken from the vector, so its X and Y are ignored.
            CommandBuilder cBuilder = new("FOLLOW");
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>FOLLOW nnn
        public bool FollowMoveZ(int value)
        {
            // This overload takes the Z value directly and sends the same one-argument FOLLOW as
            // the Xyz version.
            Log.Information("(Device {localID}) FollowZ Z:{Z}", Connection.ConnectionName, value);
            CommandBuilder cBuilder = new("FOLLOW");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>FOLLOW nnn 
        public bool FollowMoveXYZ(Xyz<int> value)
        {
            // Logging comes before the send, so a log entry exists even when SendLineSet returns
            // false.
            Log.Information("(Device {localID}) FollowXYZ X:{X}, Y:{Y}, Z:{Z}", Connection.ConnectionName, value.X, value.Y, value.Z);
            CommandBuilder cBuilder = new("FOLLOW");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>FOLLOW nnn, nnn, nnn
        public Xyz<int> GetFollowOffset()
        {
            // FQ O is read the same way as FQ P, and the result is null unless exactly three
            // values arrive.
            Xyz<int> result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("FQ O");
            if (converter != null && converter.Count == 3)
            {
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2));
            }

            return result;
        }  //<CR>FQ O
        /// <summary>
        /// FCAL subcommands are numbered. 1 sets the offset, 2 to 4 send calibration points 1 to 3,
        /// 5 sets the id, and 6 sets the start.
        /// </summary>
        public bool SetFollowOffset()              //<CR>FCAL 1
        {
            // FCAL 1 is sent with no coordinates, and the 1 is part of the verb text.
            Log.Information("(Device {localID}) SetFollowOffset", Connection.ConnectionName);
            CommandBuilder cBuilder = new("FCAL 1");
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetFollowPoint1(Xyz<int> masterPosition)     //<CR>FCAL 2, xxx, yyy, zzz
        {
            Log.Information("(Device {localID}) SetFollowPoint1 X:{X}, Y:{Y}, Z:{Z}", Connection.ConnectionName, masterPosition.X, masterPosition.Y, masterPosition.Z);
            // The master position is added as three values after FCAL 2, where the 2 selects the
            // first calibration point.
            CommandBuilder cBuilder = new("FCAL 2");
            cBuilder.Add(masterPosition.X);
            cBuilder.Add(masterPosition.Y);
            cBuilder.Add(masterPosition.Z);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetFollowPoint2(Xyz<int> masterPosition)     //<CR>FCAL 3, xxx, yyy, zzz
        {
            Log.Information("(Device {localID}) SetFollowPoint2 X:{X}, Y:{Y}, Z:{Z}", Connection.ConnectionName, masterPosition.X, masterPosition.Y, masterPosition.Z);
            // FCAL 3 carries the second point in the same X, Y, Z order as point 1.
            CommandBuilder cBuilder = new("FCAL 3");
            cBuilder.Add(masterPosition.X);
            cBuilder.Add(masterPosition.Y);
            cBuilder.Add(masterPosition.Z);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetFollowPoint3(Xyz<int> masterPosition)     //<CR>FCAL 4, xxx, yyy, zzz
        {
            Log.Information("(Device {localID}) SetFollowPoint3 X:{X}, Y:{Y}, Z:{Z}", Connection.ConnectionName, masterPosition.X, masterPosition.Y, masterPosition.Z);
            // FCAL 4 carries the third point, and points 1 to 3 differ only in this number.
            CommandBuilder cBuilder = new("FCAL 4");
            cBuilder.Add(masterPosition.X);
            cBuilder.Add(masterPosition.Y);
            cBuilder.Add(masterPosition.Z);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetFollowIdCalculation(byte id)                //<CR>FCAL 5, id
        {
            Log.Information("(Device {localID}) SetFollowIdCalculation id: {id}", Connection.ConnectionName, id);
            // The id is a byte, so 0 to 255 is the full range this method can send after FCAL 5.
            CommandBuilder cBuilder = new("FCAL 5");
            cBuilder.Add(id);
            return _Connection.SendLineSet(cBuilder);
        }
        public bool SetFollowStart(Xyz<int> masterPosition)      //<CR>FCAL 6, xxx, yyy, zzz
        {
            Log.Information("(Device {localID}) SetFollowStart X:{X}, Y:{Y}, Z:{Z}", Connection.ConnectionName, masterPosition.X, masterPosition.Y, masterPosition.Z);
            // FCAL 6 uses the same three-coordinate layout as the calibration points.
            CommandBuilder cBuilder = new("FCAL 6");
            cBuilder.Add(masterPosition.X);
            cBuilder.Add(masterPosition.Y);
            cBuilder.Add(masterPosition.Z);

            return _Connection.SendLineSet(cBuilder);
        }

        public FollowMatrix GetFollowMatrix()
        {
            // Null unless the reply holds exactly four numbers.
            FollowMatrix result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("ABCD");
            // ABCD must return exactly four values, in A, B, C, D order. SetFollowMatrix sends
            // them in the same order.
            if (converter != null && converter.Count == 4)
            {
                // All four matrix values are read as doubles and passed in A, B, C, D order to the
                // FollowMatrix constructor.
                result = new(converter.GetArgument<double>(0), converter.GetArgument<double>(1), converter.GetArgument<double>(2), converter.GetArgument<double>(3));
            }

            return result;
        } //<CR>ABCD a, b, c, d
        /// <summary>
        /// FQ Z is read as a single bool, and this class has no matching setter.
        /// </summary>
        public bool GetFollowReverseZ()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("FQ Z")); }  //<CR>FQ Z f
        public bool SetFollowMatrix(FollowMatrix value)
        {
            CommandBuilder cBuilder = new CommandBuilder("ABCD");
            cBuilder.Add(value.A);
            cBuilder.Add(value.B);
            cBuilder.Add(value.C);
            cBuilder.Add(value.D);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>ABCD a, b, c, d

        // 40. TTL Control

        public bool GetTTL1On()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("TTLON 0")); } //<CR>TTLON 0 
        /// <summary>
        /// TTL lines are numbered from 1 in method names but from 0 on the wire, so TTL1 is "0".
        /// </summary>
        public bool SetTTL1On(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLON 0");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public bool GetTTL2On()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("TTLON 1")); } //<CR>TTLON 1 
        public bool SetTTL2On(bool value)
        {
            // TTL2 maps to 1 on the wire, just as TTL1 maps to 0.
            CommandBuilder cBuilder = new CommandBuilder("TTLON 1");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public bool GetTTL3On()
        { return _Connection.SendLineGetValue<bool>(new CommandBuilder("TTLON 2")); } //<CR>TTLON 2 
        public bool SetTTL3On(bool value)
        {
            // TTL3 is index 2, and indices 0 to 2 are the only TTL indices used in this class.
            CommandBuilder cBuilder = new CommandBuilder("TTLON 2");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        //<CR>TTL 0 I|O (I = input,O = output) <CR>ACK
        public bool? GetTTL1IsInput()
        { 
            bool? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("TTL 0");
            if (converter != null)
            {
                // The match is exact and case-sensitive against the whole reply. A lowercase or
                // padded reply, or any other text, returns null, not false.
                if (converter.InputString.Equals("I"))
                {
                    result = true;
                }
                else if (converter.InputString.Equals("O"))
                {
                    result = false;
                }
            }

            return result;
        }
        public bool SetTTL1IsInput(bool value) 
        {
            CommandBuilder cBuilder = new CommandBuilder("TTL 0");
            // True is sent as "I" for input and false as "O", the same letters the getter accepts.
            cBuilder.Add(value ? "I" : "O");
            return _Connection.SendLineSet(cBuilder);
        }

        public bool? GetTTL2IsInput()
        {
            bool? result = null;

            // TTL 1 is the query for the second line, and the check below is the same as for TTL
            // 0.
            IResponseConverter converter = _Connection.SendLineGetResponse("TTL 1");
            if (converter != null)
            {
                // Only an exact "I" or "O" maps to a value. Anything else returns null.
                if (converter.InputString.Equals("I"))
                {
                    result = true;
                }
                else if (converter.InputString.Equals("O"))
                {
                    result = false;
                }
            }

            return result;
        }//<CR>TTL 1 I|O (I = input,O = output) <CR>ACK
        public bool SetTTL2IsInput(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTL 1");
            cBuilder.Add(value ? "I" : "O");
            return _Connection.SendLineSet(cBuilder);
        }
        public bool? GetTTL3IsInput()
        {
            bool? result = null;

            // TTL 2 uses the same query and exact-letter matching as TTL 0 and TTL 1.
            IResponseConverter converter = _Connection.SendLineGetResponse("TTL 2");
            if (converter != null)
            {
                // Only an exact "I" or "O" maps to a value. Anything else returns null.
                if (converter.InputString.Equals("I"))
                {
                    result = true;
                }
                else if (converter.InputString.Equals("O"))
                {
                    result = false;
                }
            }

            return result;
        }//<CR>TTL 2 I|O (I = input,O = output) <CR>ACK
        public bool SetTTL3IsInput(bool value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTL 2");
            // Same I/O letter mapping as SetTTL1IsInput, on index 2.
            cBuilder.Add(value ? "I" : "O");
            return _Connection.SendLineSet(cBuilder);
        }

        //<CR>TTLINE 0 R|F|B <CR>ACK
        // R=Rising, F = Falling, B = Both
        public TtlEdgeMode? GetTTL1InputEdgeMode()
        {
            // Null unless the reply is exactly R, F or B.
            TtlEdgeMode? result = null;

            // TTLINE 0 without an argument queries the input edge mode of the first line.
            IResponseConverter converter = _Connection.SendLineGetResponse("TTLINE 0");
            if (converter != null)
            {
                // Only an exact "R", "F" or "B" maps to an edge mode. Any other reply returns
                // null.
                if (converter.InputString.Equals("R"))
                {
                    result = TtlEdgeMode.Rising;
                }
                else if (converter.InputString.Equals("F"))
                {
                    result = TtlEdgeMode.Falling;
                }
                else if (converter.InputString.Equals("B"))
                {
                    result = TtlEdgeMode.Both;
                }
            }
            return result;
        }
        public bool SetTTL1InputEdgeMode(TtlEdgeMode value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLINE 0");
            // The edge mode is sent as a single character, the same R/F/B letters the getters
            // parse.
            cBuilder.Add(value.ToSendableCharacter());
            return _Connection.SendLineSet(cBuilder);
        }

        public TtlEdgeMode? GetTTL2InputEdgeMode()
        {
            TtlEdgeMode? result = null;

            // TTLINE 1 is the query for index 1, parsed by the same letter match as index 0.
            IResponseConverter converter = _Connection.SendLineGetResponse("TTLINE 1");
            if (converter != null)
            {
                if (converter.InputString.Equals("R"))
                {
                    result = TtlEdgeMode.Rising;
                }
                else if (converter.InputString.Equals("F"))
                {
                    result = TtlEdgeMode.Falling;
                }
                else if (converter.InputString.Equals("B"))
                {
                    result = TtlEdgeMode.Both;
                }
            }
            return result;
        }
        public bool SetTTL2InputEdgeMode(TtlEdgeMode value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLINE 1");
            // The input edge setters have no guard, so Both is sent as well as Rising and Falling.
            cBuilder.Add(value.ToSendableCharacter());
            return _Connection.SendLineSet(cBuilder);
        }

        public TtlEdgeMode? GetTTL3InputEdgeMode()
        {
            TtlEdgeMode? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("TTLINE 2");
            if (converter != null)
            {
                if (converter.InputString.Equals("R"))
                {
                    result = TtlEdgeMode.Rising;
                }
                else if (converter.InputString.Equals("F"))
                {
                    result = TtlEdgeMode.Falling;
                }
                else if (converter.InputString.Equals("B"))
                {
                    result = TtlEdgeMode.Both;
                }
            }
            return result;
        }
        public bool SetTTL3InputEdgeMode(TtlEdgeMode value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLINE 2");
            cBuilder.Add(value.ToSendableCharacter());
            return _Connection.SendLineSet(cBuilder);
        }


        /// <summary>
        /// TTLINF text is returned unparsed from SendLineGetLine.
        /// </summary>
        public string GetTTL1InputFunction()
        { return _Connection.SendLineGetLine(new CommandBuilder("TTLINF 0")); } //<CR>TTLINF 0 ...<40 chars>...
        public bool SetTTL1InputFunction(string value)
        {
            // result stays false unless acknowledged, and over-limit input throws.
            bool result = false;

            // 'Start acquisition on rising edge then wait' is seven words and 42 characters, so it
            // throws on length even though it fits the word limit.
            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // TTL input functions allow seven words instead of six, with the same 40-character
            // limit after non-ASCII removal.
            if (words.Length <= 7 && value.Length <= 40)
            { CommandBuilder cBuilder = new CommandBuilder("TTLINF 0"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 7 words and less than or equal to 40 characters"); } return result;
        }

        public string GetTTL2InputFunction()
        { return _Connection.SendLineGetLine(new CommandBuilder("TTLINF 1")); } //<CR>TTLINF 1 ...<40 chars>...
        public bool SetTTL2InputFunction(string value)
        {
            // Repeats the index 0 logic with only the verb changed to TTLINF 1.
            bool result = false;

            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Same 7-word, 40-character limit as TTL input 1.
            if (words.Length <= 7 && value.Length <= 40)
            { CommandBuilder cBuilder = new CommandBuilder("TTLINF 1"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 7 words and less than or equal to 40 characters"); } return result;
        }

        public string GetTTL3InputFunction()
        { return _Connection.SendLineGetLine(new CommandBuilder("TTLINF 2")); } //<CR>TTLINF 2 ...<40 chars>...
        public bool SetTTL3InputFunction(string value)
        {
            bool result = false;

            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Same 7-word, 40-character limit as TTL input 1.
            if (words.Length <= 7 && value.Length <= 40)
            { CommandBuilder cBuilder = new CommandBuilder("TTLINF 2"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 7 words and less than or equal to 40 characters"); } return result;
        }

        //<CR>TTLOUTE 0 R|F|B <CR>ACK
        // R=Rising, F = Falling, B = Both
        public TtlEdgeMode? GetTTL1OutputEdgeMode()
        {
            // Null unless the reply is exactly R, F or B.
            TtlEdgeMode? result = null;

            // TTLOUTE 0 queries the output edge mode and is a separate verb from TTLINE.
            IResponseConverter converter = _Connection.SendLineGetResponse("TTLOUTE 0");
            if (converter != null)
            {
                // The getter can report Both for an output line even though the matching setter
                // refuses to send it.
                if (converter.InputString.Equals("R"))
                {
                    result = TtlEdgeMode.Rising;
                }
                else if (converter.InputString.Equals("F"))
                {
                    result = TtlEdgeMode.Falling;
                }
                else if (converter.InputString.Equals("B"))
                {
                    result = TtlEdgeMode.Both;
                }
            }
            return result;
        }
        public bool SetTTL1OutputEdgeMode(TtlEdgeMode value)
        {
            // Output edge mode accepts only Rising or Falling, and Both throws before any command
            // is sent. The input edge setters accept all three values.
            if(value == TtlEdgeMode.Both)
            {
                // The check runs before the CommandBuilder is created, so nothing is sent when
                // this exception is thrown.
                throw new ArgumentException("Both is not a value output edge mode");
            }
            
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTE 0");
            cBuilder.Add(value.ToSendableCharacter());
            return _Connection.SendLineSet(cBuilder);
        }

        public TtlEdgeMode? GetTTL2OutputEdgeMode()
        {
            TtlEdgeMode? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("TTLOUTE 1");
            if (converter != null)
            {
                if (converter.InputString.Equals("R"))
                {
                    result = TtlEdgeMode.Rising;
                }
                else if (converter.InputString.Equals("F"))
                {
                    result = TtlEdgeMode.Falling;
                }
                else if (converter.InputString.Equals("B"))
                {
                    result = TtlEdgeMode.Both;
                }
            }
            return result;
        }
        public bool SetTTL2OutputEdgeMode(TtlEdgeMode value)
        {
            // Same Rising/Falling-only rule as TTL output 1.
            if (value == TtlEdgeMode.Both)
            {
                throw new ArgumentException("Both is not a value output edge mode");
            }
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTE 1");
            cBuilder.Add(value.ToSendableCharacter());
            return _Connection.SendLineSet(cBuilder);
        }

        public TtlEdgeMode? GetTTL3OutputEdgeMode()
        {
            TtlEdgeMode? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("TTLOUTE 2");
            if (converter != null)
            {
                if (converter.InputString.Equals("R"))
                {
                    result = TtlEdgeMode.Rising;
                }
                else if (converter.InputString.Equals("F"))
                {
                    result = TtlEdgeMode.Falling;
                }
                else if (converter.InputString.Equals("B"))
                {
                    result = TtlEdgeMode.Both;
                }
            }
            return result;
        }
        public bool SetTTL3OutputEdgeMode(TtlEdgeMode value)
        {
            // Same Rising/Falling-only rule as TTL output 1.
            if (value == TtlEdgeMode.Both)
            {
                throw new ArgumentException("Both is not a value output edge mode");
            }
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTE 2");
            cBuilder.Add(value.ToSendableCharacter());
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// TTLOUTF returns a plain ushort, so there is no null result for a caller to check.
        /// </summary>
        public ushort GetTTL1OutFunction()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("TTLOUTF 0")); } //<CR>TTLOUTF 0 nnn
        public bool SetTTL1OutFunction(ushort value)
        {
            // The function number is a single ushort after the index held in the verb text.
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTF 0");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetTTL2OutFunction()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("TTLOUTF 1")); } //<CR>TTLOUTF 1 nnn
        public bool SetTTL2OutFunction(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTF 1");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetTTL3OutFunction()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("TTLOUTF 2")); } //<CR>TTLOUTF 2 nnn
        public bool SetTTL3OutFunction(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTF 2");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        /// <summary>
        /// TTLOUTT follows the same per-index ushort pattern as TTLOUTF.
        /// </summary>
        public ushort GetTTL1OutTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("TTLOUTT 0")); } //<CR>TTLOUTT 0 nnn
        public bool SetTTL1OutTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTT 0");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetTTL2OutTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("TTLOUTT 1")); } //<CR>TTLOUTT 1 nnn
        public bool SetTTL2OutTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTT 1");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public ushort GetTTL3OutTime()
        { return _Connection.SendLineGetValue<ushort>(new CommandBuilder("TTLOUTT 2")); } //<CR>TTLOUTT 2 nnn
        public bool SetTTL3OutTime(ushort value)
        {
            CommandBuilder cBuilder = new CommandBuilder("TTLOUTT 2");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        // 45. Velocity Profile Per Button

        public int GetVelocityButtonSlowSpeed(byte button)
        {
            // Buttons are indexed 0 to 5. The parameter is a byte, so only the upper bound needs
            // checking.
            if(button >= 6)
            {
                // Nothing is built or sent before this throw. Button 6 throws, while button 5 is
                // sent.
                throw new ArgumentException("button index must be less than 6");
            }

            // The button index is the first argument after VSLOW, so the reply applies to that one
            // button.
            CommandBuilder cBuilder = new CommandBuilder("VSLOW");
            cBuilder.Add(button);
            // The getter returns a plain int, so no null result reaches the caller.
            return _Connection.SendLineGetValue<int>(cBuilder);
        } //<CR>VSLOW b nnn
        public bool SetVelocityButtonSlowSpeed(byte button, int value)
        {
            // Same 0–5 button range as the getter, checked before the command is built.
            if (button >= 6)
            {
                throw new ArgumentException("button index must be less than 6");
            }

            CommandBuilder cBuilder = new CommandBuilder("VSLOW");
            cBuilder.Add(button);
            // The speed goes after the button index, and swapping them would send the speed as an
            // index.
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        public int GetVelocityButtonFastSpeed(byte button)
        {
            // Same 0–5 button range as VSLOW.
            if (button >= 6)
            {
                throw new ArgumentException("button index must be less than 6");
            }

            CommandBuilder cBuilder = new CommandBuilder("VFAST");
            cBuilder.Add(button);
            return _Connection.SendLineGetValue<int>(cBuilder);
        } //<CR>VFAST b nnn
        public bool SetVelocityButtonFastSpeed(byte button, int value)
        {
            // Same 0–5 button range as VSLOW.
            if (button >= 6)
            {
                throw new ArgumentException("button index must be less than 6");
            }

            CommandBuilder cBuilder = new CommandBuilder("VFAST");
            cBuilder.Add(button);
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }

        // 46. Stored Points Memory

        public M2StoredPoint? GetMemoryPoint(int index)
        {
            // Null unless a reply of exactly five values comes back.
            M2StoredPoint? result = null;

            // The index is sent as an argument, and a missing or short reply gives null.
            CommandBuilder cBuilder = new CommandBuilder("PNTGET");
            cBuilder.Add(index);
            IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder);
            // PNTGET must return exactly five integers. The sixth constructor argument is always
            // null here.
            if (converter != null && converter.Count == 5)
            {
                // The five ints fill the first five constructor parameters in reply order.
                result = new(converter.GetArgument<int>(0), converter.GetArgument<int>(1), converter.GetArgument<int>(2), converter.GetArgument<int>(3), converter.GetArgument<int>(4), null);
            }
            return result;
        } //<CR>PNTGET [n]

        public int? AddMemoryPoint()
        {
            int? result = null;

            // Bare PNTADD is the no-coordinate form, and the overload below adds X, Y and Z.
            IResponseConverter converter = _Connection.SendLineGetResponse("PNTADD");
            if (converter != null)
            {
                // The new point's number is read from argument 1 of the PNTADD reply, not argument
                // 0.
                result = converter.GetArgument<int>(1);
            }

            return result;
        } //<CR>PNTADD
        public int? AddMemoryPoint(Xyz<int> value)
        {
            // Starts null, so a lost reply returns null.
            int? result = null;

            CommandBuilder cBuilder = new CommandBuilder("PNTADD");
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            // SendLineGetResponse is used instead of SendLineSet because the reply carries a
            // number to return, not just a status.
            IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder);
            if (converter != null)
            {
                // As with the parameterless PNTADD, argument 1 of the reply is returned.
                result = converter.GetArgument<int>(1);
            }

            return result;
        } //<CR>PNTADD xxx, yyy, zzz

        public int? InsertMemoryPoint(int insert, Xyz<int> value)
        {
            int? result = null;

            CommandBuilder cBuilder = new CommandBuilder("PNTINSERT");
            // The insert index comes before the coordinates.
            cBuilder.Add(insert);
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder);
            if (converter != null)
            {
                // PNTINSERT's reply is read from argument 0, unlike PNTADD, which uses argument 1.
                result = converter.GetArgument<int>(0);
            }

            return result;
        }//<CR>PNTINSERT [n] [xxx],[yyy],[zzz]
        /// <summary>
        /// Both indices go in one command, source first, then destination.
        /// </summary>
        public bool MoveMemoryPoint(int oldIndex, int newIndex)
        {
            CommandBuilder cBuilder = new CommandBuilder("PNTMOVE");
            cBuilder.Add(oldIndex);
            cBuilder.Add(newIndex);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>PNTMOVE [n] [m]
        public bool DeleteMemoryPoint(int index)
        {
            // PNTDELETE takes the list index as its only argument.
            CommandBuilder cBuilder = new CommandBuilder("PNTDELETE");
            cBuilder.Add(index);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>PNTDELETE [n]
        /// <summary>
        /// This deletes by point id, whereas DeleteMemoryPoint deletes by list index.
        /// </summary>
        public bool DeleteMemoryPointFromID(int id)
        {
            CommandBuilder cBuilder = new CommandBuilder("PNTDELETEID");
            cBuilder.Add(id);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>PNTDELETEID [n]

        public bool EditMemoryPoint(int index, Xyz<int> value)
        {
            // The index is added first, then X, Y and Z.
            CommandBuilder cBuilder = new CommandBuilder("PNTEDIT");
            cBuilder.Add(index);
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>PNTEDIT [n] [xxx],[yyy],[zzz]
        /// <summary>
        /// This edits by point id, whereas EditMemoryPoint edits by list index. In both, the key is
        /// sent before X, Y and Z.
        /// </summary>
        public bool EditMemoryPointID(int id, Xyz<int> value)
        {
            CommandBuilder cBuilder = new CommandBuilder("PNTEDITID");
            cBuilder.Add(id);
            cBuilder.Add(value.X);
            cBuilder.Add(value.Y);
            cBuilder.Add(value.Z);
            return _Connection.SendLineSet(cBuilder);
        }//<CR>PNTEDITID [i] [xxx],[yyy],[zzz]

        /// <summary>
        /// PNTCLEAR is sent bare, with no index.
        /// </summary>
        public bool ClearMemoryPoints()
        { CommandBuilder cBuilder = new CommandBuilder("PNTCLEAR"); return _Connection.SendLineSet(cBuilder); } //<CR>PNTCLEAR

        public bool GotoMemoryPoint(int index)
        {
            // PNTGOTO takes an index as its only argument, the same kind of key used by PNTGET,
            // PNTDELETE and PNTEDIT.
            CommandBuilder cBuilder = new CommandBuilder("PNTGOTO");
            cBuilder.Add(index);
            return _Connection.SendLineSet(cBuilder);
        }   //<CR>PNTGOTO [n]

        // 47. Sauron Calibration

        public string GetSauron1Description()
        { return _Connection.SendLineGetLine(new CommandBuilder("SAURON1DESC")); }   //<CR>SAURON1DESC ...<40 CHARS>...
        public bool SetSauron1Description(string value)
        {
            // result stays false unless acknowledged, and over-limit input throws, as in
            // SetDescription.
            bool result = false;

            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Sauron descriptions use the device description limits: 6 words and 40 characters
            // after non-ASCII removal.
            if (words.Length <= 6 && value.Length <= 40)
            { CommandBuilder cBuilder = new CommandBuilder("SAURON1DESC"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 40 characters"); } return result;
        }

        public string GetSauron2Description()
        { return _Connection.SendLineGetLine(new CommandBuilder("SAURON2DESC")); }   //<CR>SAURON2DESC ...<40 CHARS>...
        public bool SetSauron2Description(string value)
        {
            // Same logic as SAURON1DESC with only the verb changed.
            bool result = false;

            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Same limits as Sauron description 1.
            if (words.Length <= 6 && value.Length <= 40)
            { CommandBuilder cBuilder = new CommandBuilder("SAURON2DESC"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 40 characters"); } return result;
        }

        public string GetSauron3Description()
        { return _Connection.SendLineGetLine(new CommandBuilder("SAURON3DESC")); }   //<CR>SAURON3DESC ...<40 CHARS>...
        public bool SetSauron3Description(string value)
        {
            bool result = false;

            value = RemoveNonASCII().Replace(value, "");
            var words = value.Split();

            // Same limits as Sauron description 1.
            if (words.Length <= 6 && value.Length <= 40)
            { CommandBuilder cBuilder = new CommandBuilder("SAURON3DESC"); cBuilder.Add(value); IResponseConverter converter = _Connection.SendLineGetResponse(cBuilder); if (converter != null && converter.IsAcknowledge) { result = true; } } else { throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 40 characters"); } return result;
        }

        public double? GetSauronSpeed()
        {
            // SAURONSPEED is a double in both directions.
            double? value = _Connection.SendLineGetValue<double>(new CommandBuilder("SAURONSPEED")); return value;
        }   //<CR>SAURONSPEED nnn.n
        public bool SetSauronSpeed(double value)
        {
            CommandBuilder cBuilder = new CommandBuilder("SAURONSPEED");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }   //<CR>SAURONSPEED nnn.n
        public byte? GetSauronPosition()
        {
            // SAURONPOS is a byte, so 0 to 255 is all this pair can carry.
            byte? value = _Connection.SendLineGetValue<byte>(new CommandBuilder("SAURONPOS")); return value;
        }  //<CR>SAURONPOS n
        public bool SetSauronPosition(byte value)
        {
            CommandBuilder cBuilder = new CommandBuilder("SAURONPOS");
            cBuilder.Add(value);
            return _Connection.SendLineSet(cBuilder);
        }  //<CR>SAURONPOS n

        public M2SauronData? GetSauronData()
        {
            // Starts null for no reply or a wrong count.
            M2SauronData? result = null;

            IResponseConverter converter = _Connection.SendLineGetResponse("SAURONSTATE");
            // Exactly two byte values are required. Any other count returns null.
            if (converter != null && converter.Count == 2)
            {
                // Arguments 0 and 1 go to the M2SauronData constructor in that order.
                result = new(converter.GetArgument<byte>(0), converter.GetArgument<byte>(1));
            }

            return result;
        }//<CR>SAURONSTATE

        /// <summary>
        /// This matches any character outside U+0000–U+007F. Replacing the matches with an empty
        /// string leaves pure ASCII.
        /// </summary>
        [GeneratedRegex("[^\\u0000-\\u007F]")]
        private static partial Regex RemoveNonASCII();

        /// <summary>
        /// Matches runs of whitespace. The version check removes them all before parsing.
        /// </summary>
        [GeneratedRegex("\\s+")]
        private static partial Regex RemoveWhiteSpace();
    }
}
