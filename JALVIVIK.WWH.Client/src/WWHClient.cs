/*
 * Public facade. It owns one SessionContext, shared by a WWHEngine and by every command it
 * creates, and it forwards heartbeat start and stop and the event subscriptions to the engine. It
 * also runs one-shot request commands itself: each method builds its command and calls Execute on
 * the calling thread, which blocks until a response arrives or the request times out. The
 * command's ServerResponse then becomes the result. Server lists come back as raw text, user info
 * as parsed fields, and the VM and update-status calls as an exact string comparison.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace JALVIVIK.WWH.Client
{
    public class WWHClient
    {
        private  X509Certificate clientCert;
        private  WWHEngine engine;
        private  List<Uri> serverList = new List<Uri>();
        private  SessionContext context;

        public WWHClient(X509Certificate certificate, WebProxy proxy, List<Uri> serverList)
        {
            // The context is created first because the engine and every command take this same
            // instance, so a server switch or delay change made through it is seen by all of them.
            context = new SessionContext(certificate, proxy, serverList);
            clientCert = certificate;
            this.serverList = serverList;
            this.engine = new WWHEngine(context);
        }

        public bool StartHeartbeat()
        {
            return engine.StartHeartbeat();
        }

        public bool StopHeartbeat()
        {
            return engine.StopHeartbeat(true);
        }

        public bool SubscribeWWHStatusChangedEvent(WWHStatusChangedEventHandler handler)
        {
            return engine.SubscribeWWHStatusChangedEvent(handler);
        }

        public bool UnsubscribeWWHStatusChangedEvent(WWHStatusChangedEventHandler handler)
        {
            return engine.UnsubscribeWWHStatusChangedEvent(handler);
        }

        public bool SubscribeWWHFunctionCallbackEvent(WWHJsonRpcCallbackEventHandler handler)
        {
            return engine.SubscribeWWHFunctionCallbackEvent(handler);
        }

        public bool UnsubscribeWWHFunctionCallbackEvent(WWHJsonRpcCallbackEventHandler handler)
        {
            return engine.UnsubscribeWWHFunctionCallbackEvent(handler);
        }

        /// <summary>
        /// Runs the same command a second time if the first Execute fails. Two failures give "",
        /// but a successful empty reply gives "" as well, so the empty string alone does not mean
        /// failure.
        /// </summary>
        public string GetVpnServerList()
        {
            GetVpnServerListCommand command = new GetVpnServerListCommand(context);
            if (!command.Execute())
            {
                if (!command.Execute())
                {
                    return "";
                } else
                {
                    return command.ServerResponse;
                }
            } else
            {
                return command.ServerResponse;
            }
        }

        /// <summary>
        /// Same single retry as GetVpnServerList, so "" again covers both failure and an empty
        /// reply.
        /// </summary>
        public string GetIotServerList()
        {
            GetIotServerListCommand command = new GetIotServerListCommand(context);
            if (!command.Execute())
            {
                if (!command.Execute())
                {
                    return "";
                }
                else
                {
                    return command.ServerResponse;
                }
            }
            else
            {
                return command.ServerResponse;
            }
        }

        /// <summary>
        /// Expects a one-element array such as [{"getUserInfo":{"login":"x","vmCnt":"3"}}]. A
        /// failed Execute returns the command's Error with an empty UserInfoResponse, and an empty
        /// reply returns OK with an empty one.
        /// </summary>
        public WWHERROR GetUserInfo(out UserInfoResponse userResponse)
        {
            GetUserInfoCommand command = new GetUserInfoCommand(context);
            userResponse = null;
            if (!command.Execute())
            {
                userResponse = new UserInfoResponse();       
                return command.Error;
            }
            if(command.ServerResponse == "")
            {
                userResponse = new UserInfoResponse();
                return WWHERROR.OK;
            }
            // Invalid JSON makes JArray.Parse throw, and it is not caught here. An element without
            // getUserInfo leaves jUserResponse null, so the field reads below throw.
            JArray jArray = JArray.Parse(command.ServerResponse);
            // userResponse stays null when the array does not hold exactly one element.
            if(jArray.Count != 1)
            {
                return command.Error;
            }

            JObject jUserResponse = (JObject)((JObject)jArray[0])["getUserInfo"];
            
            userResponse = new UserInfoResponse();
            if (jUserResponse["login"] != null)
            {
                userResponse.Login = jUserResponse["login"].ToString();
            }
            if (jUserResponse["firstName"] != null)
            {
                userResponse.FirstName = jUserResponse["firstName"].ToString();
            }
            if (jUserResponse["lastName"] != null)
            {
                userResponse.LastName = jUserResponse["lastName"].ToString();
            }
            if (jUserResponse["displayName"] != null)
            {
                userResponse.DisplayName = jUserResponse["displayName"].ToString();
            }
            if (jUserResponse["url"] != null)
            {
                userResponse.PortalAlias = jUserResponse["url"].ToString();
            }
            if (jUserResponse["customer"] != null)
            {
                userResponse.Customer = jUserResponse["customer"].ToString();
            }
            if (jUserResponse["vmCnt"] != null)
            {
                // vmCnt is read as text and then converted, so "3" and 3 both give 3; non-numeric
                // text throws FormatException.
                userResponse.VmCnt = Convert.ToInt32(jUserResponse["vmCnt"].ToString());
            }
            return WWHERROR.OK;
        }

        /// <summary>
        /// Success needs one of two exact reply strings, with or without quotes around ok. Any
        /// other spacing or content, even equivalent JSON, gives CALL_ERROR.
        /// </summary>
        public WWHERROR DeleteVm(int vmId)
        {
            DeleteVmCommand command = new DeleteVmCommand(context, vmId);
            if (!command.Execute())
            {
                return command.Error;
            }
            if(command.ServerResponse == "[{ \"deleteVm\": \"ok\" }]" || command.ServerResponse == "[{ \"deleteVm\": ok }]")
            {
                return WWHERROR.OK;
            }
            return WWHERROR.CALL_ERROR;
        }

        /// <summary>
        /// Same exact-text check as DeleteVm, on the extendVm key.
        /// </summary>
        public WWHERROR ExtendVm(int vmId, int duration)
        {
            ExtendVmCommand command = new ExtendVmCommand(context, vmId, duration);
            if (!command.Execute())
            {
                return command.Error;
            }
            if (command.ServerResponse == "[{ \"extendVm\": \"ok\" }]" || command.ServerResponse == "[{ \"extendVm\": ok }]")
            {
                return WWHERROR.OK;
            }
            return WWHERROR.CALL_ERROR;
        }

        /// <summary>
        /// Same exact-text check, on the setCurrentUpdateStatus key.
        /// </summary>
        public WWHERROR SetCurrentUpdateStatus(int status, int progress)
        {
            SetCurrentUpdateStatusCommand command = new SetCurrentUpdateStatusCommand(context, status, progress);
            if (!command.Execute())
            {
                return command.Error;
            }
            if (command.ServerResponse == "[{ \"setCurrentUpdateStatus\": \"ok\" }]" || command.ServerResponse == "[{ \"setCurrentUpdateStatus\": ok }]")
            {
                return WWHERROR.OK;
            }
            return WWHERROR.CALL_ERROR;
        }

        /// <summary>
        /// Same exact-text check, on the deleteAllVms key.
        /// </summary>
        public WWHERROR DeleteAllVms()
        {
            DeleteAllVmsCommand command = new DeleteAllVmsCommand(context);
            if (!command.Execute())
            {
                return command.Error;
            }
            if (command.ServerResponse == "[{ \"deleteAllVms\": \"ok\" }]" || command.ServerResponse == "[{ \"deleteAllVms\": ok }]")
            {
                return WWHERROR.OK;
            }
            return WWHERROR.CALL_ERROR;
        }

        public WWHStatus Status
        {
            // Reports Offline when no engine exists.
            get { if(engine != null) return engine.Status; return WWHStatus.Offline; }
        }

        public WWHERROR CurrentError
        {
            get { return engine.CurrentError; }
        }
    }

    /// <summary>
    /// Empty strings and 0 remain for any field the reply leaves out.
    /// </summary>
    public class UserInfoResponse
    {
        public string FirstName = "";
        public string LastName = "";
        public string DisplayName = "";
        public string Login = "";
        public string PortalAlias = "";
        public string Customer = "";
        public int VmCnt = 0;
    }
}
