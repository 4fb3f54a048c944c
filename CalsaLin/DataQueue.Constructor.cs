namespace CalsaLin
{
    public partial class DataQueue<T>
    {
        /// <summary>
        /// A queue for the listener 'who' that takes received data, sent data and/or streaming data.
        /// </summary>
        public DataQueue( int who, bool includeRXData, bool includeTXData, bool includeStreamingData )
        {
            Who = who;
            IncludeRXData = includeRXData;
            IncludeTXData = includeTXData;
            IncludeStreamingData = includeStreamingData;
        }
    }
}
