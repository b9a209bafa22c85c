/*
 * Watches WMI for USB controller devices being added or removed and refreshes the smartcard state
 * in MainControl when the changed device looks like a smartcard filter. InitDeviceWatcher starts
 * two ManagementEventWatchers, one for creation and one for deletion, and subscribes the matching
 * handler to each. DeinitDeviceWatcher unsubscribes and stops both. Any exception in either method
 * is logged, not thrown.
 */
using log4net;
using System;
using System.Management;
using System.Runtime.CompilerServices;

namespace JALVIVIK.VPNClient {
    public class DeviceWatcher
    {
        private MainControl control;
        private ManagementEventWatcher insertWatcher;

        private ManagementEventWatcher removeWatcher;
        private ILog log = LogManager.GetLogger(typeof(DeviceWatcher));

        public DeviceWatcher(MainControl control)
        {
            this.control = control;
        }
        
        /// <summary>
        /// Calling this before InitDeviceWatcher, or after a failed init, dereferences a null
        /// watcher. The resulting exception is caught and only logged.
        /// </summary>
        public void DeinitDeviceWatcher()
        {
            try
            {
                // Removal works with a new delegate instance because delegates compare equal when
                // their target and method match.
                this.insertWatcher.EventArrived -= new EventArrivedEventHandler(this.DeviceInsertedEvent);
                this.insertWatcher.Stop();
                this.removeWatcher.EventArrived -= new EventArrivedEventHandler(this.DeviceRemovedEvent);
                this.removeWatcher.Stop();
            }
            catch (Exception exception)
            {
                this.log.Error("Error while deinit Device Watcher: " + exception.Message);
            }
        }

        public void InitDeviceWatcher()
        {
            try
            {
                // WITHIN 2 makes WMI poll every two seconds, so a plug-in can be noticed up to
                // about two seconds late.
                WqlEventQuery query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA  'Win32_USBControllerdevice' ");
                this.insertWatcher = new ManagementEventWatcher(query);
                this.insertWatcher.EventArrived += new EventArrivedEventHandler(this.DeviceInsertedEvent);
                this.insertWatcher.Start();
                WqlEventQuery query2 = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA  'Win32_USBControllerdevice' ");
                this.removeWatcher = new ManagementEventWatcher(query2);
                this.removeWatcher.EventArrived += new EventArrivedEventHandler(this.DeviceRemovedEvent);
                this.removeWatcher.Start();
            }
            catch (Exception exception)
            {
                this.log.Error("Error while init Device Watcher " + exception.Message);
            }
        }

        /// <summary>
        /// The watcher raises EventArrived on its own background thread, so UpdateSmartcard runs
        /// there and not on the thread that called InitDeviceWatcher.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            foreach (PropertyData data in ((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties)
            {
                // Dependent holds the device side of the Win32_USBControllerDevice association as
                // an object path string. The text test picks out devices whose path contains
                // SCFILTER.
                if ((data.Name == "Dependent") && data.Value.ToString().Contains("SCFILTER"))
                {
                    this.control.UpdateSmartcard();
                }
            }
        }

        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            // Removal runs the same check as insertion, so both plugging in and pulling out a
            // matching device trigger a refresh.
            foreach (PropertyData data in ((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties)
            {
                if ((data.Name == "Dependent") && data.Value.ToString().Contains("SCFILTER"))
                {
                    this.control.UpdateSmartcard();
                }
            }
        }
    }
}
