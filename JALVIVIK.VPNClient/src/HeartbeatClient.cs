/*
 * Connects the client to a WWH heartbeat service and answers the server's remote calls. StartWWH
 * builds an optional proxy from saved settings, takes the server address from the registry or a
 * built-in default, and requires a client certificate. It then creates a WWHClient, subscribes the
 * status and function callbacks and starts the heartbeat; StopWWH stops and unsubscribes.
 * FunctionCallback runs a batch of JSON-RPC requests against routing, message boxes, VM state and
 * the VPN control, and returns one JSON array of results. The other public methods forward to the
 * same WWHClient, so StartWWH must have created it before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALVIVIK.WWH.Client;
using JALVIVIK.SCEP;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using JALVIVIK.VPN.Client;
using System.Net;

namespace JALVIVIK.VPNClient
{
	public class HeartbeatClient
	{
		/// <summary>
		/// Stays null until StartWWH finds a certificate. While it is null, Status and
		/// GetCurrentError report Offline and OK instead of reaching it.
		/// </summary>
		private WWHClient wwhClient = null;
		/// <summary>
		/// Kept up to date by WWHStatusChanged. The Status property reads wwhClient.Status instead
		/// of this field.
		/// </summary>
		private WWHStatus currentStatus;
		private log4net.ILog log = log4net.LogManager.GetLogger(typeof(HeartbeatClient));

		public HeartbeatClient()
		{
			
		}

        public void StartWWH()
        {
            WebProxy myProxy = null;
            List<Uri> wwhHostList = new List<Uri>();

            SettingsManager settingsManager = new SettingsManager("", "");
            VPNClientParameters clientParameters = settingsManager.Load();
            // The proxy is used only when it is enabled and both host and port are set. The port
            // string goes through Convert.ToInt32, so a non-numeric port throws a FormatException
            // out of StartWWH.
            if (clientParameters.bProxy && clientParameters.strProxyPort != "" && clientParameters.strProxyNameIP != "")
            {
                myProxy = new System.Net.WebProxy(clientParameters.strProxyNameIP, Convert.ToInt32(clientParameters.strProxyPort));
                // Any method other than "none" attaches credentials built from the saved user name
                // and password.
                if (clientParameters.strMethod != "none")
                {
                    if (clientParameters.strUsername.Contains('\\'))
                    {
                        string[] parts = clientParameters.strUsername.Split('\\');
                        if (parts.Length == 2)
                        {
                            myProxy.Credentials = new NetworkCredential(parts[1], clientParameters.strPassword, parts[0]);
                        }
                        else
                        {
                            myProxy.Credentials = new NetworkCredential(clientParameters.strUsername, clientParameters.strPassword);
                        }
                    }
                    else
                    {
                        myProxy.Credentials = new NetworkCredential(clientParameters.strUsername, clientParameters.strPassword);
                    }
                }
            }
            try
            {
                //Try to get WWHHost from Registry
                Microsoft.Win32.RegistryKey otherInstancesSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\MELLARA\\Client");
                // A missing key or value makes OpenSubKey or GetValue return null, and the
                // dereference then throws. An unparsable address makes new Uri throw. Every such
                // failure lands in the catch, and the default server is used instead.
                string wwhHost = otherInstancesSubKey.GetValue("WWHServer").ToString();
                otherInstancesSubKey.Close();
                wwhHostList.Add(new Uri(wwhHost));
            }
            catch (Exception)
            {
                //if we have no object in registry, use the default server
                wwhHostList.Add(new Uri("https://wwh1.example/default.aspx"));
            }
            
            // Without a certificate no WWHClient is created, so no heartbeat runs and Status stays
            // Offline.
            var cert = CertificateHelper.GetCert();
            if (cert == null)
            {
                return;
            }
            wwhClient = new WWHClient(cert, myProxy, wwhHostList);
            // Both handlers are subscribed before StartHeartbeat, so they are in place when the
            // heartbeat begins.
            wwhClient.SubscribeWWHStatusChangedEvent(WWHStatusChanged);
            wwhClient.SubscribeWWHFunctionCallbackEvent(FunctionCallback);
            wwhClient.StartHeartbeat();
        }

        public void StopWWH()
		{
			// The wwhClient reference is kept after stopping, so Status and the forwarding methods
			// still reach the stopped client.
			if (wwhClient != null)
			{
				wwhClient.StopHeartbeat();
				wwhClient.UnsubscribeWWHStatusChangedEvent(WWHStatusChanged);
				wwhClient.UnsubscribeWWHFunctionCallbackEvent(FunctionCallback);
			}
		}

		public void WWHStatusChanged(WWHStatusChangedEventArg arg)
		{
			currentStatus = arg.NewStatus;
		}

		public WWHStatus Status
		{
			get
			{
				if (wwhClient != null)
				{
					return wwhClient.Status;
				}
                return WWHStatus.Offline;
			}
		}

		/// <summary>
		/// Handles only action "call" with key "jsonrpc"; anything else returns null. The parameter
		/// must be a JSON array of request objects. Each handled request appends one result object
		/// followed by a comma; afterwards the last comma is trimmed and the bracket closed.
		/// Requests with ids 1 and 2 give [{...,"id": "1"},{...,"id": "2"}], and an empty batch
		/// gives []. A request whose method matches no case adds no entry, so the result array can
		/// be shorter than the batch.
		/// </summary>
		public JsonRpcFunctionResponse FunctionCallback(WWHFunctionEventArg arg)
		{
            JsonRpcFunctionResponse response = null;
			// Scoped to one batch. The first ADD_ROUTE clears the existing routes, and later ones
			// in the same batch add to the fresh set, so each batch replaces the routes with the
			// ones it carries.
			bool routesDeleted = false;
			string rpcResponse = "[";
			if (arg.Action == "call" && arg.Key == "jsonrpc")
			{
				var rpcRequests = Newtonsoft.Json.Linq.JArray.Parse(arg.Parameter);
				foreach (var rpcRequest in rpcRequests)
				{
					//first, do some error checking
					var request = (Newtonsoft.Json.Linq.JObject)rpcRequest;
					// Missing members keep these defaults: an empty method matches no case, and an
					// empty id is echoed as "" in the result.
					string rpcMethod = "";
					string rpcId = "";
					Newtonsoft.Json.Linq.JObject rpcParams = null;

					if (request["method"] != null) //check for nil is disabled http://blogs.msdn.com/b/wriju/archive/2013/05/13/5-ways-to-check-if-the-value-is-null-json-net-linq-c.aspx?PageIndex=2#comments
					{
						rpcMethod = request["method"].ToString();
					}
					if (request["id"] != null) //check for nil is disabled
					{
						rpcId = request["id"].ToString();
					}
					if (request["params"] != null) //check for nil is disabled
					{
						rpcParams = (Newtonsoft.Json.Linq.JObject)request["params"];
					}
					//Now the message should be valid so process it
					switch (rpcMethod)
					{
						case RemoteFunctionCalls.ADD_ROUTE:
							if (!routesDeleted)
							{
								Routing.DeleteRoutes();
								routesDeleted = true;
							}
							string gateway = "";
							string network = "";
							string subnet = "";

                            if (rpcParams["gateway"] != null)
                            {
                                gateway = rpcParams["gateway"].ToString();
                            }
                            if (rpcParams["network"] != null)
                            {
                                network = rpcParams["network"].ToString();
                            }
                            if (rpcParams["subnet"] != null)
                            {
                                subnet = rpcParams["subnet"].ToString();
                            }
							// Routes go through the current VPN session's adapter and the engine's
							// client IP. SetRoute's int status becomes the result string.
							int status = Routing.SetRoute(network, subnet, gateway, GlobalContext.VpnSessionContext.NetworkAdapter, GlobalContext.VpnEngine.CurrentState.ClientIp);
							rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"" + status + "\", \"id\": \"" + rpcId + "\"},";
							break;

						case RemoteFunctionCalls.SHOW_MESSAGE: 
							string text = "";
							if (rpcParams["message"] != null) //check for nil is disabled
							{
								text = rpcParams["message"].ToString();
							}
							// The message box runs on its own thread, so the callback returns
							// without waiting for the user. Result "0" only means the box was
							// started.
							System.Threading.Thread mt = new System.Threading.Thread(delegate ()
							{
								MessageBox.Show(text);
							});
							mt.Start();
							rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"0\", \"id\": \"" + rpcId + "\"},";
							break;

						case RemoteFunctionCalls.SET_VM_COUNT:
							int cnt = 0;
							if (rpcParams["count"] != null) //check for nil is disabled
							{
								cnt = Convert.ToInt32(rpcParams["count"].ToString());
							}
							log.Info("New vm count is: " + cnt);
							// UpdateUserInfo also writes VmCount from the user info, so whichever
							// runs later wins.
							GlobalContext.VmCount = cnt;
							rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"0\", \"id\": \"" + rpcId + "\"},";
							break;

						case RemoteFunctionCalls.SHOW_VM_MESSAGE:
							
							string deviceName = "";
							string vmName = "";
							string templateName = "";
							int vmId = 0;
							int maxAddDuration = 0;

							if (rpcParams["deviceName"] != null) //check for nil is disabled
							{
								deviceName = rpcParams["deviceName"].ToString();
							}
							if (rpcParams["vmName"] != null) //check for nil is disabled
							{
								vmName = rpcParams["vmName"].ToString();
							}
							if (rpcParams["templateName"] != null) //check for nil is disabled
							{
								templateName = rpcParams["templateName"].ToString();
							}
							if (rpcParams["vmId"] != null) //check for nil is disabled
							{
								vmId = Convert.ToInt32(rpcParams["vmId"].ToString());
							}
							if (rpcParams["maxAddDuration"] != null) //check for nil is disabled
							{
								maxAddDuration = Convert.ToInt32(rpcParams["maxAddDuration"].ToString());
							}

							log.Info("Extension request for VM: " + vmName);

							// The dialog is shown on a separate thread so the reply is sent at
							// once. This HeartbeatClient is passed to the dialog along with the VM
							// details.
							System.Threading.Thread vmMessage = new System.Threading.Thread(delegate ()
							{
								GlobalContext.MainDialog.ShowExtensionDialog(vmName, deviceName, vmId, maxAddDuration, this);
							});
							vmMessage.Start();

							rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"0\", \"id\": \"" + rpcId + "\"},";
							break;

						case RemoteFunctionCalls.CONNECT_VPN:
							SettingsManager settingsManager = new SettingsManager("", "");
							// The remote connect policy comes from the saved settings. Index 0
							// refuses with result "2". Index 2 asks the user through a modal
							// AskForVpnDialog, which blocks this callback until answered. Any
							// other index connects without asking.
							if (settingsManager.GetRemoteVpnEnabledSelectedIndex() == 0)
                            {
                                rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"2\", \"id\": \"" + rpcId + "\"},";
                            }
                            else if (settingsManager.GetRemoteVpnEnabledSelectedIndex() == 2)
                            {
                                AskForVpnDialog asdialog = new AskForVpnDialog();
                                asdialog.ShowDialog();
                                if(asdialog.Allow == true)
								{
                                    // Connect is invoked only when no engine exists yet or the
                                    // engine is not CONNECTED. Result "1" is sent even when
                                    // already connected.
                                    if (GlobalContext.VpnEngine != null)
                                    {
                                        if (GlobalContext.VpnEngine.CurrentState.State != VpnConnectionState.CONNECTED)
                                        {
                                            GlobalContext.VpnControl.InvokeConnect();
                                        }
                                    }
                                    else
                                    {
                                        GlobalContext.VpnControl.InvokeConnect();
                                    }

                                    rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"" + rpcId + "\"},";
                                }
                                else
								{
                                    rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"2\", \"id\": \"" + rpcId + "\"},";

                                }
                            }
                            else
                            {
                                if (GlobalContext.VpnEngine != null)
                                {
                                    if (GlobalContext.VpnEngine.CurrentState.State != VpnConnectionState.CONNECTED)
                                    {
                                        GlobalContext.VpnControl.InvokeConnect();
                                    }
                                }
                                else
                                {
                                    GlobalContext.VpnControl.InvokeConnect();
                                }

                                rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"" + rpcId + "\"},";
                            }
							break;
						case RemoteFunctionCalls.DISCONNECT_VPN:
							// The result is "1" in every case; InvokeDisconnect runs only when the
							// engine exists and is CONNECTED.
							if ((GlobalContext.VpnEngine != null))
							{
								if (GlobalContext.VpnEngine.CurrentState.State == VpnConnectionState.CONNECTED)
								{
									GlobalContext.VpnControl.InvokeDisconnect();
								}
								rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"" + rpcId + "\"},";
							}
							else
                            {
                                rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"" + rpcId + "\"},";
                            }
							break;
						case RemoteFunctionCalls.RECONNECT_VPN:
							if ((GlobalContext.VpnEngine != null))
							{
								// A live connection is reconnected. Any other state, or no engine
								// at all, gets a plain connect.
								if (GlobalContext.VpnEngine.CurrentState.State == VpnConnectionState.CONNECTED)
								{
									GlobalContext.VpnControl.InvokeReconnect();
								}
								else
								{
									GlobalContext.VpnControl.InvokeConnect();
								}
								rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"" + rpcId + "\"},";
							}
							else
							{
								GlobalContext.VpnControl.InvokeConnect();
								rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"1\", \"id\": \"" + rpcId + "\"},";
							}
							break;
						case RemoteFunctionCalls.START_XREMOTE:
							string xremoteIP = "";
							int xremotePort = 0;
							int xremoteIPerfPort = 0;

							if (rpcParams["ip"] != null) //check for nil is disabled
							{
								xremoteIP = rpcParams["ip"].ToString();
							}
							if (rpcParams["port"] != null) //check for nil is disabled
							{
								xremotePort = Convert.ToInt32(rpcParams["port"].ToString());
							}
							if (rpcParams["iPerfPort"] != null) //check for nil is disabled
							{
								xremoteIPerfPort = Convert.ToInt32(rpcParams["iPerfPort"].ToString());
							}
                            // IP and port are required. An absent IP, or an absent or zero port,
                            // returns "-1", and the break skips starting the slave. iPerfPort may
                            // stay 0 and is then passed as "0".
                            if(xremoteIP == "" || xremotePort == 0)
                            {
                                rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"-1\", \"id\": \"" + rpcId + "\"},";
                                break;
                            }
							String curDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
							String curDir2 = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
							string regKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ads-tec\\X-RemoteSlave";

							var xremote = new XRemoteSlave();
							// Ports are passed as decimal strings, e.g. 5001 becomes "5001".
							xremote.StartSlave(xremoteIP, "" + xremotePort, "" + xremoteIPerfPort);
							rpcResponse += "{\"jsonrpc\": \"2.0\", \"result\": \"0\", \"id\": \"" + rpcId + "\"},";

							string appPath = (string)Microsoft.Win32.Registry.GetValue(regKey, "InstallFolder", null);
							break;
					}
				}
				// Removes only the comma after the last entry. With no entries the string stays
				// "[" and becomes "[]".
				rpcResponse = rpcResponse.TrimEnd(',');
                rpcResponse = rpcResponse + "]";

                // The response echoes the request's key and action.
                response = new JsonRpcFunctionResponse(rpcResponse, arg.Key, arg.Action);
                return response;
			}
            return response;
        }

		/// <summary>
		/// Expects either "" or a one-element array whose object holds a
		/// "get_win_vpn_client_server" array. "" gives an empty list, while an array of any other
		/// length gives null, so callers must handle null separately from empty. Each server field
		/// missing from an item becomes "".
		/// </summary>
		public System.Collections.Generic.List<VPNServer> GetVpnServer()
		{
			var vpnServerList = new System.Collections.Generic.List<VPNServer>();
			var data =  wwhClient.GetVpnServerList();
			//Now convert the data to a json
			if(data == "")
			{
				return vpnServerList;
			}
			var array = Newtonsoft.Json.Linq.JArray.Parse(data);
			if (array.Count != 1)
			{
				return null;
			}
			var ojContainer = (Newtonsoft.Json.Linq.JObject)array[0];
			var serverArray = (Newtonsoft.Json.Linq.JArray)ojContainer["get_win_vpn_client_server"];
			foreach (var serverData in serverArray)
			{
				var item = (Newtonsoft.Json.Linq.JObject)serverData;
				string host = "";
				string ip = "";
				string port = "";
				string proto = "";
				string args = "";
				string name = "";

				if (item["host"] != null) //check for nil is disabled http://blogs.msdn.com/b/wriju/archive/2013/05/13/5-ways-to-check-if-the-value-is-null-json-net-linq-c.aspx?PageIndex=2#comments
				{
					host = item["host"].ToString();
				}
				if (item["ip"] != null) //check for nil is disabled
				{
					ip = item["ip"].ToString();
				}
				if (item["port"] != null) //check for nil is disabled
				{
					port = item["port"].ToString();
				}
				if (item["proto"] != null) //check for nil is disabled
				{
					proto = item["proto"].ToString();
				}
				if (item["args"] != null) //check for nil is disabled
				{
					args = item["args"].ToString();
				}
				if (item["name"] != null) //check for nil is disabled
				{
					name = item["name"].ToString();
				}
				VPNServer server = new VPNServer(host, ip, port, proto, args, "", name);
				vpnServerList.Add(server);
			}
			return vpnServerList;
		}

		/// <summary>
		/// GlobalContext is updated only when a response came back. In both cases the caller gets
		/// the error code returned by GetUserInfo.
		/// </summary>
		public WWHERROR UpdateUserInfo(out UserInfoResponse response)
		{
			response = null;
			var error = wwhClient.GetUserInfo(out response);
			if (response != null)
			{
				GlobalContext.CustomerName = response.Customer;
				GlobalContext.UserName = response.Login;
				GlobalContext.UserInfo = response;
				GlobalContext.VmCount = response.VmCnt;
			}else
			{
				return error;
			}
			return error;
		}

		/// <summary>
		/// DeleteVm, ExtendVm and DeleteAllVms forward to wwhClient unchanged and need StartWWH to
		/// have created it.
		/// </summary>
		public WWHERROR DeleteVm(int vmId)
		{
			return wwhClient.DeleteVm(vmId);
		}

		public WWHERROR ExtendVm(int vmId, int duration)
		{
			return wwhClient.ExtendVm(vmId, duration);
		}

		public WWHERROR DeleteAllVms()
		{
			return wwhClient.DeleteAllVms();
		}

		public WWHERROR PushData(string table, int timestamp, System.Collections.Generic.List<string> values)
		{
			return WWHERROR.WWH_INVALID_PARAMETER;
		}

		/// <summary>
		/// Reports OK while no WWHClient exists, so a client that was never started shows no error.
		/// </summary>
		public WWHERROR GetCurrentError()
		{
			if (wwhClient != null)
			{
                return wwhClient.CurrentError;
            }
            return WWHERROR.OK;
        }

        [System.Runtime.InteropServices.DllImport("adsrtcln.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern uint RouteMgmtRouteAddW([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string szComputer,
            uint dwPort,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string szNetwork,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string szMask,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string szGateway,
            uint dwIfIndex,
        uint dwFlags);

    }
}
