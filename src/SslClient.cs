/*
 * Keeps one TLS connection to a tunnel server and serializes all outbound traffic over it through
 * a single background send thread. Init must run first: it creates the connection, stores the
 * caller's callbacks, resets the queues and starts SendLoop. Connect then opens TCP; the success
 * callback starts the handshake timer and authenticates synchronously. Send only enqueues:
 * high-priority buffers go to one control queue and the rest to a FIFO per flow, and an event
 * wakes the send thread. That thread drains control data first, then writes flow data in rounds of
 * at most five buffers per flow, applying back-pressure to flows whose queues grow too long.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using VPNCommon;

namespace TunnelClient
{
    // Public: SSL client class
    public class SslClient : ISslClient
    {
        // Private members
        private string serverName;
        private int port;
        private ISslConnection sslConnection;
        private Action onSslEstablished;
        private Action onSslAuthFailureTcCallback;
        private Action onConnectFailureTcCallback;
        private Action onTimeoutSslHandshakeTcCallback;

        /// <summary>
        /// Control buffers, drained completely before flow data and again between flow writes
        /// whenever the control event is set.
        /// </summary>
        private ConcurrentQueue<byte[]> outBoundControlQueue;
        /// <summary>
        /// One FIFO per flow, so a flow's buffers leave in order while flows are served
        /// round-robin; entries are removed once a closed flow's queue is empty, or when a UDP flow
        /// gets no response.
        /// </summary>
        private ConcurrentDictionary<IFlow, ConcurrentQueue<byte[]>> outBoundDataQueuesPerFlow;

        private static readonly Log4Net Log = Log4Net.GetLogger();
        private readonly Stopwatch connectionTimer = new Stopwatch();
        private readonly System.Timers.Timer sslHandshakeTimeoutTimer = new System.Timers.Timer();
        /// <summary>
        /// Written by Quit and SignalShutDown and polled by the send thread at each wait, each
        /// inner pass and each flow, so the thread stops within about one 200 ms wait.
        /// </summary>
        private bool shutdown;
        private Thread sendThread;
        /// <summary>
        /// Indexed by SEND_EVENT: slot 0 signals control data and slot 1 signals flow data; both
        /// are auto-reset, so each wait consumes one signal.
        /// </summary>
        private AutoResetEvent[] sendEvent = new AutoResetEvent[2];

        // Constructor
        public SslClient()
        {
            // Read once per instance; the timer interval is fixed here and is not changed by Init
            // or Connect.
            Configuration appConfig = Configuration.GetInstance();

            serverName = string.Empty;
            port = 0;

            // Set SSL Handshake timeout from the configured number of seconds
            sslHandshakeTimeoutTimer.Interval = int.Parse(appConfig["ssl_timeout"]) * 1000;
            // Elapsed runs on a thread-pool thread, so TimeoutSslHandshake can run at the same
            // time as the connect and authenticate callbacks.
            sslHandshakeTimeoutTimer.Elapsed += this.TimeoutSslHandshake;
            // Single-shot: each Start arms exactly one expiry. For example, ssl_timeout "10" gives
            // 10 * 1000 = 10000 ms.
            sslHandshakeTimeoutTimer.AutoReset = false;
            sslHandshakeTimeoutTimer.Enabled = false;

            sendEvent[0] = new AutoResetEvent(false);
            sendEvent[1] = new AutoResetEvent(false);
        }


        // API: Initialize SSL client
        public void Init(string server, int serverPort, RemoteCertificateValidationCallback callback, Action onSslEstablishedCallback, Action onSslAuthFailedCallback, Action onConnectFailure, Action onTimeoutSslHandshake, bool checkCertRevocation = false)
        {
            // Init can be called again on the same instance; each call replaces the connection,
            // the callbacks and both queues.
            Log.DebugLog("SslClient::Init");
            serverName = server;
            port = serverPort;

            // The validation callback is handed to the factory, so certificate checking belongs to
            // the connection object rather than this class.
            sslConnection = ConnectionFactory.GetSslConnection(callback);
            // set to false by default
            sslConnection.CheckCertificateRevocation = checkCertRevocation;

            onSslEstablished = onSslEstablishedCallback;
            onSslAuthFailureTcCallback = onSslAuthFailedCallback;
            onConnectFailureTcCallback = onConnectFailure;
            onTimeoutSslHandshakeTcCallback = onTimeoutSslHandshake;

            // reset
            shutdown = false;
            // Fresh queues mean anything still buffered from an earlier session is dropped rather
            // than sent on the new connection.
            outBoundControlQueue = new ConcurrentQueue<byte[]>();
            outBoundDataQueuesPerFlow = new ConcurrentDictionary<IFlow, ConcurrentQueue<byte[]>>();

            // A send thread from a previous Init is aborted before the new one starts, so only one
            // thread ever writes to the stream.
            if (sendThread != null)
            {
                sendThread.Abort();
                sendThread = null;
            }

            // start a new send thread
            sendThread = new Thread(this.SendLoop);
            // Background, so a send thread that is still running does not keep the process alive
            // at exit.
            sendThread.IsBackground = true;
            sendThread.Start();
        }

        public IPEndPoint GetRemoteEndPoint()
        {
            // Null before Init and after Quit.
            if (sslConnection == null)
            {
                return null;
            }
            else
            {
                return sslConnection.RemoteEndPoint;
            }
        }
        // API: Connect to the server
        public void Connect(X509CertificateCollection clientAuthCerts)
        {
            // Measures connect plus handshake time; OnAuthenticated stops it and logs the elapsed
            // milliseconds.
            connectionTimer.Restart();
            // Empties the framework's cached TLS credentials so this attempt negotiates a full
            // handshake instead of reusing a cached session.
            ClearSslCache();
            sslConnection.ClientCertificates = clientAuthCerts;
            // OnConnected runs on success and the caller's connect-failure callback on failure;
            // the client certificates must already be set, because the handshake follows directly
            // in OnConnected.
            sslConnection.ConnectAsync(serverName, port, this.OnConnected, onConnectFailureTcCallback);
        }

        // API: Start an asynchronous read operation on the SSL Stream
        public void ReadAsync(int maxLength, Action<byte[]> onRead)
        {
            try
            {
                // When the stream is not ready, the read is only logged and onRead is never
                // invoked; callers relying on the callback will wait.
                if (sslConnection.Connected && sslConnection.IsAuthenticated)
                {
                    sslConnection.ReadAsync(maxLength, onRead);
                }
                else
                {
                    Log.DebugLog("SslClient::ReadAsync SSL Stream not connected");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "SslClient::ReadAsync");

                // A null buffer tells the caller the read failed, which is different from the
                // not-connected case where no callback happens.
                if (onRead != null)
                {
                    onRead(null);
                }
            }
        }

        // API: Start an asynchronous write operation on the SSL Stream
        public void WriteAsync(byte[] data, Action<int> onWrite)
        {
            try
            {
                // As with ReadAsync, a stream that is not ready only produces a log line and
                // onWrite is not called.
                if (sslConnection.Connected && sslConnection.IsAuthenticated)
                {
                    sslConnection.WriteAsync(data, onWrite);
                }
                else
                {
                    Log.DebugLog("SslClient::WriteAsync SSL Stream not connected");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "SslClient::WriteAsync");

                if (onWrite != null)
                {
                    // Zero bytes written is how the failure reaches the caller.
                    onWrite(0);
                }
            }
        }

        // API: Shut down the SSL client, terminating all connections which are still active
        public void Quit()
        {
            Log.DebugLog("SSLClient::Quit()");
            // The flag is raised first so the send thread leaves its loops before the queue and
            // the connection underneath it are removed.
            shutdown = true;
            outBoundControlQueue = null;
            outBoundDataQueuesPerFlow?.Clear();

            // Close releases the timer, unlike the Stop in TimeoutSslHandshake.
            sslHandshakeTimeoutTimer.Close();

            sslConnection?.Close();
            sslConnection = null;

            if (sendThread != null)
            {
                sendThread.Abort();
                // Waits at most one second for the aborted thread to finish before dropping the
                // reference.
                sendThread.Join(1000);
                sendThread = null;
            }
            Log.InfoLog("Client closed.");
        }

        public void SignalShutDown()
        {
            // Only raises the flag: the send thread exits its loop, but the connection, timer and
            // queues stay as they are until Quit.
            shutdown = true;
        }

        /// <summary>
        /// Non-blocking: it only queues the buffer and reports success; the actual write happens
        /// later on the send thread, so a later write failure is not reported here.
        /// </summary>
        public VPN_RESULT Send(IFlow flow, byte[] data, bool highPriority)
        {
            try
            {
                // After Quit nulls the connection, the resulting exception is caught below and
                // reported with the same disconnected result.
                if (!sslConnection.IsAuthenticated || !sslConnection.Connected)
                {
                    Log.ErrorLog("SslClient::Send: IsAuthenticated: {0} Connected: {1}", sslConnection.IsAuthenticated, sslConnection.Connected);
                    return VPN_RESULT.VPN_ERROR_TCP_DISCONNECTED;
                }

                if (highPriority)
                {
                    Log.DebugLog("SslClient::Send: Queueing control Data, Length: {0}", data.Length);
                    outBoundControlQueue.Enqueue(data);
                    // The send thread serves the control queue before any flow data on every pass.
                    sendEvent[(int)SEND_EVENT.CONTROL].Set(); // Control queue has something, let it be sent the soonest
                }
                else
                {
                    // A flow's first buffer creates its queue, and later buffers are appended to
                    // the same queue.
                    if (outBoundDataQueuesPerFlow.ContainsKey(flow))
                    {
                        Log.DebugLog("SslClient::Send: Existing Flow Queueing Data, Length: {0} FlowId: {1}", data.Length, flow.Id);
                        ConcurrentQueue<byte[]> dataQ = null;
                        if (outBoundDataQueuesPerFlow.TryGetValue(flow, out dataQ))
                        {
                            dataQ.Enqueue(data);
                        }
                    }
                    else
                    {
                        Log.DebugLog("SslClient::Send: NewFlow Queueing Data, Length: {0} FlowId: {1}", data.Length, flow.Id);
                        ConcurrentQueue<byte[]> dataQ = new ConcurrentQueue<byte[]>();
                        dataQ.Enqueue(data);
                        outBoundDataQueuesPerFlow.TryAdd(flow, dataQ);
                    }
                    // The event is set for every buffer, but because it is auto-reset, several
                    // quick sends can wake the thread just once; one wake-up drains everything
                    // available.
                    sendEvent[(int)SEND_EVENT.DATA].Set();  // Data queue has something, let it be sent
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog("SslClient::Send: Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Log.ErrorLog("SslClient:Send: Inner exception: {0}", e.InnerException.Message);
                }

                return VPN_RESULT.VPN_ERROR_TCP_DISCONNECTED;
            }
            return VPN_RESULT.VPN_SUCCESS;
        }
        public CERT_AUTH_TYPE CertUsedForAuth()
        {
            // NONE when no connection exists, that is, before Init or after Quit.
            CERT_AUTH_TYPE certTypeUsed = CERT_AUTH_TYPE.NONE;
            if (sslConnection != null)
            {
                certTypeUsed = sslConnection.CertUsedForAuth;
            }

            return certTypeUsed;
        }

        /// <summary>
        /// The values are used as indexes into sendEvent, so their order must match how the two
        /// events are created in the constructor.
        /// </summary>
        enum SEND_EVENT : int
        {
            CONTROL = 0,
            DATA
        };
        // Private: Send the queued data
        private void SendLoop()
        {
            Log.DebugLog("SslClient::SendLoop");
            try
            {
                // Any exception ends this loop and the thread, and the three handlers below differ
                // only in the text they log.
                while (!shutdown)
                {
                    bool isDataAvailable = false;
                    // WaitAny returns WaitHandle.WaitTimeout (258) when nothing is signalled,
                    // which also passes the >= 0 test, so the queues are checked at least every
                    // 200 ms even without a signal.
                    if (WaitHandle.WaitAny(sendEvent, TimeSpan.FromMilliseconds(200)) >= 0)
                    {
                        isDataAvailable = false;

                        // Repeats while any flow still has buffered data after its five-buffer
                        // share, so a long queue is sent over several rounds without waiting for a
                        // new signal.
                        do
                        {
                            if (shutdown)
                            {
                                // close down signalled break return
                                break;
                            }

                            // Process Control Data first Completely
                            ProcessPriorityData();

                            // Process Other streams
                            isDataAvailable = ProcessOutboundQueues();
                        } while (isDataAvailable);
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                Log.ErrorLog("SslClient::SendLoop: InvalidOperationException: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Log.ErrorLog("SslClient::SendLoop: Inner exception: {0}", e.InnerException.Message);
                }
            }
            catch (IOException e)
            {
                Log.ErrorLog("SslClient::SendLoop: IOException: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Log.ErrorLog("SslClient::SendLoop: Inner exception: {0}", e.InnerException.Message);
                }
            }
            catch (Exception e)
            {
                Log.ErrorLog("SslClient::SendLoop: Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Log.ErrorLog("SslClient::SendLoop: Inner exception: {0}", e.InnerException.Message);
                }
            }
        }

        private void ProcessPriorityData()
        {
            byte[] priorityData = null;

            // Runs until the queue is empty, so control data queued during these writes is also
            // sent before this method returns.
            while (!outBoundControlQueue.IsEmpty)
            {
                priorityData = null;
                if (outBoundControlQueue.TryDequeue(out priorityData))
                {
                    // A synchronous write: an IOException here ends SendLoop through its handlers.
                    sslConnection.Write(priorityData);
                    Log.DebugLog("Sent {0} bytes Priority Data to Tunnel Server", priorityData.Length);
                }
            }
        }
        /// <summary>
        /// Makes one round over all flows and returns true if any flow still has queued data
        /// afterwards.
        /// </summary>
        private bool ProcessOutboundQueues()
        {
            bool isDataAvailable = false;

            // Go through the data queue of each flow
            foreach (KeyValuePair<IFlow, ConcurrentQueue<byte[]>> outBoundDataKeyPair in outBoundDataQueuesPerFlow)
            {
                IFlow flow = outBoundDataKeyPair.Key;
                ConcurrentQueue<byte[]> outBoundDataPerFlow = outBoundDataKeyPair.Value;
                // Caps each flow at five buffers per round. For example, flows holding 12 and 3
                // buffers send 5 and 3 in the first round and return true; the first flow then
                // needs two more rounds.
                int maxElementsPerRun = 5;

                if (shutdown)
                {
                    // close down signalled break return
                    break;
                }

                // A flow that is neither connected nor closed is still waiting for the server, so
                // its data stays queued; only UDP flows are checked for a response timeout.
                if (!flow.IsFlowClosed && !flow.IsFlowConnected)
                {
                    Log.DebugLog("FLOW#{0} IsFlowConnected: {1} IsFlowClosed: {2} is still connecting, do not send buffered data",
                                        flow.Id, flow.IsFlowConnected, flow.IsFlowClosed);

                    //If connection still not established response not received from Tunnel server
                    if (flow.Protocol == VPN_PROTOCOL.IPPROTO_UDP)
                    {
                        HandleUdpNoResponseFlow((UDPFlow)flow);
                    }
                    continue;
                }

                // Remove flow with no pending data to send and which is closed
                if (flow.IsFlowClosed && outBoundDataPerFlow.IsEmpty)
                {
                    Log.DebugLog("FLOW#{0} Closed already, removing send queue", flow.Id);
                    outBoundDataQueuesPerFlow.TryRemove(flow, out _);
                    continue;
                }

                // Runs before the writes, so the pause and resume decisions use the queue length
                // at the start of this flow's turn.
                PauseOrResumeQueue(outBoundDataKeyPair);

                while (!outBoundDataPerFlow.IsEmpty && maxElementsPerRun > 0)
                {
                    byte[] data = null;
                    if (outBoundDataPerFlow.TryDequeue(out data))
                    {
                        sslConnection.Write(data);
                        Log.DebugLog("FLOW#{0} Sent {1} bytes to Tunnel Server ", flow.Id, data.Length);
                    }

                    // Counts attempts, not successful dequeues, so a failed TryDequeue still uses
                    // up one of the five slots.
                    --maxElementsPerRun;

                    // If control channel event comes, send priority data first.
                    if (sendEvent[(int)SEND_EVENT.CONTROL].WaitOne(TimeSpan.FromMilliseconds(0)))
                    {
                        Log.DebugLog("Control Event is Set send priority data First");
                        ProcessPriorityData();
                    }
                }
                // Set by any flow that is left with data, so one busy flow keeps the outer
                // do-while running for all flows.
                if (!outBoundDataPerFlow.IsEmpty)
                {
                    isDataAvailable = true;
                }
            }
            return isDataAvailable;
        }

        private void HandleUdpNoResponseFlow(UDPFlow flow)
        {
            try
            {
                // Uses wall-clock time since the flow's last I/O. For example, LastIoTime 2.5 s
                // ago gives 2500 ms, which is at least 2000, so the flow is timed out and its
                // queue is discarded.
                if ((DateTime.Now - flow.LastIoTime).TotalMilliseconds >= 2000)
                {
                    Log.DebugLog("FLOW#{0} NoResponse from TS close, remove send queue", flow.Id);
                    flow.OnFlowTimeOut();

                    outBoundDataQueuesPerFlow.TryRemove(flow, out _);
                }
            }
            catch (Exception e)
            {
                // A failure here is logged and does not stop the send loop; the flow is simply
                // checked again on the next round.
                Log.LogException(e, null);
            }
        }

        //If TS queue count more than threshold stop sending till queue count becomes normal.
        private void PauseOrResumeQueue(KeyValuePair<IFlow, ConcurrentQueue<byte[]>> outBoundDataKeyPair)
        {
            int maxBufferCountForPause = 0;
            int minBufferCountForResume = 0;

            IFlow flow = outBoundDataKeyPair.Key;
            ConcurrentQueue<byte[]> dataPerFlow = outBoundDataKeyPair.Value;

            // The gap between the pause and resume thresholds gives hysteresis. For example, a TCP
            // flow pauses at 500 queued buffers, stays paused from 499 down to 101, and resumes at
            // 100.
            minBufferCountForResume = 100;

            // UDP flows may queue twice as many buffers (1000) before their upstream is paused.
            maxBufferCountForPause = (flow.Protocol == VPN_PROTOCOL.IPPROTO_TCP ? 500 : 1000);

            // Flows that are not connected are skipped, so their pause state does not change while
            // they connect.
            if (flow.IsFlowConnected)
            {
                // Check Queue count, if local server queue data more than threshold stop sending.
                if (flow.FlowUpStreamReady && dataPerFlow.Count >= maxBufferCountForPause)
                {
                    Log.DebugLog("FLOW#{0} pause send queue", flow.Id);
                    flow.PauseFlowUpstream();
                }
                // Checked after the pause test, so with the thresholds used here a flow is not
                // paused and resumed in the same call.
                if (!flow.FlowUpStreamReady && dataPerFlow.Count <= minBufferCountForResume)
                {
                    flow.ResumeFlowUpstream();
                }

                // Check for TCP flows,app server queue count more than threshold, pause recieving app server stream. 
                if (flow.Protocol == VPN_PROTOCOL.IPPROTO_TCP)
                {
                    TCPFlow tcpFlow = (TCPFlow)flow;

                    // A second, larger limit for TCP flows pauses reading from the application
                    // stream. It pauses at 3000 buffers and resumes below 2000, so a count of 2500
                    // leaves the current state unchanged.
                    if (tcpFlow.FlowAppStreamReady && dataPerFlow.Count >= 3000)
                    {
                        Log.DebugLog("FLOW#{0} queue count {1} reading paused", tcpFlow.Id, dataPerFlow.Count);
                        tcpFlow.PauseFlowAppStream();
                    }
                    if (!tcpFlow.FlowAppStreamReady && dataPerFlow.Count < 2000)
                    {
                        tcpFlow.ResumeFlowAppStream();
                        Log.DebugLog("TCP FLOW#{0} queue count {1} reading resuming", tcpFlow.Id, dataPerFlow.Count);
                    }
                }
            }
        }

        // Private: Clear any cached SSL sessions
        private void ClearSslCache()
        {
            try
            {
                // Reaches the framework's internal session cache through reflection, since it has
                // no public API.
                Assembly assembly = Assembly.GetAssembly(typeof(SslStream));
                Type sslSessionsCache = assembly.GetType("System.Net.Security.SslSessionsCache");
                Hashtable objectsToClear = (Hashtable)sslSessionsCache.GetField("s_CachedCreds", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
                // Clearing this table removes all cached credentials in the process, not only
                // those for this server.
                objectsToClear.Clear();
            }
            catch (Exception e)
            {
                // If the type or field cannot be found, the exception from the null result lands
                // here and is only logged, and the connect continues with the cache unchanged.
                Log.ErrorLog("SslClient::clear_ssl_cache: Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Log.ErrorLog("SslClient::clear_ssl_cache: Inner exception: {0}", e.InnerException.Message);
                }
            }
        }

        // Private: Handler for when an asynchronous call the Connect method completes
        private void OnConnectedAsync()
        {
            // SSL Handshake timer start
            sslHandshakeTimeoutTimer.Start();

            // Starts the timer before authenticating, so the timeout covers the whole handshake;
            // success goes to OnAuthenticated and errors to OnSslAuthFailureCallback.
            sslConnection.AuthenticateAsync(serverName, this.OnAuthenticated, this.OnSslAuthFailureCallback);
            Log.DebugLog("Added timer for {0}", sslHandshakeTimeoutTimer.Interval);
        }

        // Private: Handler for when an (sync)call the Connect method completes
        private void OnConnected()
        {
            // Called by the connection once TCP connects; it starts the handshake timer and then
            // authenticates on the calling thread.
            VPN_RESULT result = VPN_RESULT.VPN_SUCCESS;

            // SSL Handshake timer start
            sslHandshakeTimeoutTimer.Start();
            Log.DebugLog("Added timer for {0}", sslHandshakeTimeoutTimer.Interval);

            // Blocks until the handshake ends; if it outlasts the timer, TimeoutSslHandshake can
            // run while this call is still pending.
            result = sslConnection.Authenticate(serverName);

            // On SSL Auth success trigger VPN with TLS

            if (result != VPN_RESULT.VPN_SUCCESS)
            {
                // Stops the timer first, so a failed handshake does not also trigger the timeout
                // callback.
                OnSslAuthFailureCallback();
            }
            else
            {
                OnAuthenticated();
            }
        }

        // Private: Handler for when an error occures during SSL authentication
        private void OnSslAuthFailureCallback()
        {
            // Cancel SSL Handshake timeout
            sslHandshakeTimeoutTimer.Stop();
            // Invoked without a null check, so Init must have been given a failure callback.
            onSslAuthFailureTcCallback();
        }

        // Private: Handler for clients that we have established an SSL connection
        private void OnAuthenticated()
        {
            // The handshake timer is not stopped here; when it fires later, TimeoutSslHandshake
            // sees IsAuthenticated and returns without side effects.
            onSslEstablished?.Invoke();

            connectionTimer.Stop();
            // The elapsed time covers Connect through the end of the handshake.
            Log.InfoLog("SSL Connection with Tunnel server successful, Time taken(ms): {0}",
                                              connectionTimer.ElapsedMilliseconds);
        }

        // Private: Handler for the SSL handshake timeout, cancels the connection attempt if not authenticated
        private void TimeoutSslHandshake(object source, ElapsedEventArgs e)
        {
            try
            {
                // Read only to put the configured number of seconds in the log message.
                Configuration appConfig = Configuration.GetInstance();

                Log.DebugLog("SSL timeout invoked");
                // Stopped, not closed: the next Start on this instance arms it again.
                sslHandshakeTimeoutTimer.Stop();

                // Covers a timer that fires after a successful handshake, which is possible
                // because OnAuthenticated leaves the timer running.
                if (sslConnection.IsAuthenticated)
                {
                    Log.DebugLog("SSL handshake successful");
                    return;
                }

                Log.ErrorLog("SSL handshake not performed within {0} seconds, timing out now, " +
                             "a re-attempt will be performed when app traffic received", appConfig["ssl_timeout"]);

                // The caller decides what happens next; this handler does not close or reset the
                // connection itself.
                onTimeoutSslHandshakeTcCallback.Invoke();
            }
            catch (Exception ex)
            {
                // Errors, such as a connection already removed by Quit, are only logged because
                // this runs on a timer thread with no caller to receive them.
                Log.LogException(ex, "TimeoutSslHandshake");
            }
        }
    }
}
