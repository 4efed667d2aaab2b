namespace Horizon.Recording.xAgent.Common.Types
{
    /// <summary>
    /// This class represents any relay session and its various states during recording
    /// </summary>
    public class SessionRecordingThreadState
    {
        /// <summary>
        /// This enum contains all possible states of a relay session during recording
        /// </summary>
        public enum State
        {
            /// <summary>
            /// This state indicates that this relay session is not assigned to any relay thread
            /// </summary>
            Pending,

            /// <summary>
            /// This state indicates that the relay session isassigned to a relay thread but nothing
            /// is recorded yet
            /// </summary>
            PendingRecording,

            /// <summary>
            /// This state indicates that the relay session has started recording session log
            /// </summary>
            Recording,

            /// <summary>
            /// This state indicates that the relay session has received resize data in the middle of the
            /// recording fro resizing the console window
            /// <para>
            /// /// Relay Thread will perform the console windows resizing and move the state to AwaitingRestart
            /// </para>
            /// </summary>
            AwaitingResize,

            /// <summary>
            /// This state indicates that the relay session has completed the current screen recording
            /// and further for that screen it waits recording to be restarted for the next screen
            /// </summary>
            AwaitingRestart,

            /// <summary>
            /// This state indicates that the relay session has completed the recording for the session.
            /// The session might restart for other screen again to finish the recording of that screen
            /// However the screen is recording pending now
            /// </summary>
            PendingFinished,

            /// <summary>
            /// This state indicates that the relay session has completed the recording for the
            /// current screen
            /// </summary>
            Finished,

            /// <summary>
            /// This state indicates that the relay session has been failed due to any error
            /// </summary>
            Failed,
        }
    }
}
