/*
 * Connects one TCP flow to its app-side connection. Assigning FlowStream hooks the connection's
 * read and downstream-resume callbacks. Once the flow is connected and a connection is present,
 * ScheduleReadCall starts a read, and OnRead forwards each chunk to the server and reads again
 * while the app stream is ready. Server data goes back through SendResponseToApp, which pauses
 * downstream at 200 pending packets until the connection fires its resume callback. An empty read,
 * or a failed read schedule, closes the flow through FlowClosedCallback.
 */
using System;
using System.Text;
using VPNCommon;

namespace TunnelClient
{
    public class TCPFlow : AbstractFlow
    {
        bool isReadScheduled = false;
        IAppConnection appConnection;
        readonly object readLock = new object();


        public TCPFlow() : base(VPNCommon.VPN_PROTOCOL.IPPROTO_TCP)
        {
        }

        /// <summary>
        /// The setter overwrites the connection's OnRead and OnResumDownStreamFlow, so the flow
        /// that was assigned last receives its callbacks. A null value throws on the first callback
        /// assignment.
        /// </summary>
        public IAppConnection FlowStream
        {
            set
            {
                this.appConnection = value;
                this.appConnection.OnRead = this.OnRead;
                this.appConnection.OnResumDownStreamFlow = this.OnResumDownStreamFlow;
            }

            get
            {
                return this.appConnection;
            }
        }

        /// <summary>
        /// Keyed by local address, local port and protocol only, without the remote endpoint.
        /// </summary>
        public override string FlowKey
        {
            get
            {
                return string.Format("{0}:{1}:{2}", this.LocalAddress, this.LocalPort, base.Protocol);
            }
        }

        /// <summary>
        /// TryEnter does not wait: if another thread holds readLock, or a read is already pending,
        /// the call only logs. isReadScheduled is cleared again in OnRead or when scheduling
        /// throws, and the finally block releases the lock only if this thread took it.
        /// </summary>
        public void ScheduleReadCall()
        {
            try
            {
                if (System.Threading.Monitor.TryEnter(this.readLock) && !this.isReadScheduled)
                {
                    Log.DebugLog("FLOW#{0} scheduled read", this.Id);
                    this.ScheduleReadAsync();
                    this.isReadScheduled = true;
                }
                else
                {
                    Log.DebugLog("FLOW#{0} failed to acquire lock for ScheduleReadCall or ready already scheduled",
                                    this.Id);
                }
            }
            catch (Exception ex)
            {
                this.isReadScheduled = false;
                string funcName = string.Format("FLOW#{0} ScheduleReadCall", this.Id);
                Log.LogException(ex, funcName);
                AbstractFlow.FlowClosedCallback.Invoke(this);
            }
            finally
            {
                if (System.Threading.Monitor.IsEntered(this.readLock))
                {
                    System.Threading.Monitor.Exit(this.readLock);
                }
            }
        }

        public override void OnFlowConnected()
        {
            base.OnFlowConnected();

            if (this.appConnection != null)
            {
                Log.DebugLog("FLOW#{0} is already redirected, Start reading flow data", this.Id);
                this.ScheduleReadCall();
            }
            else
            {
                Log.DebugLog("FLOW#{0} Read event will be scheduled once connection is received", this.Id);
            }
        }

        /// <summary>
        /// Returns VPN_OK even when sending throws, since the exception is only logged. At 200 or
        /// more pending packets, downstream is paused, and this packet is still sent.
        /// </summary>
        public override VPNCommon.VPN_RESULT SendResponseToApp(byte[] data)
        {
            try
            {
                if (this.appConnection.PendingPackets >= 200)
                {
                    // this will stop server -> tunnel client flow
                    // upstream should not be paused as response should flow to server
                    PauseFlowDownStream();
                }
                this.appConnection.SendToApp(data);
            }
            catch (Exception ex)
            {
                Log.DebugLog("Flow#{0} SendResponseToApp {1}", this.Id, ex.Message);
            }
            return VPNCommon.VPN_RESULT.VPN_OK;
        }

        /// <summary>
        /// Shuts down only the local app connection and sends nothing to the server; it reports
        /// VPN_OK even without a connection.
        /// </summary>
        public override VPNCommon.VPN_RESULT ShutReadWrite(VPNCommon.FLOW_SHUTDOWN param)
        {
            if (appConnection != null)
            {
                appConnection.ShutDown(param);
            }
            return VPNCommon.VPN_RESULT.VPN_OK;
        }

        /// <summary>
        /// Returns VPN_ERROR unless the flow is connected and not closed. The shutdown mode goes to
        /// the server as the 4 bytes of its int value in machine byte order.
        /// </summary>
        public override VPNCommon.VPN_RESULT ShutDown(VPNCommon.FLOW_SHUTDOWN param)
        {
            if (!this.IsFlowConnected || this.IsFlowClosed)
            {
                Log.DebugLog("FLOW#{0} already closed", this.Id);
                return VPNCommon.VPN_RESULT.VPN_ERROR;
            }

            byte[] param_bytes = BitConverter.GetBytes((int)param);
            byte[] payload = VpnFormat.AddSocks5VpnHeader(param_bytes, VPN_OP_CODE.FlowShutdown, this.Id,
                                                            0);
            AbstractFlow.TunnelUpStream.ProcessUpstreamPacket(VPN_OP_CODE.FlowShutdown, payload, this, false);
            return VPNCommon.VPN_RESULT.VPN_OK;
        }

        /// <summary>
        /// Base cleanup runs before the app connection is closed, and an exception from either is
        /// logged and not rethrown.
        /// </summary>
        public override void CloseFlow()
        {
            try
            {
                base.CloseFlow();
                if (this.appConnection != null)
                {
                    this.appConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "TCPFlow::CloseFlow");
            }
        }

        /// <summary>
        /// Starts a read directly, skipping the lock and the isReadScheduled check that
        /// ScheduleReadCall applies.
        /// </summary>
        public override void ResumeFlowAppStream()
        {
            base.ResumeFlowAppStream();
            ScheduleReadAsync();
        }


        void ScheduleReadAsync()
        {
            Log.DebugLog("FLOW#{0} ScheduleReadAsync", this.Id);

            try
            {
                this.appConnection.ReadFromApp();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Clears isReadScheduled first so that a later ScheduleReadCall can start a read. The
        /// follow-up read calls ReadFromApp directly, so reading continues as a chain from this
        /// callback.
        /// </summary>
        private void OnRead(Byte[] data)
        {
            Log.DebugLog("FLOW#{0} TCPFlow::OnRead len:{1}", this.Id, ((data != null) ? data.Length : 0));
            this.isReadScheduled = false;
            if (data != null && data.Length > 0)
            {
                this.SendDataToServer(data);

                if (this.FlowAppStreamReady)
                {
                    this.appConnection.ReadFromApp();
                }
            }
            else
            {
                AbstractFlow.FlowClosedCallback.Invoke(this);
            }
        }

        private void OnResumDownStreamFlow()
        {
            this.ResumeFlowDownStream();
        }
    }

}
