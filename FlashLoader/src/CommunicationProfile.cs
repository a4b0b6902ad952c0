/*
 * Holds one named set of transfer settings: a frame size, a count of ask rounds and five wait
 * values, kept as public fields that the constructor fills in. DefaultProfiles offers two
 * ready-made presets.
 */
namespace FlashLoader
{
    public class CommunicationProfile
    {
        public string name;

        public int frameSize;
        public int askRounds;
        public int waitAfterInit;
        public int waitAfterStopWatchdog;
        public int waitAfterClearFlash;
        public int waitBetweenFrames;
        public int waitBetweenWaitFrames;

        public CommunicationProfile(string name, int frameSize, int askRounds, 
            int waitAfterInit, int waitAfterStopWatchdog, int waitAfterClearFlash, 
            int waitBetweenFrames, int waitBetweenWaitFrames)
        {
            this.name = name;
            this.frameSize = frameSize;
            this.askRounds = askRounds;
            this.waitAfterInit = waitAfterInit;
            this.waitAfterStopWatchdog = waitAfterStopWatchdog;
            this.waitAfterClearFlash = waitAfterClearFlash;
            this.waitBetweenFrames = waitBetweenFrames;
            this.waitBetweenWaitFrames = waitBetweenWaitFrames;
        }

        /// <summary>
        /// Returns only the name, so any text display of a profile shows just its name.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

        protected static CommunicationProfile profDefault = new CommunicationProfile("Default", 150, 40, 100, 500, 1500, 300, 200);
        /// <summary>
        /// Remote keeps Default's frame size, ask rounds, init wait and wait-frame gap, but doubles
        /// the three other waits: 500 to 1000, 1500 to 3000 and 300 to 600.
        /// </summary>
        protected static CommunicationProfile profRemote = new CommunicationProfile("Remote", 150, 40, 100, 1000, 3000, 600, 200);

        /// <summary>
        /// The array holds the same instances as the protected fields, so changing
        /// DefaultProfiles[0] also changes profDefault.
        /// </summary>
        public static CommunicationProfile[] DefaultProfiles = { profDefault, profRemote };

    }

}
