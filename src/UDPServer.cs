/*
 * Wraps a UdpClient bound to one local endpoint, sending on the caller's thread and passing
 * received packets to a callback. Init binds the socket, applies a socket control code, makes it
 * non-blocking and, when a callback is given, starts RunLoop on a new thread. RunLoop posts one
 * BeginReceive at a time and waits on mThreadEvent until a receive callback sets it. In normal
 * mode the event is set after the callback returns; in DNS mode it is set first, so the next
 * receive is posted while the callback runs.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TunnelClient
{
    public class UDPServer : IUDPServer
    {
        #region Fields
        private static readonly VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();
        private UdpClient mUdpClient;
        /// <summary>
        /// Manual-reset. RunLoop resets it before each receive and waits on it; the receive
        /// callbacks, SignalShutDown and Quit set it.
        /// </summary>
        private readonly System.Threading.ManualResetEvent mThreadEvent;
        private IPEndPoint mAddr;
        private System.Action<byte[], IPEndPoint> mFnRecCb;
        /// <summary>
        /// Read by RunLoop before each receive; set by SignalShutDown and Quit, cleared by Init.
        /// </summary>
        private bool mShutdownFlag;
        #endregion

        #region Constructor,Destructor
        public UDPServer()
        {
            mUdpClient = null;
            mFnRecCb = null;
            mAddr = null;
            mThreadEvent = new System.Threading.ManualResetEvent(false);
        }
        #endregion

        #region Public APIs

        /// <summary>
        /// Wakes RunLoop so it exits after its current wait, but leaves the socket open and the
        /// callback set, unlike Quit.
        /// </summary>
        public void SignalShutDown()
        {
            mShutdownFlag = true;
            mThreadEvent.Set();
        }

        public void Init(IPEndPoint addr, System.Action<byte[], IPEndPoint> callback, bool isDns = false)
        {
            if (addr == null)
            {
                // A null address is rejected before any state changes. Other failures in Init are
                // logged and passed on to the caller.
                throw new NullReferenceException();
            }
            mShutdownFlag = false;
            try
            {
                //Set callback handler
                mFnRecCb = callback;
                mAddr = addr;
                // Binding to port 0 lets the system pick a port, which GetPort then reports.
                mUdpClient = new UdpClient(mAddr);
                // This control code is applied before switching to non-blocking mode. Where the
                // platform does not know it, the failure is logged and the socket works without it.
                try
                {
                    mUdpClient.Client.IOControl((IOControlCode)(-1744830452),
                                                         new byte[] { 0, 0, 0, 0 },
                                                         null);
                }
                catch (SocketException e)
                {
                    Log.LogException(e, "UdpServer::Init IOControl");
                }
                mUdpClient.Client.Blocking = false;
                if (mFnRecCb != null)
                {
                    // Without a callback no thread is started, so the socket only sends. isDns is
                    // boxed into the thread's start parameter.
                    new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(RunLoop)).Start(isDns);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "UdpServer::Init");
                throw;
            }
        }

        /// <summary>
        /// The flag and event are set before the socket is closed, so RunLoop ends after waking. A
        /// receive still pending then fails, and its callback logs the exception.
        /// </summary>
        public void Quit()
        {
            mShutdownFlag = true;
            mThreadEvent.Set();
            try
            {
                if (mUdpClient != null)
                {
                    mUdpClient.Close();
                    mUdpClient = null;
                }
                mAddr = null;
                mFnRecCb = null;
            }
            catch (Exception e)
            {
                Log.LogException(e, "UdpServer::Quit");
            }
        }
  

        /// <summary>
        /// Returns before the send completes; destination travels as the async state so that
        /// AsyncWriteCallback can log it.
        /// </summary>
        public void SendAsync(byte[] data, IPEndPoint destination)
        {
            Log.DebugLog("UDP: Sending data len:{0}, Destination:{1}", data.Length,destination);
            mUdpClient.BeginSend(data, data.Length, destination, new System.AsyncCallback(AsyncWriteCallback), destination);
        }

        public void Send(byte[] data, IPEndPoint destination)
        {
            Log.DebugLog("UDP: Sending data len:{0}, Destination:{1}", data.Length, destination);
            mUdpClient.Send(data, data.Length,destination);
        }

        public void Send(byte[] data, string address, int port)
        {
            Log.DebugLog("UDP: Sending data len:{0}, Destination:{1}:{2}", data.Length, address, port);
            mUdpClient.Send(data, data.Length, address, port);
        }

        /// <summary>
        /// If Init was given port 0, this is the port the system assigned.
        /// </summary>
        public int GetPort()
        {
            return ((IPEndPoint)mUdpClient.Client.LocalEndPoint).Port;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// An exception from BeginReceive is logged and the loop posts again on its next pass; only
        /// the shutdown flag ends the loop.
        /// </summary>
        private void RunLoop(object param)
        {
            bool isDns = (bool)param;
            while (!mShutdownFlag)
            {
                try
                {
                    mThreadEvent.Reset();
                    if (isDns)
                    {
                        mUdpClient.BeginReceive(new AsyncCallback(AsyncDNSReceiveData), mUdpClient);
                    }
                    else
                    {
                        mUdpClient.BeginReceive(new AsyncCallback(AsyncReceiveData), mUdpClient);

                    }
                    Log.DebugLog("UDPServer::RunLoop waiting for data");
                    mThreadEvent.WaitOne();
                }
                catch (Exception e)
                {
                    Log.LogException(e, "UdpServer::RunLoop");
                }
            }
            Log.DebugLog("UDPServer::RunLoop going down");
        }

        private void AsyncReceiveData(IAsyncResult ar)
        {
            try
            {
                IPEndPoint endpoint = null;

                // endpoint is filled in with the sender's address.
                byte[] data = mUdpClient.EndReceive(ar, ref endpoint);

                //Trigger the Callback
                if (mFnRecCb != null)
                {
                    mFnRecCb(data, endpoint);
                }
                else
                {
                    Log.DebugLog("UDPServer::AsyncReceiveData received data from {0} but callback not set hence blocked", endpoint);
                }
                // The event is signalled after the callback returns, so packets are handed over
                // one at a time in order. If EndReceive or the callback throws, it is set below.
                mThreadEvent.Set();
            }
            catch (Exception e)
            {
                Log.LogException(e, "UDPServer::AsyncReceiveData");
                mThreadEvent.Set();
            }
        }

        private void AsyncDNSReceiveData(IAsyncResult ar)
        {
            try
            {
                // Set before EndReceive, so RunLoop posts the next receive while this packet is
                // still being handled and callbacks can overlap.
                mThreadEvent.Set();
                IPEndPoint endpoint = null;
                byte[] data = mUdpClient.EndReceive(ar, ref endpoint);

                //Trigger the Callback
                if (mFnRecCb != null)
                {
                    mFnRecCb(data, endpoint);
                }
                else
                {
                    Log.DebugLog("UDPServer::AsyncDNSReceiveData received data from {0} but callback not set hence blocked", endpoint);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "UDPServer::AsyncDNSReceiveData");
            }
        }

        /// <summary>
        /// A failed send is only logged here and never reaches the caller of SendAsync.
        /// </summary>
        private void AsyncWriteCallback(IAsyncResult ar)
        {
            try
            {
                IPEndPoint endpoint = (IPEndPoint)ar.AsyncState;
                int len = mUdpClient.EndSend(ar);
                Log.DebugLog("UDP: {0} bytes sent to {1}", len, endpoint);
            }
            catch (Exception e)
            {
                Log.LogException(e, "UdpServer::AsyncWriteCallback");
            }
        }
        #endregion

    }
}
