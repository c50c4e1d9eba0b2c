/*
 * Flashes an Intel hex image to a device over a line-based text connection, with its commands,
 * baud rates and reply checks taken from ProgramSettings. StartUpdate calls Update, which opens
 * the port and calls EnterProgrammingMode, an optional ChangeBaud, Erase, and then SentCodeLine
 * for each hex line. Progress is reported through SetProgress as lines are acknowledged. On
 * failure, StartUpdate raises Failed and, when the error's recovery asks for it, blocks in
 * WaitUntilPowerCycled. _Error and the progress fields are reset at the start of each Update and
 * shared by all of these steps.
 */
using Obvavia.Update.Legacy;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;

namespace Obvavia.Update.Legacy
{
    /// <summary>
    /// Class handles updating a ST Device connected at the provided SerialPort
    /// </summary>
    public class UpdateSTM32
    {
        #region Private Vars
        /// <summary>
        /// Fraction of hex lines acknowledged in the current run, from 0.0 to 1.0.
        /// </summary>
        private double _Progress;
        /// <summary>
        /// Null until a step fails. GetError and each failing step overwrite it.
        /// </summary>
        private UpdateError _Error = null;
        private int _lineProgress = 0;
        /// <summary>
        /// Progress value at the last ProgressChanged event, used to throttle events.
        /// </summary>
        private double _lastReportedProgress = 0;

        bool _Checks = true;
        #endregion

        #region Public Events
        /// <summary>
        /// Raised when the update process has failed to program the device.
        /// </summary>
        public event EventHandler<FailedEventArgs> Failed;
        /// <summary>
        /// Raised when the update process has changed progress.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;
        /// <summary>
        /// Raised when the update process has detected the device has fully power cycled and is ready for update 
        /// </summary>
        public event EventHandler<PowerCycledEventArgs> PowerCycled;
        #endregion

        #region Public Properties
        /// <summary>
        /// Last Error encounterd while programming.
        /// </summary>
        public UpdateError Error => _Error;
        /// <summary>
        /// Progress of the flashing. Range [0.0 - 1.0]
        /// </summary>
        public double Progress => _Progress;
        /// <summary>
        /// Debug option to force fail the update procress and request power cycle for testing
        /// </summary>
        public bool ForceFail { get; set; }
        /// <summary>
        /// Debug option to disable checks (model/version etc) for testing
        /// </summary>
        public bool Checks { get => _Checks; set => _Checks = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Flashes the supplied binary file to a ST device on the specificed serial port.
        /// </summary>
        /// <param name="port">The SerialPort linked to the device to be flashed.</param>
        /// <param name="file">A valid Intel Hex formatted File</param>
        /// <returns>If an error occurres flashing the device. 
        /// Once this returns the flashing process is complete or has failed and <see cref="ErrorCode"/> details any error that occurred.</returns>
        public bool StartUpdate(IBasicConnection port, HexFile file, ProgramSettings settings)
        {
            // The port's baud is saved before anything runs and restored on every path. Update,
            // ChangeBaud and the power-cycle probes all change BaudRate.
            bool success = false;
            var prev = port.BaudRate;
            if(ForceFail)
            {
                // ForceFail skips Update entirely and raises Failed with STForced. This path does
                // not wait for a power cycle.
                _Error = new UpdateError(ErrorCode.STForced);
                Failed?.Invoke(this, new FailedEventArgs(port.ConnectionName, UpdateDeviceType.ST, _Error));
            } 
            else if (Update(port, file, settings))
            {
                success = true;

                Log.Information("UpdateSTM32 Port: {Port} Update Done", port.ConnectionName);
            }
            else
            {
                // Failed is raised before the wait, so listeners learn of the failure before this
                // call blocks.
                FailedEvent(port);
                if (_Error != null)
                {
                    // The wait happens only for PowerCycle or Reprogram recovery. It has no time
                    // limit, so StartUpdate does not return until the device answers a probe.
                    if (_Error.Recovery == Recovery.PowerCycle || _Error.Recovery == Recovery.Reprogram)
                    {
                        WaitUntilPowerCycled(port, settings);
                    }
                } 
            }
            port.BaudRate = prev;
            return success;
        }

        /// <summary>
        /// Flashes the file with the standard program settings.
        /// </summary>
        public bool StartUpdate(IBasicConnection port, HexFile file) => StartUpdate(port, file, ProgramSettings.Standard());

        /// <summary>
        /// Polls every 500 ms until PowerCheckSingle sees a listed error reply, with no time limit.
        /// There is no first phase waiting for the device to go silent, so a device already
        /// answering with a listed error ends the wait on the first probe.
        /// </summary>
        public void WaitUntilPowerCycled(IBasicConnection port, ProgramSettings settings)
        {
            bool cycled = false;
            while (!cycled)
            {
                try
                {
                    if (PowerCheckSingle(port, settings))
                        break;
                    Thread.Sleep(500);
                }catch { }
            }
        }
        #endregion

        #region Events Access
        /// <summary>
        /// Logs the error code and extra text, then raises Failed with the same, possibly null,
        /// error.
        /// </summary>
        private void FailedEvent(IBasicConnection port)
        {
            // _Error can be null on some failure paths.
            Log.Information("UpdateSTM32 Port: {Port} Failed Error: {Error} Extra: {Extra}", port.ConnectionName, _Error?.Code, _Error?.Extra);
            Failed?.Invoke(this, new FailedEventArgs(port.ConnectionName, UpdateDeviceType.ST, _Error));
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Sends an Invalid Command supplied by the loader, checks the error response is valid for a Valid loader present
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool PowerCheckSingle(IBasicConnection port, ProgramSettings settings)
        {
            // Each probe first switches the port to StandardBaud, so a port left at a loader baud
            // is moved back. Any exception, including a read timeout, counts as "not back yet".
            try
            {

                port.BaudRate = settings.StandardBaud;
                port.ClearBuffers();
                port.SendLine(settings.InvalidCommand);
                var response = port.ReadLine();
                if (settings.NotCommandErrors.Contains(response))
                {
                    PowerCycled?.Invoke(this, new PowerCycledEventArgs(port.ConnectionName));
                    return true;
                }

                return false;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends Update using provided file and monitors for progress
        /// </summary>
        /// <param name="port"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool Update(IBasicConnection port, HexFile file, ProgramSettings settings)
        {
            // Per-run state is cleared first, so a reused instance reports fresh progress and no
            // stale error.
            _Progress = 0;
            _lineProgress = 0;
            _lastReportedProgress = 0;
            _Error = null;
            var hex = file;
            try
            {
                port.TryOpen();
                if (EnterProgrammingMode(port, settings))
                {
                    Log.Information("UpdateSTM32 Port: {Port} Entered Programming Mode", port.ConnectionName);

                    try
                    {

                        //Set up the device parameters
                        if (settings.LoaderRaiseBaud != null)
                            ChangeBaud(port, settings.LoaderRaiseBaud.Value);

                        // Erase records its own error and returns false. It catches every
                        // exception itself, so its failures never reach the timeout handler below.
                        if (Erase(port))
                        {
                            Log.Information("UpdateSTM32 Port: {Port} Erased", port.ConnectionName);


                            Thread.Sleep(1000);
                            // Erase left a 100 ms timeout on the port; line replies get 1 s
                            // instead.
                            port.ReadTimeout = 1000;
                            var lines = hex.GenerateRawLines();
                            foreach (string line in lines)
                            {
                                // Each line gets two tries here, with the buffers cleared between
                                // them. A second failure closes the port, and _Error holds the
                                // reason GetError gave.
                                if (!SentCodeLine(port, line))
                                {
                                    port.ClearBuffers();
                                    if (!SentCodeLine(port, line))
                                    {
                                        port.Close();
                                        return false;
                                    }
                                }
                                _lineProgress++;
                                // Progress is recomputed from the counter, so 50 of 200 lines
                                // gives 0.25.
                                SetProgress((double)_lineProgress / (double)lines.Count);
                            }
                            //Original program baud:
                            Thread.Sleep(1000);
                            try
                            {
                                // Switches back to StandardBaud after a 1 s pause. A failure to
                                // switch is ignored, and the run still counts as a success with
                                // the port left open.
                                port.BaudRate = settings.StandardBaud;
                            }
                            catch
                            {
                            }
                            return true;
                        }
                        else
                        {
                            port.Close();
                            return false;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Timeouts from ChangeBaud's read or SentCodeLine's reads land here. They
                        // are reported as a connection loss during programming.
                        _Error = new UpdateError(ErrorCode.STConnectionProg);
                        port.Close();
                        return false;
                    }
                }
                else
                {
                    port.Close();
                    return false;
                }
            }
            catch (TimeoutException)
            {
                port.Close();
                // A timeout outside programming mode, such as while opening the port, is reported
                // as a connection failure.
                _Error = new UpdateError(ErrorCode.STConnection);
                return false;
            }
            catch (Exception e)
            {
                port.Close();
                _Error = new UpdateError(ErrorCode.STException, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sends program command and waits for response
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool EnterProgrammingMode(IBasicConnection port, ProgramSettings settings)
        {
            // Sends ProgCommand once, then makes up to five attempts, one second apart, to get a
            // valid reply to ConfirmCommand, swallowing errors within each attempt. A success is
            // confirmed with one more round. Failure gives STProgBaudUp if that second
            // confirmation fails, and STProgNotFound if no attempt succeeded.
            try
            {
                if (settings.Loader) //Bootup not required, already there...
                {
                    return true;
                }

                bool found = false;
                port.SendLine(settings.ProgCommand);

                // The baud switch comes after ProgCommand is sent, so the command goes out at the
                // current rate and the confirmation exchange runs at LoaderBaud.
                if (settings.BaudChangeNeeded)
                    port.BaudRate = settings.LoaderBaud;

                for (int i = 0; i < 5; i++)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        port.ClearBuffers();
                    }
                    catch { }
                    try
                    {
                        port.SendLine(settings.ConfirmCommand);

                        if (settings.ConfirmResponseValid(port.NotEmptyReadLine()))
                        {
                            found = true;
                            break;
                        }
                    }
                    catch { }
                }

                if (found)
                {
                    //we're in one check it again!
                    port.SendLine(settings.ConfirmCommand);
                    // This read is outside the swallowing try, so a timeout here reaches the outer
                    // catch and becomes STException rather than STProgBaudUp.
                    if (settings.ConfirmResponseValid(port.NotEmptyReadLine()))
                    {
                        return true;
                    }
                    else
                    {
                        _Error = new UpdateError(ErrorCode.STProgBaudUp);
                        return false;
                    }
                }
                else
                {
                    _Error = new UpdateError(ErrorCode.STProgNotFound);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception not swallowed above, for example from sending ProgCommand, is
                // recorded as STException with the exception text.
                _Error = new UpdateError(ErrorCode.STException, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Requests a new device baud at the current rate. The port follows only when the reply is
        /// exactly "0"; any other reply leaves both sides unchanged and records no error. A read
        /// timeout propagates to Update.
        /// </summary>
        private void ChangeBaud(IBasicConnection port, int newBuad)
        {
            port.SendLine($"BAUD {newBuad}");
            if (port.NotEmptyReadLine().Equals("0"))
            {
                port.BaudRate = newBuad;
            }
        }

        /// <summary>
        /// Turns a failed or timed-out read into false so Erase can poll with a short timeout. On
        /// false, Response keeps its previous value.
        /// </summary>
        private static bool GetResponse(IBasicConnection port, ref string Response)
        {
            try
            {
                Response = port.NotEmptyReadLine();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a device reply to an error. "0" means success and yields null. Short and long forms
        /// such as "E1" and "E-BSY" map to the same code. Any unlisted reply becomes
        /// STEraseFailedOther carrying the line and reply, and only this branch also stores the
        /// error into _Error. It serves both erase and line replies, so the erase-named codes can
        /// also come from a hex line write.
        /// </summary>
        private UpdateError GetError(string line, string Response)
        {
            if (Response.Equals("0"))
            {
                return null;
            }
            else if (Response.Equals("E1") || Response.Equals("E-BSY"))
            {
                return new UpdateError(ErrorCode.STEraseFailedBusy);
            }
            else if (Response.Equals("E2") || Response.Equals("E-PG"))
            {
                return new UpdateError(ErrorCode.STEraseFailedPG);
            }
            else if (Response.Equals("E3"))
            {
                return new UpdateError(ErrorCode.STEraseFailedWRP);
            }
            else if (Response.Equals("E5"))
            {
                return new UpdateError(ErrorCode.STEraseFailedTimeout);
            }
            else if (Response.Equals("E-NOAB"))
            {
                return new UpdateError(ErrorCode.STFlashFailedNoAB);
            }
            else if (Response.Equals("E-VFY"))
            {
                return new UpdateError(ErrorCode.STFlashFailedVerify);
            }
            else
            {
                return _Error = new UpdateError(ErrorCode.STEraseFailedOther, string.Format("Line:{0}\tResponse:{1}", line, Response));
            }
        }

        /// <summary>
        /// Sends erase command and waits for response
        /// </summary>
        /// <param name="port"></param>
        /// <returns>true if erased</returns>
        private bool Erase(IBasicConnection port)
        {
            // Sends ERASE and polls with 100 ms reads until the reply is "0" or about two minutes
            // pass. A reply of "E" triggers another ERASE, and other replies are ignored. The last
            // reply seen then goes through GetError. For example, if nothing ever arrives, the
            // empty reply becomes STEraseFailedOther with "Line:ERASE\tResponse:".
            try
            {
                string response = "";
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // This short timeout stays on the port after Erase returns. Update raises it to 1
                // s before sending lines.
                port.ReadTimeout = 100;
                port.SendLine("ERASE");
                bool cont = true;
                while (cont)
                {

                    // Clearing cont does not skip the read below, so a "0" arriving on the final
                    // pass still counts as success.
                    if (sw.Elapsed.TotalMinutes > 2)
                    {
                        cont = false;
                    }

                    if (GetResponse(port, ref response))
                    {
                        if (response.Equals("0"))
                        {
                            cont = false;
                        }
                        else if (response.Equals("E"))
                        {
                            port.SendLine("ERASE");
                        }
                    }
                }
                sw.Stop();
                var e = GetError("ERASE", response);
                if (e == null)
                    return true;
                else
                {
                    _Error = e;
                    return false;
                }
            }
            catch (Exception e)
            {
                _Error = new UpdateError(ErrorCode.STException, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// A null line returns false without setting _Error. The end-of-file record is sent without
        /// waiting for a reply and counts as accepted. Every other line needs a reply that GetError
        /// maps to null, which means "0". Read timeouts propagate to Update.
        /// </summary>
        private bool SentCodeLine(IBasicConnection port, string line)
        {
            if (line == null)
                return false;

            port.SendLine(line);
            if (line.Equals(":00000001FF"))
            {
                return true;
            }
            else
            {
                var response = port.NotEmptyReadLine();
                var ERR = GetError(line, response);
                if (ERR == null)
                    return true;
                else
                {
                    _Error = ERR;
                    return false;
                }
            }
        }

        /// <summary>
        /// Always stores the new value, but raises ProgressChanged only after a rise of at least
        /// 0.01 since the last event, or on reaching 1.0. With 1000 lines, that is roughly every
        /// tenth line.
        /// </summary>
        private void SetProgress(double newProgress)
        {
            _Progress = newProgress;
            if ((_lastReportedProgress + 0.01) <= _Progress || _Progress >= 1.0)
            {
                _lastReportedProgress = _Progress;
                ProgressChanged?.Invoke(this, new ProgressEventArgs(_Progress));
            }
        }

        #endregion
    }
}
