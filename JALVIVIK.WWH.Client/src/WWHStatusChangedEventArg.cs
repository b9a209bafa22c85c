/*
 * Event data pairing a new status with the one it replaced; the constructor takes the new status
 * first and the old one second.
 */
using System;

namespace JALVIVIK.WWH.Client
{
    public class WWHStatusChangedEventArg : EventArgs
    {
        private WWHStatus newStatus;
        private WWHStatus oldStatus;

        public WWHStatusChangedEventArg(WWHStatus newStatus, WWHStatus oldStatus)
        {
            this.newStatus = newStatus;
            this.oldStatus = oldStatus;
            
        }

        public WWHStatus NewStatus
        {
            get { return newStatus; }
        }

        public WWHStatus OldStatus
        {
            get { return oldStatus; }
        }
    }
}
