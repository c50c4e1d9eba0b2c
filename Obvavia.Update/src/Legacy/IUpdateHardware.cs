using System;
using System.Linq;

namespace Obvavia.Update.Legacy
{
    /// <summary>
    /// Interface to an update handler that can perform the update.
    /// </summary>
    public interface IUpdateHardware
    {
        /// <summary>
        /// Start the update
        /// </summary>
        /// <param name="port">The connection to use</param>
        /// <param name="file">The hex file to use</param>
        /// <param name="settings">The program settings</param>
        /// <returns>True if started, false if not</returns>
        bool StartUpdate(IBasicConnection port, HexFile file, ProgramSettings settings)   ;

        /// <summary>
        /// The progress of the update from 0 to 1
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// If the progress is > 1, don't, but generates an
        /// arbitary error.
        /// </summary>
        bool ForceFail { get; set; }
        /// <summary>
        /// Fired when update failed - used during testing only
        /// </summary>
        event EventHandler<FailedEventArgs> Failed;

        /// <summary>
        /// Fired when update progress changed so user interface can be updated
        /// </summary>
        event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// The update error (only relevant when StartUpdate returns false)
        /// </summary>
        UpdateError Error { get; }

   
    }
}
