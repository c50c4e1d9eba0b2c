/*
 * Flashes an Intel hex image to a device over a line-based text connection, and can wait for the
 * device to come back after a power cycle. StartUpdate runs Update, which opens the port and calls
 * EnterProgrammingMode, then Erase, then SentCodeLine for each hex line, feeding SetProgress after
 * every acknowledged line. A failing step records an UpdateError in _Error, closes the port and
 * ends the run. _Error and the progress fields are reset at the start of each Update, so they
 * describe only the latest run.
 */
using Obvavia.Update.Legacy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;

namespace Obvavia.Update.Legacy
{
    /// <summary>
    /// Class handles updating an AccCan Device connected at the provided SerialPort
    /// </summary>
    public class UpdateAccCan
    {
        #region Private Vars
        /// <summary>
        /// Fraction of hex lines acknowledged in the current run, from 0.0 to 1.0.
        /// </summary>
        private double _Progress;
        /// <summary>
        /// Stays null on success; each failing step overwrites it with its own code.
        /// </summary>
        private UpdateError _Error = null;
        /// <summary>
        /// Count of lines sent and acknowledged so far, used as the numerator of _Progress.
        /// </summary>
        private int _lineProgress = 0;
        /// <summary>
        /// Progress value at the last ProgressChanged event, used by SetProgress to throttle
        /// events.
        /// </summary>
        private double _lastReportedProgress = 0;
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

        #region Public Props
        /// <summary>
        /// Last Error encounterd while programming.
        /// </summary>
        public UpdateError Error => _Error;
        /// <summary>
        /// Progress of the flashing. Range [0.0 - 1.0]
        /// </summary>
        public double Progress => _Progress;
        #endregion

        #region Public Methods
        /// <summary>
        /// Flashes the supplied binary file to an AccCan device on the specificed serial port.
        /// </summary>
        /// <param name="port">The SerialPort linked to the device to be flashed.</param>
        /// <param name="file">A valid Intel Hex formatted File</param>
        /// <returns>If an error occurres flashing the device. 
        /// Once this returns the flashing process is complete or has failed and <see cref="ErrorCode"/> details any error that occurred.</returns>
        public bool StartUpdate(IBasicConnection port, HexFile file)
        {
            // Returns Update's result unchanged: true only when every hex line was acknowledged.
            // On false, Error holds the cause.
            return  Update(port, file);
        }
        /// <summary>
        /// Blocks until the device has gone silent and then answers again. WaitForTurnOff returns
        /// once a probe throws. After that, each pass probes at 9600 and then at 38400, sleeping
        /// 500 ms between passes. There is no time limit, and exceptions inside a pass are
        /// swallowed.
        /// </summary>
        public void WaitUntilPowerCycled(IBasicConnection port)
        {
            bool found = false;
            WaitForTurnOff(port);
            while (!found)
            {
                try
                {
                    // PowerCheckSingle leaves the port at the baud it tried, so a match on the
                    // second probe leaves the port at 38400.
                    if (PowerCheckSingle(port, 9600))
                        break;
                    if (PowerCheckSingle(port, 38400))
                        break;
                    Thread.Sleep(500);
                }
                catch { }
            }
        }
        #endregion

        #region Private Programming
        /// <summary>
        /// Moves the device into programming mode in three stages. It first switches the link to
        /// 38400 baud. It then retries PPLPROG until the device answers "A". Finally it polls LVER
        /// until the reply parses as a version. Only a parsed version returns true; every other
        /// outcome sets _Error and returns false.
        /// </summary>
        private bool EnterProgrammingMode(IBasicConnection port)
        {
            try
            {
                //try faster buad for reset
                port.SendLine("BAUD 38");
                // BAUD 38 is sent at the old rate before the port is reopened at 38400, so the
                // request reaches the device at a rate it is still listening on.
                port.Close();
                port.BaudRate = 38400;
                port.TryOpen();
                
                //wait for flash load
                Thread.Sleep(1000);

                // Up to five PPLPROG attempts. Only a reply of exactly "A" leaves the loop early.
                int attempts = 5;
                while (attempts > 0)
                {
                    try
                    {
                        port.ClearBuffers();
                        port.SendLine("PPLPROG");
                        string result = port.ReadLine();
                        if (result.Equals("A"))
                            break;
                        // On any other reply, the code sends RS485 0, reads one line, waits 5 s
                        // and clears the buffers before the next attempt.
                        port.SendLine("RS485 0");
                        result = port.ReadLine();
                        Thread.Sleep(5000);
                        port.ClearBuffers();
                        attempts--;
                        // After the fifth unsuccessful attempt, programming mode is reported as
                        // failed without reaching the LVER stage.
                        if (attempts == 0)
                        {
                            _Error = new UpdateError(ErrorCode.AccCanProgModeFailed);
                            return false;
                        }
                    }
                    catch (TimeoutException)
                    {
                        // A timeout takes the same recovery path, but with a 1 s wait and no reply
                        // read. It counts against the same five attempts.
                        port.SendLine("RS485 0");
                        Thread.Sleep(1000);
                        port.ClearBuffers();
                        attempts--;
                        if (attempts == 0)
                        {
                            _Error = new UpdateError(ErrorCode.AccCanProgModeFailed);
                            return false;
                        }
                    }
                }

                // Up to ten LVER polls, each after clearing the buffers and waiting 2 s. Any
                // exception, including a read timeout, is swallowed and uses up one poll.
                for (int i = 0; i < 10; i++)
                {
                    //check LVER 
                    try
                    {

                        port.ClearBuffers();
                        Thread.Sleep(2000);
                        port.SendLine("LVER");
                        // This 3 s timeout stays on the port after the method returns, until
                        // Update sets its own value for the line writes.
                        port.ReadTimeout = 3000;
                        var verLine = port.ReadLine();
                        // Spaces become dots before parsing, so a reply of "1 2 3" parses as
                        // version 1.2.3. A single number such as "7" does not parse, because
                        // Version needs at least two parts.
                        if (Version.TryParse(verLine.Replace(' ', '.'), out Version version))
                        {
                            return true;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    catch
                    {

                    }
                }
                // Reached only when all ten LVER polls failed to produce a version.
                _Error = new UpdateError(ErrorCode.AccCanProgModeFailed);
                return false;
            }
            catch (TimeoutException)
            {
                // A timeout outside the retry loops, for example while sending BAUD or reopening
                // the port, is reported as a connection failure rather than a programming-mode
                // failure.
                _Error = new UpdateError(ErrorCode.AccCanConnection);
                return false;
            }
            catch (Exception e)
            {
                _Error = new UpdateError(ErrorCode.AccCanException, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sends erase command and waits for response
        /// </summary>
        /// <param name="port"></param>
        /// <returns>true if erased</returns>
        private bool Erase(IBasicConnection port)
        {
            // After a 1 s pause and a buffer clear, sends ERASE and reads one reply with a 5 s
            // timeout, then puts back the caller's timeout. Only "A" means success. E-BUSY and
            // E-TIMEOUT map to their own codes, and any other reply is kept as the error's Extra
            // text.
            try
            {
                string response = "";
                Stopwatch sw = new Stopwatch();
                sw.Start();
                Thread.Sleep(1000);
                port.ClearBuffers();
                var cached = port.ReadTimeout;
                port.ReadTimeout = 5000;
                port.SendLine("ERASE");
                response = port.ReadLine();
                port.ReadTimeout = cached;
                if (response.Equals("A"))
                {
                    return true;
                }
                else if (response.Equals("E-BUSY"))
                {
                    _Error = new UpdateError(ErrorCode.AccCanEraseFailedBusy);
                }
                else if (response.Equals("E-TIMEOUT"))
                {
                    _Error = new UpdateError(ErrorCode.AccCanEraseFailedTimeout);
                }
                else
                {
                    _Error = new UpdateError(ErrorCode.AccCanEraseFailedOther, response);
                }
                return false;
            }
            catch (TimeoutException)
            {
                // A timeout here is reported as a connection loss during programming, which is
                // distinct from the AccCanConnection code used before programming mode.
                _Error = new UpdateError(ErrorCode.AccCanConnectionProg);
                return false;
            }
            catch (Exception e)
            {
                _Error = new UpdateError(ErrorCode.AccCanException, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sends Update using provided file and monitors for progress
        /// </summary>
        /// <param name="port"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool Update(IBasicConnection port, HexFile file)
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
                
                // Each stage runs only if the previous one succeeded, and every failure branch
                // closes the port before returning false.
                if (EnterProgrammingMode(port))
                {
                    Log.Information("UpdateAccCan Port: {Port} Entered Programming Mode", port.ConnectionName);

                    try
                    {

                        if (Erase(port))
                        {
                            Log.Information("UpdateAccCan Port: {Port} Erased", port.ConnectionName);

                            Thread.Sleep(1000);
                            // Each line reply gets 1 s. This replaces the 3 s left by the LVER
                            // polling.
                            port.ReadTimeout = 1000;
                            var lines = hex.GenerateRawLines();
                            foreach (string line in lines)
                            {
                                // A line that fails even after SentCodeLine's retry aborts the
                                // run, and the remaining lines are not sent.
                                if (!SentCodeLine(port, line))
                                {
                                    port.Close();
                                    return false;
                                }
                                _lineProgress++;
                                // Progress is recomputed from the counter, so 50 of 200 lines
                                // gives 0.25.
                                SetProgress((double)_lineProgress / (double)lines.Count);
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
                        // Catches timeouts thrown by SentCodeLine's reads while the hex lines are
                        // being sent.
                        _Error = new UpdateError(ErrorCode.AccCanConnectionProg);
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
                _Error = new UpdateError(ErrorCode.AccCanConnection);
                return false;
            }
            catch (Exception e)
            {
                port.Close();
                _Error = new UpdateError(ErrorCode.AccCanException, e.ToString());
                return false;
            }
            // On success the port is left open. The end-of-file line has already sent EXIT and
            // RESET.
            return true;
        }
        /// <summary>
        /// Sends one hex line and expects "A". On any other reply it waits 1 s, clears the buffers
        /// and resends once. If the second reply is also not "A", the error is built from the first
        /// reply. Read timeouts are not caught here and propagate to Update.
        /// </summary>
        private bool SentCodeLine(IBasicConnection port, string line)
        {
            port.SendLine(line);
            string response = port.ReadLine();
            bool ack = response.Equals("A");
            
            if (!ack)
            {
                Thread.Sleep(1000);
                port.ClearBuffers();
                port.SendLine(line);
                ack = port.ReadLine().Equals("A");

                if (!ack)
                {
                    _Error = GetError(line, response);
                    return false;
                }
            }

            // ":00000001FF" is the Intel hex end-of-file record. Once it is acknowledged, EXIT,
            // RESET and RS485 0 are sent without reading any reply, and the method returns true.
            if (line.Equals(":00000001FF"))
            {
                port.SendLine("EXIT");
                port.SendLine("RESET");
                Thread.Sleep(100);
                port.SendLine("RS485 0");
                return true;
            }

            return ack;
        }
        /// <summary>
        /// Probes at the given baud with W8KE. A reply matching one of the three listed error
        /// strings counts as the device being up: PowerCycled is raised and true is returned. Any
        /// other reply, or any exception, returns false.
        /// </summary>
        private bool PowerCheckSingle(IBasicConnection port, int baud)
        {
            List<string> notCommandErrors = new List<string>() { "E", "E,3", "COMMAND NOT FOUND" };
            try
            {

                port.BaudRate = baud;
                port.ClearBuffers();
                port.SendLine("W8KE");
                var response = port.ReadLine();
                if (notCommandErrors.Contains(response))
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
        /// Repeats W8KE probes with no pause until a send or read throws, for example on a read
        /// timeout once the device stops answering. Every reply keeps the loop running, so the
        /// port's read timeout sets the pace.
        /// </summary>
        private void WaitForTurnOff(IBasicConnection port)
        {
            var found = false;
            while (!found)
            {
                try
                {
                    port.SendLine("W8KE");
                    var response = port.ReadLine();
                } 
                catch
                {
                    break;
                }
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// A reply of "0" yields null. Any other reply yields AccCanFlashFailedOther with text such
        /// as "Line:&lt;hex line&gt;\tResponse:&lt;reply&gt;", which is also stored in _Error.
        /// </summary>
        private UpdateError GetError(string line, string Response)
        {
            if (Response.Equals("0"))
            {
                return null;
            }
            else
            {
                return _Error = new UpdateError(ErrorCode.AccCanFlashFailedOther, string.Format("Line:{0}\tResponse:{1}", line, Response));
            }
        }

        /// <summary>
        /// Always stores the new value, but raises ProgressChanged only after a rise of at least
        /// 0.01 since the last event, or on reaching 1.0. With 200 lines each line adds 0.005, so
        /// an event fires about every second line.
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
