using System;

namespace FlashLoader
{
    /// <summary>
    /// Carries no data; the event only signals that the user cancelled detector selection.
    /// </summary>
    public class CancelEventArgs : EventArgs
    {
        public CancelEventArgs()
        {
        }
    }

    /// <summary>
    /// Handlers receive an empty CancelEventArgs, so cancellation cannot be refused or given a
    /// reason through this argument.
    /// </summary>
    public delegate void CancelEventHandler(object sender, CancelEventArgs e);
    /// <summary>
    /// Event raised when Detector found.
    /// </summary>
    public delegate void DetectorFoundEventHandler(object sender, 
                                                   DetectorFoundEventArgs e);
    /// <summary>
    /// Event raised when Detector successfully loaded.
    /// </summary>
    public delegate void DetectorStatusEventHandler(object sender,
                                                    DetectorStatusEventArgs e);
    /// <summary>
    /// Event raised when Error occured.
    /// </summary>
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
    /// <summary>
    /// Event raised when FlashLoader finished loading detectors.
    /// </summary> 
    public delegate void FinishedEventHandler(object source, FinishedEventArgs e);
    /// <summary>
    /// Event raised when Log message occured.
    /// </summary>
    public delegate void LogEventHandler(object sender, LogEventArgs e);
    /// <summary>
    /// Event raised when frame sent to detectors.
    /// </summary>
    public delegate void PacketSentEventHandler(object sender, PacketSentEventArgs e);
}
