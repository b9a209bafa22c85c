/*
 * Event data holding an action, a key and a parameter string. Each starts empty, and the
 * constructor stores whatever it is given, null included.
 */
using System;

namespace JALVIVIK.WWH.Client
{
    public class WWHFunctionEventArg : EventArgs
    {
        private string action = "";
        private string key = "";
        private string parameter = "";

        public WWHFunctionEventArg(string action, string key, string parameter)
        {
            this.action = action;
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

        public string Parameter
        {
            get { return parameter; }
        }
    }
}
