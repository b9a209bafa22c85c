/*
 * Defines an event-argument type that carries a text message. Also defines a disposable scope that
 * sets a batch of process environment variables when constructed and removes them when disposed or
 * finalized.
 */
using System;
using System.Windows.Forms;
using System.Management;


namespace JALVIVIK.VPN.Client
{
    public class TcpResponseEventArgs : System.EventArgs
    {
        public string MessageText;
        public TcpResponseEventArgs(string strNewTcpResponseText)
        {
            this.MessageText = strNewTcpResponseText;
        }
    }

    public sealed class CSetEnvironmentVariables : IDisposable
    {
        private string[] m_strEnvNames;
        private string[] m_strEnvValues;
        /// <summary>
        /// True only after the constructor has applied every pair; Dispose clears variables only
        /// when this is set.
        /// </summary>
        private bool bOwnVariable = false;

        public CSetEnvironmentVariables(string[] strEnvNames, string[] strEnvValues)
        {
            m_strEnvNames = strEnvNames;
            m_strEnvValues = strEnvValues;

            // Names and values pair by index. For example, two names with three values fail this
            // check, and nothing is set.
            if(m_strEnvNames != null && m_strEnvValues != null && m_strEnvNames.Length == m_strEnvValues.Length)
            {
                for(int iEnvNames=0;iEnvNames<m_strEnvValues.Length;iEnvNames++)
                {
                    System.Environment.SetEnvironmentVariable (m_strEnvNames[iEnvNames], m_strEnvValues[iEnvNames]);
                }

                bOwnVariable = true;
            }
        }

        ~CSetEnvironmentVariables()
        {
            Dispose(false);
        }

        private void Dispose(bool bDisposing)
        {
            if(bOwnVariable)
            {
                for(int iEnvNames=0;iEnvNames<m_strEnvValues.Length;iEnvNames++)
                {
                    // An empty value removes the variable from the process environment.
                    System.Environment.SetEnvironmentVariable (m_strEnvNames[iEnvNames], "");
                }
            }

            // Resetting the flag turns later Dispose calls, including the finalizer's, into
            // no-ops.
            bOwnVariable = false;

            GC.SuppressFinalize (this);
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
