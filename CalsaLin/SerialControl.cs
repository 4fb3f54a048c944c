/*
 * Wraps one serial port with a background thread that polls about every 20 ms. Each pass reads
 * whatever bytes are waiting, splits them at CR or CRLF, and hands each finished reply to every
 * registered DataQueue, tagged with the Who of the command that asked for it. Callers only enqueue
 * through Send, and the thread writes one queued command at a time. It writes the next one only
 * after the previous reply has been delivered or the queues have been cleared. StartupResources
 * must run before anything is sent or received, and Connect must open the port, since the thread
 * skips all I/O while the port is closed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using GeneralServices;

namespace CalsaLin
{
    public class SerialControl 
    {
        /// <summary>
        /// Every other member reaches the port through HasValue and Some, and the constructor only
        /// assigns it once.
        /// </summary>
        private Maybe<SerialPort> serialPort;

        /// <summary>
        /// Created by ThreadStartup and joined by ThreadShutdown; it is not reset to null
        /// afterwards.
        /// </summary>
        private Thread? mSerialThread = null;
        
        /// <summary>
        /// Set by ClearRXAndTXBuffers on a caller's thread and reset by the serial thread once it
        /// has cleared the queues.
        /// </summary>
        private bool clearAllQueues = false;

        /// <summary>
        /// Volatile because ThreadShutdown writes it on the caller's thread while the serial loop
        /// reads it on every pass.
        /// </summary>
        private volatile bool stopThread = false;

        /// <summary>
        /// While true, Send and the receive path skip their per-message log lines; the "data sent"
        /// line is still written.
        /// </summary>
        public bool StreamingInProgress { get; private set; } = false;

        public void BeginningStreaming()
        {
            StreamingInProgress = true;
        }

        public void EndingStreaming()
        {
            StreamingInProgress = false;
        }

        /// <summary>
        /// Reads the port through Some without first checking HasValue.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return serialPort.Some.IsOpen;
            }
        }

        /// <summary>
        /// Set directly on the port. The serial thread reads only the count reported by
        /// BytesToRead, so its own reads do not wait on this timeout.
        /// </summary>
        public int ReadTimeout
        {
            get { return serialPort.Some.ReadTimeout;}
            set {serialPort.Some.ReadTimeout=value;}
        }

        /// <summary>
        /// Keyed by each listener's Who, so registering a second queue with the same Who replaces
        /// the first. Concurrent, as callers register while the serial thread enumerates it.
        /// </summary>
        ConcurrentDictionary<int, DataQueue<WasReceived_Who_Data>> registry = new ConcurrentDictionary<int, DataQueue<WasReceived_Who_Data>>();
        /// <summary>
        /// Filled by Send from any thread and drained by the serial thread, one command per reply
        /// cycle.
        /// </summary>
        ConcurrentQueue<WasReceived_Who_Data> txQueue = new ConcurrentQueue<WasReceived_Who_Data>();
        /// <summary>
        /// Both filled and drained by the serial thread. At most one finished reply is passed on
        /// per pass of the loop.
        /// </summary>
        ConcurrentQueue<WasReceived_Who_Data> rxQueue = new ConcurrentQueue<WasReceived_Who_Data>();

        public PortSettings PortSettings { get; private set; } = new PortSettings();

        /// <summary>
        /// Holds the exception message, then ":::", then the inner exception's message if there is
        /// one, or nothing after the separator if there is not.
        /// </summary>
        public string LastSerialControlError { get; private set; } = "";

        /// <summary>
        /// If anything in the try block throws, the constructor records the error and returns
        /// early. The error handler, buffer sizes and initialSettings are then never applied, and
        /// PortSettings keeps its default.
        /// </summary>
        public SerialControl(string owner, PortSettings initialSettings)
        {
            string methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);

            try
            {
                OwnersName = owner;

                // The check happens after OwnersName is set, so the error log can still name the
                // owner.
                if (initialSettings == null)
                {
                    throw new Exception("initialSettings is null in cSerialControl constructor");
                }

                serialPort = new SerialPort();
                if ( !serialPort.HasValue ) 
                { 
                    throw new Exception("unable to create serial port - unknown reason"); 
                }
            }
            catch (Exception ex)
            {
                // The early return at the end of this block skips every step below it.
                LastSerialControlError = ex.Message + ":::" + (ex.InnerException==null || ex.InnerException.Message==null ? "" : ex.InnerException.Message);

                Logging.WriteX(methodName, string.Format("[{0}] ERROR {1}", OwnersName, LastSerialControlError));
          
                return;
            }

            // Hardware errors raised by the port are only logged by SerialPort_ErrorReceived and
            // do not stop the polling thread.
            serialPort.Some.ErrorReceived += new SerialErrorReceivedEventHandler(SerialPort_ErrorReceived);
            // Both buffers are 1048576 bytes (1 MiB), so large replies can build up between 20 ms
            // polls.
            serialPort.Some.WriteBufferSize = 1048576;
            serialPort.Some.ReadBufferSize = 1048576;

            // The settings object is stored and then given the port through WritePortDetails,
            // which is the same step ChangeSettings repeats later.
            this.PortSettings = initialSettings;

            this.PortSettings.WritePortDetails(serialPort.Some);

            Logging.WriteX(methodName, string.Format("[{0}] basic serial port functionality established", OwnersName));

            
            
        }

        /// <summary>
        /// Starts only the polling thread; the port is opened separately by Connect.
        /// </summary>
        public void StartupResources()
        {
            ThreadStartup();
        }

        /// <summary>
        /// Joins the thread before closing the port, so the loop is not in the middle of reading or
        /// writing when Close runs.
        /// </summary>
        public void ShutdownResources()
        {
            ThreadShutdown();
            Disconnect();
        }

        /// <summary>
        /// Returns true once the port is open, and false if there is no port or opening throws.
        /// Each failure is logged.
        /// </summary>
        public bool Connect()
        {
            string methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);

            if(serialPort.HasValue)
            {
                string badMsg = "[{0}] serial control connected from {1}";
                string port = serialPort.Some.PortName;
                try { serialPort.Some.Open(); }
                catch (Exception ex)
                {
                    badMsg = "[{0}] ERROR {1}";
                    port = ex.Message;
                }
                Logging.Write(methodName, string.Format(badMsg, OwnersName, port));

            }
            
            // Once the port has been created there is always a value here, so in practice this
            // return is reached only when the constructor failed.
            if(!serialPort.HasValue)
            {
                return false;
            }

            if(serialPort.Some.IsOpen)
            {
                return true;
            }

            try 
            { 
                serialPort.Some.Open(); 
            }
            catch(Exception e) 
            {   
                Logging.WriteX(methodName, string.Format("[{0}] ERROR {1}", OwnersName, e.Message));
                return false; 
            }
            //Good
            Logging.Write(methodName, string.Format("[{0}] serial control connected to {1}", OwnersName, serialPort.Some.PortName));
            return true;
        }

        /// <summary>
        /// Returns false when there is no port or when Close throws. A successful close, or a
        /// missing port, returns the value of HasValue.
        /// </summary>
        public bool Disconnect()
        {
            string methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);
            bool res = serialPort.HasValue;
            if (res)
            {
                string badMsg = "[{0}] serial control disconnected from {1}";
                string port = serialPort.Some.PortName;
                try { serialPort.Some.Close(); }
                catch (Exception ex)
                {
                    badMsg = "[{0}] ERROR {1}";
                    port = ex.Message;
                    res = false;
                }
                Logging.Write(methodName, string.Format(badMsg, OwnersName, port));
                
            }
            return res;
        }

        /// <summary>
        /// Every field is read back from the live port except FormName, which comes from the stored
        /// PortSettings.
        /// </summary>
        public PortSettings GetPortSettings()
        {
            return new PortSettings(serialPort.Some.BaudRate, serialPort.Some.Handshake, serialPort.Some.Parity, serialPort.Some.PortName, serialPort.Some.DataBits, serialPort.Some.StopBits, PortSettings.FormName, serialPort.Some.ReadTimeout, serialPort.Some.WriteTimeout);
        }

        /// <summary>
        /// Closes the port, stores and applies the new settings, then reopens it. If either step
        /// fails it returns false, and the port can be left closed, possibly with the new settings
        /// already written to it.
        /// </summary>
        public bool ChangeSettings(PortSettings portSettings)
        {
            string methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);

            if (!serialPort.HasValue) { return false; }

            if (portSettings == null)
            {
                Logging.WriteX(methodName, string.Format("[{0}] ERROR portSettings is null in call to ChangeSettings", OwnersName));
                return false;
            }

            // Saved so the success message can name both the old port and the new one.
            string initPort = serialPort.Some.PortName; //copy the old port name before the new settings change it
            if (Disconnect())
            {
                PortSettings = portSettings;

                PortSettings.WritePortDetails(serialPort.Some);

                if (Connect())
                {
                    Logging.Write(methodName, string.Format("[{0}] serial control disconnected from {1} and reconnected to {2} with new port settings",
                        OwnersName, initPort, serialPort.Some.PortName));
                    return true;
                }
            }
            Logging.WriteX(methodName, string.Format("[{0}] ERROR unable to disconnect serial port {1}", OwnersName, serialPort.Some.PortName));
            return false;
        }
        
        /// <summary>
        /// Returns silently, without logging, when the port is missing or closed or the data is
        /// null. The command is marked as not received (false) so queues that echo transmitted data
        /// can tell it apart from replies.
        /// </summary>
        private void SendData(int context, byte[] data, bool useCRLF = true)
        {
            if (!serialPort.HasValue) { return; }
            if (!serialPort.Some.IsOpen || data == null) { return; }

            txQueue.Enqueue(new WasReceived_Who_Data(false, context, data, useCRLF));
        }




        /// <summary>
        /// Send data through the serial port, should the context
        /// require a newline termination then the data passed should
        /// include a newline char ('\r' or '\n').
        /// </summary>
        /// <param name="who">identifies context, typically is unique to your object so that when data is read back only that object is notified</param>
        /// <param name="data">byte[] containing the data</param>
        public void Send(int who, byte[] data, bool useCRLF=true)
        {
            // The command is queued first, and the log line is written only when no streaming is
            // in progress.
            SendData(who, data, useCRLF);
            if (StreamingInProgress) { return; }
            Logging.Write(Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle), string.Format("[{0}] data queued for send |{1}|", OwnersName, ByteArrayToSafeString(data)));
        }

        /// <summary>
        ///  Send data string through the serial port, should the context
        /// require a newline termination then the data passed should
        /// include a newline string ("\r" or "\n").
        /// </summary>
        /// <param name="who">identifies context, typically is unique to your object so that when data is read back only that object is notified</param>
        /// <param name="data">string containing data</param>
        public void Send(int who, string data)
        {
            // ASCIIEncoding replaces any character outside 0–127 with '?'. This overload always
            // sends with useCRLF set to true.
            byte[] dataBytes = new ASCIIEncoding().GetBytes(data);

            Send(who, dataBytes, true);
            
        }

        /// <summary>
        /// Takes effect at the start of the serial thread's next pass, not immediately. That pass
        /// also drops any reply still being waited for.
        /// </summary>
        public void ClearRXAndTXBuffers()
        {
            clearAllQueues = true;
        }

        /// <summary>
        /// Indexing by Who adds the queue or replaces an earlier one with the same Who.
        /// </summary>
        public void RegisterForData(DataQueue<WasReceived_Who_Data> q)
        {
            registry[q.Who] = q;
        }

        public void UnRegisterForData(DataQueue<WasReceived_Who_Data> q)
        {
            if (!registry.ContainsKey(q.Who))
            {
                return;
            }
            // A queue with the same Who but a different instance is also removed, because only the
            // key is compared.
            registry.TryRemove(q.Who, out _);
        }

        public string OwnersName { get; private set; }

        /// <summary>
        /// used for serial com errors
        /// </summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Each case maps one SerialError value to a log message. Unlisted values are logged as
            // unknown, and no state changes.
            string methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);

            string errMsg;

            switch (e.EventType)
            {
                case SerialError.RXOver:
                    errMsg = "an input buffer overflow has occured: there is either no room in the input buffer, or a character was received after the End-Of-File (EOF) character";
                    break;
                case SerialError.Overrun:
                    errMsg = "a character-buffer overrun has occurred - the next character is lost";
                    break;
                case SerialError.RXParity:
                    errMsg = "the hardware detected a parity error";
                    break;
                case SerialError.Frame:
                    errMsg = "the hardware detected a framing error";
                    break;
                case SerialError.TXFull:
                    errMsg = "the application tried to transmit a character, but the output buffer was full";
                    break;
                default:
                    errMsg = "an unknown error occurred";
                    break;
            }

            Logging.WriteX(methodName, string.Format("[{0}] {1}", OwnersName, errMsg));
        }

        /// <summary>
        /// Clears stopThread before starting, so a thread started after an earlier ThreadShutdown
        /// does not exit straight away.
        /// </summary>
        private void ThreadStartup()
        {
            string methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);

            string theName = string.Format("SerialControlThread_{0}", OwnersName);

            stopThread = false;
            mSerialThread = new Thread(SerialThreadMethod) { IsBackground = true, Name = theName };
            mSerialThread.Start();
            // Busy-waits until the thread reports alive; the loop has no body and no sleep.
            do
            {
                //wait here until the serial thread has started back up before returning with txQueue.Clear() call
            } while (!mSerialThread.IsAlive);

            // Any command still in txQueue when the thread comes up is discarded, so only commands
            // sent after startup are written.
            ImmutableExtensionMethods.Clear(txQueue);

            Logging.WriteX(methodName, string.Format("[{0}] {1} created and started", OwnersName, theName));
        }

        /// <summary>
        /// Returns at once if the thread was never started. Otherwise it blocks until the loop sees
        /// stopThread, which takes at most about one 20 ms sleep plus the current pass.
        /// </summary>
        private void ThreadShutdown()
        {
            if (mSerialThread==null) { return; } //not running
            stopThread = true;
            mSerialThread.Join();
        }

        /// <summary>
        /// Bytes from 32 to 126 pass through as characters, and all others become a lowercase \xhh
        /// escape. For example, bytes 41 0D 0A become "A\x0d\x0a".
        /// </summary>
        private string ByteArrayToSafeString(byte[] bytes)
        {
            String res = "";
            foreach (byte b in bytes)
            {
                if (b<32 || b>126) { res += String.Format("\\x{0:x2}", b); }
                else { res += Convert.ToChar(b); }
            }
            return res;
        }

        /// <summary>
        /// Each pass runs in this order: honour a pending clear, read and frame incoming bytes,
        /// deliver a finished reply to the waiting command, pass one reply to the listeners, then
        /// write the next command if the line is free. The loop keeps sleeping and checking
        /// stopThread even while the port is closed.
        /// </summary>
        private void SerialThreadMethod()
        {
            var methodName = Logging.WhoAmI(MethodBase.GetCurrentMethod()!.MethodHandle);

            // Holds the only command currently waiting for a reply, along with the bytes received
            // for it.
            Transaction transaction = new Transaction();

            while (!stopThread)
            {
                // Handled on this thread so that clearing never races with the reads and writes
                // below.
                if (clearAllQueues)
                {
                    //empty the processing queues
                    ImmutableExtensionMethods.Clear(txQueue);
                    ImmutableExtensionMethods.Clear(rxQueue);
                    //should be empty and never used again - use new transaction after we clear
                    transaction = new Transaction();
                    // Reset only after both queues and the transaction have been replaced. A clear
                    // requested during this block is therefore swallowed.
                    clearAllQueues = false;
                }

                if (serialPort.HasValue && serialPort.Some.IsOpen)
                {
                    try
                    {
                        // Reads exactly the number of bytes already buffered, so the call returns
                        // without waiting for more data.
                        int BytesToRead = serialPort.Some.BytesToRead;
                        if (BytesToRead >0){
                            byte[] bytes = new byte[BytesToRead];
                            _ = serialPort.Some.Read(bytes, 0, BytesToRead);
                            // New bytes are appended after any bytes left over from the previous
                            // pass.
                            transaction.ReceivedThisLoop.AddRange(bytes);

                            // The logged text covers the leftover bytes as well as the new ones.
                            if(!StreamingInProgress)
                            {
                                Logging.Write(methodName, string.Format("[{0}] data received |{1}|", OwnersName, ByteArrayToSafeString(transaction.ReceivedThisLoop.ToArray())));
                            }
                        }

                        //
                        // move any complete reception from toRead to lastRead
                        //

                        transaction.ReceivedLastLoop.AddRange(transaction.ReceivedThisLoop.TakeWhile(b => b != 13));
                        // The line above moved every byte before the first CR into
                        // ReceivedLastLoop. This line keeps the rest, starting at that CR. If
                        // there is no CR, everything has been moved and this list becomes empty.
                        transaction.ReceivedThisLoop = transaction.ReceivedThisLoop.SkipWhile(b => b != 13).ToList();
                        // Only the first CR (or CRLF) is moved, so any later lines stay here for
                        // the following passes. For example, "OK\r\nAB" moves "OK\r\n" and leaves
                        // "AB".
                        if ((transaction.ReceivedThisLoop.Count > 1) && (transaction.ReceivedThisLoop[0] == 13) && (transaction.ReceivedThisLoop[1] == 10))
                        {
                            transaction.ReceivedLastLoop.AddRange(transaction.ReceivedThisLoop.Take(2).ToList());
                            transaction.ReceivedThisLoop = transaction.ReceivedThisLoop.Skip(2).ToList();
                        }
                        else
                        {
                            // Moves a lone CR, or nothing if the list is empty. A CR at the end of
                            // one pass followed by an LF in the next pass still ends
                            // ReceivedLastLoop with 13, 10, because TakeWhile carries the LF
                            // across.
                            transaction.ReceivedLastLoop.AddRange(transaction.ReceivedThisLoop.Take(1).ToList());
                            transaction.ReceivedThisLoop = transaction.ReceivedThisLoop.Skip(1).ToList();
                        }

                        // Replies of one byte or less are never delivered; they wait for more
                        // data. Bytes that arrive while no command awaits a reply wait there
                        // until the next send discards them.
                        if (transaction.ReceivedLastLoop.Count > 1 && transaction.Sent != null)
                        {
                            // if we are terminating with crlf, then take that into account when
                            // building the final data array that we send
                            if (transaction.Sent.UseCRLF)
                            {
                                // In CRLF mode the reply is delivered only when it ends with CR
                                // then LF. Until then, Sent stays set and no further command is
                                // written unless ClearRXAndTXBuffers is called.
                                int last = transaction.ReceivedLastLoop.Count - 1;
                                int beforeLast = transaction.ReceivedLastLoop.Count -2;


                                if ((transaction.ReceivedLastLoop[beforeLast] == 13) && (transaction.ReceivedLastLoop[last] == 10))
                                {
                                    // Delivered under the waiting command's Who, marked as
                                    // received (true). Clearing Sent allows the next queued
                                    // command to be written.
                                    rxQueue.Enqueue(new WasReceived_Who_Data(true, transaction.Sent.Who, transaction.ReceivedLastLoop.ToArray(), true));
                                    transaction.ReceivedLastLoop.Clear();
                                    transaction.Sent = null;
                                }
                            }
                            else if (transaction.ReceivedLastLoop.Contains(13))
                            {
                                // In non-CRLF mode a reply of two or more bytes is delivered as
                                // soon as its CR has arrived.
                                rxQueue.Enqueue(new WasReceived_Who_Data(true, transaction.Sent.Who, transaction.ReceivedLastLoop.ToArray(), true));
                                transaction.ReceivedLastLoop.Clear();
                                transaction.Sent = null;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A read or framing failure is logged, and the loop carries on with the
                        // same transaction.
                        Logging.WriteX(methodName, string.Format("[{0}] ERROR failed to read data", OwnersName));
                    }

                    //see if anything has been received
                    if(!rxQueue.IsEmpty)
                    {
                        // One reply is passed on per pass; any more wait in rxQueue for later
                        // passes.
                        if(rxQueue.TryDequeue(out var data))
                        {
                            // The same object is enqueued into every listening queue rather than a
                            // copy for each.
                            foreach ( var q in registry.Values)
                            {
                                if(q.IncludeRXData)
                                {
                                    q.Enqueue(data);
                                } 
                            }
                        }
                    }

                    //see if we can send something
                    if ( !txQueue.IsEmpty && serialPort.Some.BytesToWrite == 0 && transaction.Sent == null)
                    {
                        // This point is reached only when a command is queued, the output buffer
                        // is empty and no reply is awaited. Bytes left from earlier replies are
                        // discarded so they cannot be matched to the new command.
                        transaction.ReceivedThisLoop.Clear(); //any previously read data needs to be discarded at this point
                        transaction.ReceivedLastLoop.Clear();
                        
                        if(txQueue.TryDequeue(out var data))
                        {
                            // Set before writing, so the reply loop above waits for this command's
                            // reply from the next pass onwards.
                            transaction.Sent = data;
                            if  ((transaction.Sent.Data!= null &&  transaction.Sent.Data.Length > 0))
                            {
                                try
                                {
                                    serialPort.Some.Write(transaction.Sent.Data, 0, transaction.Sent.Data.Length);
                                    // Transmitted commands are echoed only to queues that asked
                                    // for them through IncludeTXData.
                                    foreach (var q in registry.Values)
                                    {
                                        if(q.IncludeTXData)
                                        {
                                            q.Enqueue(data);
                                        }   
                                    }   
                                    
                                    Logging.Write(methodName, string.Format("[{0}] data sent |{1}|", OwnersName, ByteArrayToSafeString(transaction.Sent.Data)));
                                }
                                catch (Exception ex)
                                {
                                    // A failed write discards every pending command, and Sent is
                                    // cleared, as no reply to the failed command can arrive.
                                    ImmutableExtensionMethods.Clear(txQueue);
                                    transaction.Sent = null;
                                    Logging.WriteX(methodName, string.Format("[{0}] ERROR {1}", OwnersName, ex.Message));
                                }
                            }
                        }
                    }
                    
                }

                // Sets the polling interval and stops the loop from spinning while the port is
                // closed.
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Holds the state of one request–reply exchange and is replaced whenever the queues are
        /// cleared.
        /// </summary>
        private class Transaction
        {
            /// <summary>
            /// The command awaiting a reply; null means the line is free for the next write.
            /// </summary>
            public WasReceived_Who_Data? Sent {get; set;}
            /// <summary>
            /// Bytes moved out of ReceivedThisLoop up to and including line terminators, checked
            /// each pass as a possible complete reply.
            /// </summary>
            public List<byte> ReceivedLastLoop {get; set;}
            /// <summary>
            /// Raw bytes read but not yet split at a CR.
            /// </summary>
            public List<byte> ReceivedThisLoop {get; set;}

            public Transaction()
            {
                Sent = null;
                ReceivedLastLoop = new List<byte>();
                ReceivedThisLoop = new List<byte>();
            }
        }
    }
}
