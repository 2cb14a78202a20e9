using System;
using VPNCommon;
using System.Collections.Concurrent;

namespace TunnelClient
{
    /// <summary>
    /// Local app-side connection. Writes are queued so that data is forwarded in arrival order, and
    /// the number of writes in flight drives downstream flow control.
    /// </summary>
    public class TcpAppConnection : IAppConnection
    {
        static readonly Log4Net Log = Log4Net.GetLogger();
        readonly ITcpConnection connection;
        readonly object sendLock = new object();
        ConcurrentQueue<byte[]> inBoundDataQueue = new ConcurrentQueue<byte[]>();

        public Action<byte[]> OnRead { get; set; }

        public Action OnResumDownStreamFlow { get; set; }

        int pendingpackets;

        public int PendingPackets
        {
            get { return pendingpackets; }
        }

        /*
         * Single packet received from FilterManager
         */
        public void SendToApp(byte[] data)
        {
            try
            {
                inBoundDataQueue.Enqueue(data);
                /* Let only one thread go past monitor. This makes sure 
                 * that TX happens in same order data comes from driver.
                 * After letting go the queue is checked again, as a packet
                 * may have come while another thread failed TryEnter.
                 */ 
                   while (!inBoundDataQueue.IsEmpty && System.Threading.Monitor.TryEnter(sendLock, 0))
                {
                    /* Drain queue till no item remains*/
                    while (!inBoundDataQueue.IsEmpty)
                    {
                        try
                        {
                            if (inBoundDataQueue.TryDequeue(out byte[] item))
                            {
                                /* Increase pending packet to be fed into TcpClient*/
                                System.Threading.Interlocked.Increment(ref pendingpackets);
                                connection.WriteAsync(item, OnWrite);
                            }
                        }
                        catch (Exception exp)
                        {
                            // Undoes the count for the item whose write threw; the exception still
                            // reaches the caller.
                            System.Threading.Interlocked.Decrement(ref pendingpackets);
                            throw exp;
                        }
                    }
                    System.Threading.Monitor.Exit(sendLock);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                Log.DebugLog("SendToApp release lock");

                // Only the thread that won TryEnter holds the lock, so only that thread exits it.
                if (System.Threading.Monitor.IsEntered(sendLock))
                {
                    System.Threading.Monitor.Exit(sendLock);
                }

            }
        }

        public void ReadFromApp()
        {
            try
            {
                // 15360 bytes stays under the 16384-byte read buffer limit in TcpConnection.
                connection.ReadAsync(15360, OnReadComplete);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Close()
        {
            try
            {
                // An empty queue takes the place of the old one, so the queued data can be
                // collected and a SendToApp racing with Close still finds a queue.
                inBoundDataQueue = new ConcurrentQueue<byte[]>();
                connection.Close();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TcpAppConnection:Close");
            }
        }

        public void ShutDown(FLOW_SHUTDOWN param)
        {
            try
            {
                connection?.ShutDown(param);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TcpAppConnection:ShutDown");
            }
        }

        public TcpAppConnection(ITcpConnection connection)
        {
            this.connection = connection;
        }

        void OnWrite(int length)
        {
            // Writes in flight at or below 100 resume the downstream flow; OnResumDownStreamFlow
            // must be set before the first write completes.
            if (System.Threading.Interlocked.Decrement(ref pendingpackets) <= 100)
            {
                OnResumDownStreamFlow();
            }
            Log.DebugLog("{0} bytes sent", length);
        }

        void OnReadComplete(byte[] data)
        {

            try
            {
                // A null buffer means end of stream or a read error.
                OnRead?.Invoke(data);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TcpAppConnection::OnReadComplete");
            }
        }
    }
}
