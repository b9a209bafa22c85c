/*
 * Builds the acknowledgement body for function calls. It writes one object per non-null
 * JsonRpcFunctionResponse, holding its key, its action and its result as an escaped JSON string,
 * with error null and val1 empty. The query string stays empty.
 */
using System;
using System.Collections.Generic;

namespace JALVIVIK.WWH.Client
{
    public class JsonRpcAckCommand : WWHClientCommand
    {
        List<JsonRpcFunctionResponse> functionResponses;

        public JsonRpcAckCommand(SessionContext context, List<JsonRpcFunctionResponse> functionResponses)
        {
            this.context = context;
            this.functionResponses = functionResponses;
            clientResponse = "[";
            bool first = true;
            foreach (JsonRpcFunctionResponse functionResponse in functionResponses)
            {
                // Null entries are skipped, and first puts commas only between the objects
                // actually written; an empty or all-null list gives [].
                if (functionResponse != null)
                {
                    if (!first)
                    {
                        clientResponse += ",";
                    }
                    // The result is embedded as a JSON string, so inner backslashes and double quotes
                    // are escaped to keep the array parseable.
                    string jsonResponse = functionResponse.JsonResponse.Replace("\\", "\\\\").Replace("\"", "\\\""); 
                    // For example, key k1, action call and result {"a":1} give
                    // {"key":"k1","result":"{\"a\":1}","error":null,"action":"call","val1":""  }.
                    clientResponse += "{\"key\":\"" + functionResponse.Key + "\",\"result\":\"" + jsonResponse + "\",\"error\":null,\"action\":\"" + functionResponse.action + "\",\"val1\":\"\"  }";
                    first = false;                    
                }
            }
            clientResponse += "]";
        }
    }
}
