/*
 * Carries the fraction that EsUsbBootLoader reports through ProgressChanged.
 */
namespace Obvavia.Update
{
    public class ProgressEventArgs : EventArgs
    {
        public Double Progress { get; set; }

        public ProgressEventArgs(Double progress)
        {
            Progress = progress;
        }
    }
}
