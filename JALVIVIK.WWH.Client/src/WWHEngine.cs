using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;

namespace JALVIVIK.WWH.Client
{
    /// <summary>
    /// Enum holds all error codes
    /// </summary>
    public enum WWHERROR
    {
        UNKOWN,
        OK,
        WWH_DNS_FAILED,
        PROXY_DNS_FAILED,
        PROXY_AUTH_FAILED,
        CONNECT_FAILED,
        CONNECT_TIMEOUT,
        AUTH_FAILED,
        SC_CRITICAL,
        NO_USER_FOUND,
        WWH_SERVER_ERROR,
        TRUST_FAILURE,
        CALL_ERROR,
        WWH_INVALID_PARAMETER,
    }

    /// <summary>
    /// Heartbeat status
    /// </summary>
    public enum WWHStatus
    {
        Offline,
        Initializing,
        Online,
    }

    /// <summary>
    /// WWH Request-Action
    /// </summary>
    public enum WWHRequestAction
    {
        NothingToDo,
        SetNewDelays,
        Init,
        CallFunction,
    }

    /// <summary>
    /// Structure for heartbeat delays
    /// </summary>
    public struct HeartbeatDelay
    {
        public int ServerDelay;
        public int ClientDelay;
    }

    /// <summary>
    /// Defines heartbeat status change event handler
    /// </summary>
    /// <param name="arg"></param>
    public delegate void WWHStatusChangedEventHandler(WWHStatusChangedEventArg arg);

    /// <summary>
    /// Defines JSONRPC function call event handler
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public delegate JsonRpcFunctionResponse WWHJsonRpcCallbackEventHandler(WWHFunctionEventArg arg);

    /// <summary>
    /// WWH engine class
    /// </summary>
    public class WWHEngine
    {
        
        private log4net.ILog log = log4net.LogManager.GetLogger(typeof(WWHEngine));

        /// <summary>
        /// Session context
        /// </summary>
        private SessionContext context;
        /// <summary>
        /// WWH response parser objfect
        /// </summary>
        private WWHResponseParser parser;
        /// <summary>
        /// Heartbeat thread object
        /// </summary>
        private Thread wwhThread;
        /// <summary>
        /// current heartbeat status
        /// </summary>
        private WWHStatus status;
        /// <summary>
        /// WWH heartbeat status change event
        /// </summary>
        private WWHStatusChangedEventHandler WWHStatusChangedEventHandler; 
        /// <summary>
        /// WWH HEARTBEAT CALLBACK EVENT
        /// </summary>
        private WWHJsonRpcCallbackEventHandler WWHJsonRpcCallbackEventHandler;
        /// <summary>
        /// heartbeat loop running flag
        /// </summary>
        private bool engineActive;
        /// <summary>
        /// Event to stop heartbeat thread
        /// </summary>
        private AutoResetEvent evtWwhThreadStop = new AutoResetEvent(false);
        /// <summary>
        /// Last client command
        /// </summary>
        WWHClientCommand lastCmd;
        /// <summary>
        /// holds the actual client command
        /// </summary>
        WWHClientCommand currentCmd;
        /// <summary>
        /// Wait delay in seconds till new connect server used
        /// </summary>
        private const int WAIT_TILL_NEXT_SERVER = 10;
        /// <summary>
        /// holds current error code
        /// </summary>
        private WWHERROR currentError;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">Session context</param>
        public WWHEngine(SessionContext context)
        {
            // set ssl validation callback
            ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(SSLVerification.ValidateRemoteCertificate);
            // set allowSSLInterceptonly if there is a Proxy configured
            if (context.Proxy != null)
            {
                // allowSSLIntercept is static, so the value set by the latest constructed engine
                // applies to every engine in the process. The validation callback is likewise
                // added to the process-wide ServicePointManager on each construction.
                SSLVerification.allowSSLIntercept = true;
            }
            else
            {
                SSLVerification.allowSSLIntercept = false;
            }
            this.context = context;
            this.parser = new WWHResponseParser();
        }

        /// <summary>
        /// Starts heartbeat loop
        /// </summary>
        /// <returns></returns>
        public bool StartHeartbeat()
        {
            try
            {
                // Each call creates a new loop thread. The status field is not reset here, so the
                // loop resumes from whatever status was last recorded. A stop signal that the last
                // loop never waited for is cleared, so the new loop does not end at its first wait.
                evtWwhThreadStop.Reset();
                wwhThread = new Thread(HeartbeatLoop);
                wwhThread.Start();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops heartbeat loop. Waits till command has been completed.
        /// </summary>
        /// <param name="force">force stop method</param>
        /// <returns></returns>
        public bool StopHeartbeat(bool force)
        {
            // The running command is aborted first so a pending request does not hold up the
            // thread join below.
            // Read once: the heartbeat thread may clear currentCmd at any time.
            WWHClientCommand cmd = currentCmd;
            if (cmd != null)
            {
                cmd.Abort();
                currentCmd = null;
            }
            // If the heartbeat was never started there is nothing to stop, and true is returned.
            if (wwhThread != null && evtWwhThreadStop != null)
            {
                        try
                {
                    // wake up heartbeat loop
                    if (force)
                    {
                        engineActive = false;
                        evtWwhThreadStop.Set();
                        // A forced stop waits at most two seconds for the loop to exit.
                        if (!wwhThread.Join(2000)) // give thread a chance to clean up
                            wwhThread.Abort();
                        status = WWHStatus.Offline;
                        return true;
                    }
                    else
                    {
                        engineActive = false;
                        evtWwhThreadStop.Set();
                        // A normal stop blocks until the loop thread has exited, which may be
                        // after the command it is running completes.
                        wwhThread.Join(); // wait for thread death to clean up things
                        status = WWHStatus.Offline;
                    }
                }
                catch(Exception )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Heartbeat loop
        /// </summary>
        protected void HeartbeatLoop()
        {
            // Declared outside the loop so a value set while parsing survives until the switch
            // below, then it is reset at the end of each pass.
            WWHRequestAction action = WWHRequestAction.NothingToDo;
            var list = new List<JsonRpcFunctionResponse>();

            engineActive = true;
            while (engineActive)
            {
                // clear callback results list
                list.Clear();
                try
                {
                    switch (status)
                    {
                        case WWHStatus.Offline:
                            {
                                // Offline always means a fresh login. Its success moves the engine
                                // Online, and its failure switches to the next server.
                                this.currentCmd = new InitCommand(this.context);
                                if (this.currentCmd.Execute())
                                {
                                    this.UpdateWWHStatus(WWHStatus.Online);
                                    this.UpdateCurrentError(false); // update error code
                                }
                                else
                                {                                    
                                    this.UpdateCurrentError(true); // update error code
                                    // something went wrong, login at next server
                                    context.NextServer();
                                    // wait for n seconds - nothing to do if heartbeat archieved shortly
                                    if (evtWwhThreadStop.WaitOne(new TimeSpan(0, 0, WAIT_TILL_NEXT_SERVER), false)==true)
                                        return;
                                }
                            }
                            break;
                        case WWHStatus.Online:
                            {
                                // first process last command
                                if (lastCmd != null)
                                {
                                    // Entries are handled in order, and each one overwrites
                                    // action. When one response mixes entry kinds, the last
                                    // matching entry decides which acknowledgement is sent. Delay
                                    // values are applied to the context either way.
                                    foreach (var response in parser.ParseResponse(lastCmd.ServerResponse))
                                    {
                                        switch (response.Action)
                                        {
                                            case "param":
                                                {
                                                    switch (response.Key)
                                                    {
                                                        case "sdel": // new server delay
                                                            {
                                                                // The server sends delays in seconds and they are
                                                                // stored in milliseconds, so a value of "30" becomes
                                                                // 30000. A non-numeric value makes Convert.ToInt32
                                                                // throw, and the outer catch then sends the engine
                                                                // offline.
                                                                context.HeartbeatDelay.ServerDelay = Convert.ToInt32(response.Values[0]) * 1000;
                                                                action = WWHRequestAction.SetNewDelays;
                                                            }
                                                            break;
                                                        case "cdel":
                                                            { // new client delay
                                                                context.HeartbeatDelay.ClientDelay = Convert.ToInt32(response.Values[0]) * 1000;
                                                                action = WWHRequestAction.SetNewDelays;
                                                            }
                                                            break;
                                                    }
                                                }
                                                break;
                                            case "status":
                                                {
                                                    list.Add(processStatusCalls(response));
                                                    action = WWHRequestAction.CallFunction;
                                                }
                                                break;
                                            case "set":
                                                {
                                                    list.Add(processSetCalls(response));
                                                    action = WWHRequestAction.CallFunction;
                                                }
                                                break;
                                            case "call":
                                                {
                                                    list.Add(processSetCalls(response));
                                                    action = WWHRequestAction.CallFunction;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }

                            switch (action)
                            {
                                case WWHRequestAction.NothingToDo:
                                    {
                                        // wait for n seconds - nothing to do if heartbeat archieved shortly
                                        if (context.HeartbeatDelay.ClientDelay > 0 && evtWwhThreadStop.WaitOne(new TimeSpan(0, 0, context.HeartbeatDelay.ClientDelay / 1000), false) ==true)
                                            return;

                                        // send hertbeat command
                                        this.currentCmd = new HeartbeatCommand(this.context);
                                        // A failed heartbeat moves the engine Offline, so the next
                                        // pass logs in again.
                                        if (!this.currentCmd.Execute())
                                        {
                                            this.UpdateCurrentError(true); // update error code
                                            this.UpdateWWHStatus(WWHStatus.Offline);
                                        }
                                        else
                                        {
                                            this.UpdateCurrentError(false); // update error code
                                        }
                                    }
                                    break;
                                case WWHRequestAction.SetNewDelays:
                                    {
                                        // The acknowledgement is built from the same response that
                                        // carried the new delays.
                                        this.currentCmd = new InitAckCommand(this.context, this.lastCmd.ServerResponse);
                                        if (!this.currentCmd.Execute())
                                        {
                                            this.UpdateCurrentError(true);// update error code
                                            this.UpdateWWHStatus(WWHStatus.Offline);
                                        }
                                        else
                                        {
                                            this.UpdateCurrentError(false);// update error code
                                        }
                                    }
                                    break;
                                case WWHRequestAction.CallFunction:
                                    {
                                        // The list holds one result per status, set or call entry,
                                        // in the order received. An entry is null when no
                                        // subscriber is registered.
                                        this.currentCmd = new JsonRpcAckCommand(this.context, list);
                                        if (!this.currentCmd.Execute())
                                        {
                                            this.UpdateCurrentError(true);// update error code
                                            this.UpdateWWHStatus(WWHStatus.Offline);
                                        }
                                        else
                                        {
                                            this.UpdateCurrentError(false); // update error code
                                        }
                                    }
                                    break;
                            }
                            break;
                    }

                    // Reset after every pass so the next action comes only from the newest server
                    // response.
                    action = WWHRequestAction.NothingToDo;
                    // The command just run is remembered so the next pass parses its server
                    // response. After a successful login this is the InitCommand, so the first
                    // Online pass processes the login response.
                    this.lastCmd = this.currentCmd;
                }
                catch (Exception)
                {
                    // Both commands are cleared so the response that caused the exception is not
                    // parsed again. Setting the status to Offline forces a fresh login on the next
                    // pass.
                    this.lastCmd = null;
                    this.currentCmd = null; // FORCE NEW HEARTBEAT
                    this.UpdateWWHStatus(WWHStatus.Offline);
                }
            }
        }

        /// <summary>
        /// Updates error code of heartbeat loop
        /// </summary>
        /// <param name="cmdFailed"></param>
        private void UpdateCurrentError(bool cmdFailed)
        {
            // With no command there is no error to read, so the current code is left unchanged.
            if (this.currentCmd == null)
            {
                return;
            }

            // get error code
            if(cmdFailed)
                this.currentError = this.currentCmd.Error;
            else
                this.currentError = WWHERROR.OK;
        }

        /// <summary>
        /// Holds OK after a successful command, or the failing command's code. It keeps its last
        /// value while no command is set.
        /// </summary>
        public WWHERROR CurrentError
        {
            get { return this.currentError; }
        }

        public WWHStatus Status
        {
            get { return this.status; }
        }

        ///<summary>
        /// processes the response of server
        ///</summary>
        private JsonRpcFunctionResponse processStatusCalls(WWHServerResponse response)
        {
            // Status, set and call entries all reach subscribers through the same callback, which
            // is told apart by the action and key in the argument.
            WWHFunctionEventArg arg = new WWHFunctionEventArg(response.Action, response.Key, response.Parameter);
            return this.DispatchWWHFunctionCallbackEvent(arg);
        }

        private JsonRpcFunctionResponse processSetCalls(WWHServerResponse response)
        {
            WWHFunctionEventArg arg = new WWHFunctionEventArg(response.Action, response.Key, response.Parameter);
            return this.DispatchWWHFunctionCallbackEvent(arg);
        }

        private void UpdateWWHStatus(WWHStatus newStatus)
        {
            // The event argument captures the previous status before the field is overwritten.
            WWHStatusChangedEventArg e = new WWHStatusChangedEventArg(newStatus, this.status);
            this.status = newStatus;

            // invoke status changed event
            DispatchWWHStatusChangedEvent(e);
        }

        public bool SubscribeWWHStatusChangedEvent(WWHStatusChangedEventHandler handler)
        {
            this.WWHStatusChangedEventHandler += handler;
            return true;
        }

        public bool UnsubscribeWWHStatusChangedEvent(WWHStatusChangedEventHandler handler)
        {
            this.WWHStatusChangedEventHandler -= handler;
            return true;
        }

        public void DispatchWWHStatusChangedEvent(WWHStatusChangedEventArg arg)
        {
            if (this.WWHStatusChangedEventHandler != null)
            {
                // BeginInvoke runs each handler asynchronously, so subscribers do not block the
                // heartbeat thread, and their exceptions are not seen here. BeginInvoke takes a
                // delegate with a single target, so each subscriber gets its own call.
                foreach (WWHStatusChangedEventHandler handler in this.WWHStatusChangedEventHandler.GetInvocationList())
                    handler.BeginInvoke(arg, null, null);
            }
        }

        public bool SubscribeWWHFunctionCallbackEvent(WWHJsonRpcCallbackEventHandler handler)
        {
            this.WWHJsonRpcCallbackEventHandler += handler;
            return true;
        }

        public bool UnsubscribeWWHFunctionCallbackEvent(WWHJsonRpcCallbackEventHandler handler)
        {
            this.WWHJsonRpcCallbackEventHandler -= handler;
            return true;
        }

        public JsonRpcFunctionResponse DispatchWWHFunctionCallbackEvent(WWHFunctionEventArg arg)
        {
            if (this.WWHJsonRpcCallbackEventHandler != null)
            {
                // This runs synchronously on the heartbeat thread. With several subscribers, only
                // the return value of the last one is kept. With none, null is returned and added
                // to the result list.
                return this.WWHJsonRpcCallbackEventHandler(arg);
            }
            return null;
        }
    }

}
