/*
 * Publishes service metrics through an EventSource. Callers use the single static Log instance and
 * call its Add, Remove and Set methods, which change private long fields atomically. The
 * constructor wraps each field in a PollingCounter, which reports the current value, or an
 * IncrementingPollingCounter, which reports the change since the last poll, so an attached
 * listener reads them on each polling interval. Three counters read conversion queue and thread
 * counts straight from PendingConversionTable and ConversionThreadManager rather than from fields
 * here. Dispose releases the counters before the base source.
 */
using System.Diagnostics.Tracing;
using Horizon.Recording.WebAPI.Conversion;

namespace Horizon.Recording.WebAPI.EventCounter
{
    /// <summary>
    /// The Name is the provider name that listeners subscribe to, so renaming it changes what they
    /// must ask for.
    /// </summary>
    [EventSource(Name = "Renvivan.HorizonRecording")]
    public sealed class RecordingServerEventCounter : EventSource
    {
        #region Private members

        /// <summary>
        /// _Conversions feeds both the conversion rate counter and the total completed counter.
        /// </summary>
        private long _Conversions = 0;
        private IncrementingPollingCounter ConversionsSec;
        private PollingCounter Conversions;
        private PollingCounter ConversionQueueDepth;
        private PollingCounter ConversionThreadCount;
        private PollingCounter FreeConversionThreadCount;

        private PollingCounter RawRequests;
        private IncrementingPollingCounter RawRequestsSec;
        private long _Requests = 0;
        private long _BytesWritten = 0;
        /// <summary>
        /// Unlike the long fields, this double is replaced rather than accumulated, so its counter
        /// shows the last value set.
        /// </summary>
        private double _LastWrittenThroughputMBsec;
        private long _RecordingBytesReceived = 0;

        /// <summary>
        /// These fields only grow, except _UploadTasks, which RemoveUploadTask lowers.
        /// </summary>
        private long _SessionUpdates = 0;
        private long _SegmentUpdates = 0;
        private long _RecordingUpdates = 0;
        private long _UploadTasks = 0;

        private IncrementingPollingCounter SessionUpdatesInc;
        private PollingCounter SessionUpdates;

        private IncrementingPollingCounter SegmentUpdatesInc;
        private PollingCounter SegmentUpdates;

        private IncrementingPollingCounter RecordingUpdatesInc;
        private PollingCounter RecordingUpdates;

        private IncrementingPollingCounter DataWrittenSec;
        private IncrementingPollingCounter DataReceivedSec;

        private PollingCounter WrittenThroughputMBSec;

        private PollingCounter UploadTasks;

        /// <summary>
        /// The constructor is private so only the static Log instance exists; the self-describing
        /// format makes events carry their own layout metadata.
        /// </summary>
        private RecordingServerEventCounter() : base(EventSourceSettings.EtwSelfDescribingEventFormat)
        {
            // Each update kind gets a pair of counters over the same field: the incrementing one
            // shows change per second and the polling one the running total. For example, if
            // _SessionUpdates goes from 100 to 130 in one one-second interval, the rate shows 30
            // and the total 130.
            SessionUpdatesInc = new IncrementingPollingCounter("Session Updates", this, () =>  _SessionUpdates ) { DisplayName = "Session Updates", DisplayRateTimeScale = TimeSpan.FromSeconds(1)};
            SessionUpdates = new PollingCounter("Session Updates (total)", this, () => _SessionUpdates) { DisplayName = "Session Updates (Total)" };

            SegmentUpdatesInc = new IncrementingPollingCounter("Segment Updates", this, () => _SegmentUpdates) { DisplayName = "Segment Updates", DisplayRateTimeScale = TimeSpan.FromSeconds(1)};
            SegmentUpdates = new PollingCounter("Segment Updates (total)", this, () => _SegmentUpdates) { DisplayName = "Segment Updates (Total)"};

            RecordingUpdatesInc = new IncrementingPollingCounter("Recording Updates", this, () => _RecordingUpdates) { DisplayName = "Recording Updates", DisplayRateTimeScale = TimeSpan.FromSeconds(1)};
            RecordingUpdates = new PollingCounter("Recording Updates (total)", this, () => _RecordingUpdates) { DisplayName = "Recording Updates (Total)"};

            // The byte fields have only a rate form, labelled in Bytes; their running totals are
            // not published.
            DataWrittenSec = new IncrementingPollingCounter("Data Written (Sec)", this, () => _BytesWritten) { DisplayName = "Data Written", DisplayRateTimeScale = TimeSpan.FromSeconds(1), DisplayUnits = "Bytes" };
            DataReceivedSec = new IncrementingPollingCounter("Data Received (Sec)", this, () => _RecordingBytesReceived) { DisplayName = "Data Received", DisplayRateTimeScale = TimeSpan.FromSeconds(1), DisplayUnits = "Bytes"} ;

            // Reports whatever SetLastThroughPut last stored, labelled MB, and 0 until it is first
            // called.
            WrittenThroughputMBSec = new PollingCounter("Last Throughput", this, () => _LastWrittenThroughputMBsec) { DisplayName="Last Write Throughput", DisplayUnits="MB"};
        
            RawRequestsSec = new IncrementingPollingCounter("Requests", this, () => _Requests) { DisplayName = "Web Requests", DisplayRateTimeScale = TimeSpan.FromSeconds(1) };
            RawRequests = new PollingCounter("Web Requests (Total)", this, () => _Requests) {DisplayName="Web Requests (Total)"};

            // These three call static members of other classes on each poll, so they track those
            // classes without any call into this one.
            ConversionQueueDepth = new PollingCounter("ConversionQueueDepth", this, () => PendingConversionTable.GetCount()) { DisplayName = "Conversion Queue Depth" };
            ConversionThreadCount = new PollingCounter("ConversionThreadCount", this, () => ConversionThreadManager.GetTaskListCount()) { DisplayName = "Conversion Threads Active" };
            FreeConversionThreadCount = new PollingCounter("FreeConversionThreadCount", this, () => ConversionThreadManager.GetFreeTaskListCount()) { DisplayName = "Conversion Threads Free" };
         
            // The conversion rate and total both read _Conversions, which AddConversion and
            // AddConversions raise.
            ConversionsSec = new IncrementingPollingCounter("Conversion Rate", this, () => _Conversions) {  DisplayName = "Conversions", DisplayRateTimeScale = TimeSpan.FromSeconds(1) };
            Conversions = new PollingCounter("Total Completed Conversions", this, () => _Conversions) { DisplayName  = "Conversions Complete" };

            // The upload count goes up and down, so it is polled as the number in progress.
            UploadTasks = new PollingCounter("Active Data Uploads", this, () => _UploadTasks) { DisplayName = "Active Data Uploads" };
        }

        #endregion

        #region Public members

        /// <summary>
        /// Every update method uses Interlocked, so concurrent threads can change the same field
        /// without losing updates.
        /// </summary>
        public void AddConversion()  
        {
            Interlocked.Increment(ref _Conversions);
        }

        /// <summary>
        /// Adds a batch in one atomic step; the value is added as given, so 0 leaves the total
        /// unchanged.
        /// </summary>
        public void AddConversions(long items)
        {
            Interlocked.Add(ref _Conversions, items);
        }

        public void AddRequest() 
        {
            Interlocked.Increment(ref _Requests);
        }

        /// <summary>
        /// Byte totals accumulate for the life of the process; only the rate counter turns them
        /// into per-second figures.
        /// </summary>
        public void AddDataWritten(long bytes)
        {
            Interlocked.Add(ref _BytesWritten, bytes);
        }

        public void AddDataReceived(long bytes)
        {
            Interlocked.Add(ref _RecordingBytesReceived, bytes);
        }

        public void AddSessionUpdate()
        {
            Interlocked.Increment(ref _SessionUpdates);
        }

        public void AddSegmentUpdate()
        {
            Interlocked.Increment(ref _SegmentUpdates);
        }

        public void AddRecordingUpdate()
        {
            Interlocked.Increment(ref _RecordingUpdates);
        }

        /// <summary>
        /// Each upload needs one AddUploadTask and one matching RemoveUploadTask, or the Active
        /// Data Uploads value drifts away from the real count.
        /// </summary>
        public void AddUploadTask()
        {
            Interlocked.Increment(ref _UploadTasks);
        }

        public void RemoveUploadTask()
        {
            Interlocked.Decrement(ref _UploadTasks);
        }

        /// <summary>
        /// A plain assignment; the polling counter reads whatever value is stored last.
        /// </summary>
        public void SetLastThroughPut(double value) 
        {
            _LastWrittenThroughputMBsec = value;
        }

        /// <summary>
        /// The ?. calls skip any counter left null; the counters are released before base.Dispose
        /// runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ConversionsSec?.Dispose();
            Conversions?.Dispose();

            RawRequests?.Dispose();
            RawRequestsSec?.Dispose();

            ConversionQueueDepth?.Dispose();
            ConversionThreadCount?.Dispose();
            FreeConversionThreadCount?.Dispose();

            DataWrittenSec?.Dispose();
            WrittenThroughputMBSec?.Dispose();

            SessionUpdates?.Dispose();
            SessionUpdatesInc?.Dispose();

            SegmentUpdates?.Dispose();
            SegmentUpdatesInc?.Dispose();

            RecordingUpdates?.Dispose();
            RecordingUpdatesInc?.Dispose();

            DataReceivedSec?.Dispose();
        
            UploadTasks?.Dispose();

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Created once when the type is first used; callers reach every method through this field,
        /// as in Log.AddRequest().
        /// </summary>
        public readonly static RecordingServerEventCounter Log = new RecordingServerEventCounter();
    }
}
