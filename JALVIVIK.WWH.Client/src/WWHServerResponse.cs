/*
 * Holds one parsed server instruction: the action, the key, the values list and a parameter that
 * WWHResponseParser takes from val1. Values returns the stored list itself, so changes made
 * through it are seen by every holder of this object.
 */
using System;
using System.Collections.Generic;

namespace JALVIVIK.WWH.Client
{
    public class WWHServerResponse
    {
        private string action = "";
        private string key = "";
        private List<string> values = new List<string>();
        private string parameter = "";
        
        public WWHServerResponse(string action, string key, List<string> values, string parameter)
        {
            this.action = action;
            this.values = values;
            this.key = key;
            this.parameter = parameter;
        }

        public string Action
        {
            get { return action; }
        }
        
        public string Key
        {
            get { return key; }
        }

        public List<string> Values
        {
            get { return values; }
        }

        public string Parameter
        {
            get { return parameter; }
        }
    }
}
