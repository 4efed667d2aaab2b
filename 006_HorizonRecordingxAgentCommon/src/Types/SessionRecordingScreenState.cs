namespace Horizon.Recording.xAgent.Common.Types
{
    /// <summary>
    /// This class represents a screen instance and its various states during recording
    /// </summary>
    public class SessionRecordingScreenState
    {
        /// <summary>
        /// This enum contains all possible states of a screen instance during recording
        /// </summary>
        public enum State
        {
            /// <summary>
            /// this screen instance is not recording yet
            /// </summary>
            Pending,

            /// <summary>
            /// recording of the screen instance is in progress
            /// </summary>
            Recording,

            /// <summary>
            /// End of screen marker found and waiting for Header
            /// </summary>
            AwaitingHeader,

            /// <summary>
            /// this screen instance has finished relaying
            /// </summary>
            Finished,

            /// <summary>
            /// This screen instance has failed
            /// </summary>
            Failed,
        }
    }
}
