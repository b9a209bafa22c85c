/*
 * Turns the server's JSON array text into a list of WWHServerResponse objects, reading action,
 * key, values and val1 from each element. Fields that are absent become "" or an empty list, and
 * val1 is passed on as the Parameter.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Timers;

namespace JALVIVIK.WWH.Client
{
    public class WWHResponseParser
    {
        protected ILog log = LogManager.GetLogger(typeof(WWHResponseParser));

        public List<WWHServerResponse> ParseResponse(string response)
        {
            List<WWHServerResponse> responseList = new List<WWHServerResponse>();

            JArray jArray = null;
            // An empty string returns an empty list without any parse.
            if(response == "")
            {
                return responseList;
            }
            try
            {
                jArray = JArray.Parse(response);
            }catch  (Exception ex)
            {
                log.Error("Failed to parse response from WWH Server: " + ex.Message);
                log.Error("Response is: " + response);
                return responseList;
            }


            try
            {
                // Each element is cast to JObject. A non-object element, such as a bare number,
                // throws, the catch below logs it, and the list keeps only the elements parsed
                // before it.
                foreach (JObject jObject in jArray)
                {
                    // Get fields
                    string key = "";
                    List<string> values = new List<string>();
                    string val1 = "";
                    string action = "";

                    if (jObject["action"] != null)
                    {
                        action = jObject["action"].ToString();
                    }
                    if (jObject["key"] != null)
                    {
                        key = jObject["key"].ToString();
                    }
                    if (jObject["values"] != null)
                    {
                        // values must be an array of primitives; a nested object or array fails
                        // the cast to JValue.
                        foreach (JToken jValue in (JArray)jObject["values"])
                        {
                            JValue jValues = (JValue)jValue;
                            // JValue text has no JSON quotes, so "abc" becomes abc and 5 becomes
                            // "5".
                            values.Add(jValues.ToString());
                        }
                    }
                    if (jObject["val1"] != null)
                    {
                        val1 = jObject["val1"].ToString();
                    }

                    WWHServerResponse serverResponse = new WWHServerResponse(action, key, values, val1);
                    responseList.Add(serverResponse);
                }
            }
            catch(Exception ex)
            {
                log.Error("Failed to parse response array from WWH Server: " + ex.Message);
                log.Error("Response is: " + response);
            }
            return responseList;
        }
    }
}
