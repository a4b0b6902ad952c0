using Memory;

namespace FlashLoader
{
    /// <summary>
    /// Interface for Flash Loader functionality.
    /// </summary>
    public interface IFlashLoader
    {
        /// <summary>
        /// Method to assign .ihx memory to Flash Loader for work.
        /// </summary>
        /// <param name="memory">Memory class object.</param>
        void SetData(Memory.Memory memory);
        /// <summary>
        /// Method to start loading program.
        /// </summary>
        /// <param name="lower">Lower of the Loaded pages range.</param>
        /// <param name="upper">Upper of the Loaded pages range.</param>
        void Start(byte lower, byte upper);
        /// <summary>
        /// Method to stop detector search process.
        /// </summary>
        /// <param name="all">Indicate whether detectors are running.</param>
        /// <param name="error">Indicate if any error occured.</param>
        void EndDetectorSelection(bool all, bool error);
        /// <summary>
        /// Method to start loading selected by address detector.
        /// </summary>
        /// <param name="address">Detector address.</param>
        void SelectDetector(byte address);
        /// <summary>
        /// Method to cancel current Flashloader action.
        /// </summary>
        void CancelFlashLoader();

        /// <summary>
        /// Event thrown when Selection Cancel clicked
        /// </summary>
        event CancelEventHandler Cancel;
        /// <summary>
        /// Event thrown when Flash Loader finished the work.
        /// </summary>
        event FinishedEventHandler Finished;
        /// <summary>
        /// Event thown when packet is sent.
        /// </summary>
        event PacketSentEventHandler PacketSent;
        /// <summary>
        /// Event thrown when detector found.
        /// </summary>
        event DetectorFoundEventHandler DetectorFound;
        /// <summary>
        /// Event thrown when error occured.
        /// </summary>
        event ErrorEventHandler Error;
        /// <summary>
        /// Event thrown when new log occured.
        /// </summary>
        event LogEventHandler Log;
    }
}
