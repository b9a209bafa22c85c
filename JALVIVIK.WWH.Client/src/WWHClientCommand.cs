/*
 * Shared request machinery for the commands: the subclasses set clientResponse, queryString and
 * addDelay in their constructors, and Execute sends them. Execute writes the body synchronously,
 * starts BeginGetResponse and then waits on allDone. RequestFinished sets allDone from the
 * callback thread after storing success, error and serverResponse, so those fields are the
 * hand-off between the two threads. Failure shows both as a false return from Execute and through
 * the Error property, which callers read afterwards. One command object can be executed again,
 * because the event is reset before each response is started.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace JALVIVIK.WWH.Client
{
    /// <summary>
    /// Base for all commands: it posts clientResponse to CurrentServer plus queryString using the
    /// client certificate, then blocks until the async response arrives or the request times out.
    /// </summary>
    public class WWHClientCommand
    {
        /// <summary>
        /// Signalled by RequestFinished; Execute resets it before each BeginGetResponse and then
        /// waits on it.
        /// </summary>
        ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Request body; when it is empty, Execute sends the two bytes [] instead.
        /// </summary>
        protected string clientResponse = "";
        /// <summary>
        /// Filled only when the status is 200 and the body is read in full.
        /// </summary>
        protected string serverResponse = "";
        protected string queryString = "";
        protected SessionContext context;
        protected ILog log = LogManager.GetLogger(typeof(WWHClientCommand));
        HttpWebRequest request;
        /// <summary>
        /// Milliseconds added to the server delay to give request.Timeout; InitCommand lowers it to
        /// 10000.
        /// </summary>
        protected int addDelay = 20000;
        /// <summary>
        /// Written by RequestFinished on the callback thread and read by Execute only after the
        /// wait returns.
        /// </summary>
        bool success;
        WWHERROR error;

        public virtual bool Execute()
        {
            byte[] data = Encoding.UTF8.GetBytes("[]");
            // Without a certificate no request is made and error is not set, so Error keeps its
            // previous value.
            if (context.Certificate == null)
            {
                return false;
            }

            if (clientResponse != "")
            {
                data = Encoding.UTF8.GetBytes(clientResponse);
            }

            // The query string is appended to the text of the URI, for example ?push=1 for the
            // call commands and ?init=1 for InitCommand.
            request = (HttpWebRequest)WebRequest.Create(context.CurrentServer + queryString);
            request.KeepAlive = true;
            request.Method = "POST";
            request.ClientCertificates.Add(context.Certificate);
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            // The user agent carries the file version of the executing assembly.
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            request.UserAgent = "AWCPcsharpUserAgent;" + version + ";";
            // If ServerDelay were 30000, the default addDelay gives a 50000 ms timeout, and
            // InitCommand gets 40000 ms.
            request.Timeout = context.HeartbeatDelay.ServerDelay + addDelay;
            // A named connection group keeps these connections apart from requests in other
            // groups.
            request.ConnectionGroupName = "WWH";
            // A null proxy makes the request go direct.
            request.Proxy = context.Proxy;
            

            log.Info("Executing WWH Command: " + context.CurrentServer + queryString + " with payload: {" + clientResponse + "}");
            
            if (data.Length != 0)
            {
                try
                {
                    // Opening the request stream makes the connection, so DNS, TLS and proxy
                    // failures surface here rather than at the response.
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, data.Length);
                    }
                } catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        // A DNS failure is put down to the proxy only when the proxy host name
                        // appears in the exception message.
                        if (context.Proxy != null && ex.Message.Contains(context.Proxy.Address.DnsSafeHost)) {
                            error = WWHERROR.PROXY_DNS_FAILED;
                        }
                        else
                        {
                            error = WWHERROR.WWH_DNS_FAILED;
                        }
                    }
                    else if (ex.Status == WebExceptionStatus.TrustFailure)
                    {
                        error = WWHERROR.TRUST_FAILURE;
                    }
                    else if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        // An HTTP error status while the body is being sent is reported as
                        // PROXY_AUTH_FAILED.
                        error = WWHERROR.PROXY_AUTH_FAILED;
                    } else if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        error = WWHERROR.CONNECT_TIMEOUT;
                    }
                    else
                    {
                        error = WWHERROR.CONNECT_FAILED;
                    }
                    log.ErrorFormat("Command Error: {0}", ex.Message);
                    return false;
                } catch (Exception ex)
                {
                    log.ErrorFormat("Command Error: {0}", ex.Message);
                    return false;
                }
            }

            // Mono continues the request on the caller's SynchronizationContext (a UI thread blocked in WaitOne): start it without one.
            SynchronizationContext callerContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                allDone.Reset();
                // RequestFinished runs on another thread with no state object; it reads the
                // request from the field.
                request.BeginGetResponse(new AsyncCallback(RequestFinished), null);
            } catch (WebException ex)
            {
                // When a synchronous failure carries a response, its status classifies it: 503 is
                // a server error, and anything else is a connection failure.
                if(ex.Response != null)
                {
                    HttpWebResponse failedResponse = (HttpWebResponse)ex.Response;
                    int statusCode = (int)failedResponse.StatusCode;

                    if (statusCode == 503)
                    {
                        log.Error("Executing WWH Command failed: " + ex.Message);
                        error = WWHERROR.WWH_SERVER_ERROR;                       
                    }
                    else
                    {
                        log.Error("Executing WWH Command failed: " + ex.Message);
                        error = WWHERROR.CONNECT_FAILED;                        
                    }
                } else { 
                    log.ErrorFormat("Command Error: {0}", ex.Message);
                    error = WWHERROR.CONNECT_FAILED;
                }
                return false;
            } catch(Exception ex)
            {
                log.ErrorFormat("Command Error: {0}", ex.Message);
                error = WWHERROR.CONNECT_FAILED;
                return false;
            } finally
            {
                SynchronizationContext.SetSynchronizationContext(callerContext);
            }
            // Blocks until RequestFinished sets the event; success and serverResponse are only
            // valid after this point. BeginGetResponse ignores request.Timeout, so the wait keeps
            // to it and a request still open then is aborted.
            if (!allDone.WaitOne(request.Timeout))
            {
                log.Error("Executing WWH Command failed: no response in time");
                error = WWHERROR.CONNECT_TIMEOUT;
                // Abort makes the pending callback end with RequestCanceled, which keeps
                // CONNECT_TIMEOUT and still sets the event.
                request.Abort();
                return false;
            }
            if (serverResponse != "")
            {
                log.Info("Command OK. Response is: " + serverResponse);
            }
            else
            {
                log.Info("Command OK.");
            }
            // False here means RequestFinished recorded a failure, whose reason is in error when
            // the callback set one.
            return success;
        }

        public string ServerResponse
        {
            get { return serverResponse; }
        }

        public WWHERROR Error
        {
            get { return error; }
        }

        /// <summary>
        /// Completion callback: it must call allDone.Set on every exit, or Execute waits out the
        /// whole timeout.
        /// </summary>
        private void RequestFinished(IAsyncResult result)
        {
            HttpWebResponse httpResult = null;
            try
            {
                // EndGetResponse throws a WebException that carries the response for 4xx and 5xx
                // statuses, so those are handled in the catch.
                httpResult = (HttpWebResponse)request.EndGetResponse(result);
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    log.Error("Executing WWH Command failed: " + ex.Message);
                    error = WWHERROR.CONNECT_TIMEOUT;
                    success = false;
                    allDone.Set();
                    return;
                } else if (ex.Status == WebExceptionStatus.RequestCanceled)
                {
                    success = false;
                    allDone.Set();
                    return;
                } else if (ex.Response != null)
                {
                    HttpWebResponse failedResponse = (HttpWebResponse)ex.Response;
                    int statusCode = (int)failedResponse.StatusCode;
                    // Closing the error response frees its connection for the next request.
                    failedResponse.Close();
                    // 403 maps to AUTH_FAILED; every other status maps to CONNECT_FAILED.
                    if (statusCode == 403)
                    {
                        log.Error("Executing WWH Command failed: " + ex.Message);
                        error = WWHERROR.AUTH_FAILED;
                    }
                    else
                    {
                        log.Error("Executing WWH Command failed: " + ex.Message);
                        error = WWHERROR.CONNECT_FAILED;
                    }
                }
                else
                {
                    // With no response, a failure to set up the secure channel is reported as
                    // SC_CRITICAL.
                    if (ex.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        error = WWHERROR.SC_CRITICAL;
                    }
                    else
                    {
                        error = WWHERROR.CONNECT_FAILED;
                    }
                }
                log.Error("Executing WWH Command failed: " + ex.Message);
                success = false;
                allDone.Set();
                return;
            }

            // Only 200 counts. A 204, for example, arrives without an exception but takes the
            // failure branch below.
            if (httpResult != null && httpResult.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    using (Stream stream = httpResult.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            serverResponse = reader.ReadToEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The connection broke while the body was read.
                    log.Error("Executing WWH Command failed: " + ex.Message);
                    error = WWHERROR.CONNECT_FAILED;
                    success = false;
                    allDone.Set();
                    return;
                }
                finally
                {
                    httpResult.Close();
                }
            }
            else
            {
                // error is not set here, so it keeps any earlier value.
                if (httpResult != null)
                    httpResult.Close();
                log.Error("Executing WWH Command failed: No Response found!");
                success = false;
                allDone.Set();
                return;
            }
            // success is written before Set, so Execute sees it once WaitOne returns.
            success = true;
            allDone.Set();
        }

        /// <summary>
        /// Valid only once Execute has created the request; before that the field is null. Aborting
        /// a pending request wakes the waiting Execute through the RequestCanceled path, and
        /// Execute then returns false.
        /// </summary>
        public void Abort()
        {
            request.Abort();
        }
    }
}
