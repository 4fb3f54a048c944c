using System.Text;
using System.Collections.Concurrent;

namespace CalsaLin
{
    /// <summary>
    /// This is just a ConcurrentQueue that has been extended to associate a 'who' with each queue
    /// As well, there is a graceful Pull method to retrieve its entire contents safely
    /// </summary>
    public partial class DataQueue<T> : ConcurrentQueue<T>
    {
        public DataQueue( int who ) : this( who, true, false, false ) { }
        public bool IncludeRXData { get; set; }
        public bool IncludeTXData { get; set; }
        public bool IncludeStreamingData { get; set; }
        public int Who { get; private set; }

        /// <summary>
        /// Drains the queue, appending each item's Data decoded as ASCII; an empty queue gives "".
        /// Items are read as WasReceived_Who_Data.
        /// </summary>
        public static string PullDataAsString( DataQueue<T> q )
        {
            string dataGathered = "";
            while ( q.Count > 0 )
            {
                T tt;
                if ( q.TryDequeue(out tt) )
                {
                    dataGathered = dataGathered + Encoding.ASCII.GetString( (tt as WasReceived_Who_Data)!.Data, 0, (tt as WasReceived_Who_Data)!.Data.Length );
                }
            }
            return dataGathered;
        }
        /// <summary>
        /// Removes at most one item and returns its Data, or null when the queue is empty. Any
        /// other items stay queued.
        /// </summary>
        public static byte[]? PullDataAsByteArray( DataQueue<T> q )
        {
            byte[]? dataGathered = null;
            T tt;
            if ( q.TryDequeue(out tt) )
            {
                dataGathered = (tt as WasReceived_Who_Data)!.Data;
            }
            return dataGathered;
        }

    }



}
