/*
 * Carries one function result back to the server: the JSON result text, the key of the call and
 * the action. The fields are public and writable, while the properties only read them.
 */
using System;

namespace JALVIVIK.WWH.Client
{
    public class JsonRpcFunctionResponse
    {
        public string jsonResponse = "";
        public string key = "";
        public string action = "";
        public JsonRpcFunctionResponse(string jsonResponse, string key, string action)
        {
            this.jsonResponse = jsonResponse;
            this.key = key;
            this.action = action;
        }
        public string JsonResponse
        {
            get { return jsonResponse; }
        }
        public string Key
        {
            get { return key; }
        }
        public string Action
        {
            get { return action; }
        }
    }
}
