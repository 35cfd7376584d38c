/*
 * Runs an alert service and a client of it in one process. Main registers an AlertService as the
 * server, connects a proxy to it, and reads the device id and the enabled flag. It then adds a
 * PrintingListener through the proxy and disables alerting, so the service reports the change to
 * that listener before the flag reads false. The client is disconnected before the server is
 * unregistered.
 */
using System;
using System.Collections.Generic;
using Ixvera.IFace.Mobilealerti;

namespace Example
{
    /// <summary>
    /// A small alert service. Alerting is enabled until DisableAlerting, which tells every listener.
    /// </summary>
    internal class AlertService : IMobilealerti
    {
        private readonly String mDeviceId;
        /// <summary>
        /// Listeners are kept in the order they were added and are never removed, so a listener
        /// added twice is called twice.
        /// </summary>
        private readonly List<IUpdateListener> mListeners = new List<IUpdateListener>();
        /// <summary>
        /// Starts true, and nothing sets it back once DisableAlerting clears it.
        /// </summary>
        private Boolean mEnabled = true;

        internal AlertService(String deviceId)
        {
            mDeviceId = deviceId;
        }

        public void AddUpdateListener(IUpdateListener updateListener)
        {
            mListeners.Add(updateListener);
        }

        public String GetDeviceId()
        {
            return mDeviceId;
        }

        public Boolean IsAlertingEnabled()
        {
            return mEnabled;
        }

        public void DisableAlerting()
        {
            mEnabled = false;
            // With no listeners added, only the flag changes; otherwise each listener gets the
            // device id, the relative URL "alerting", DELETE and a JSON body.
            foreach (var listener in mListeners)
                listener.UpdateAlerting(mDeviceId, "alerting", HttpAction.DELETE, "{\"enabled\":false}");
        }
    }

    internal class PrintingListener : IUpdateListener
    {
        public void UpdateAlerting(String deviceId, String relativeUrl, HttpAction httpAction, String jsonBody)
        {
            Console.WriteLine("UpdateAlerting: " + deviceId + " " + relativeUrl + " " + httpAction + " " + jsonBody);
        }
    }

    /// <summary>
    /// Registers the service and calls it through a proxy, in one process. The argument is the
    /// device id.
    /// </summary>
    internal static class Program
    {
        private static int Main(String[] args)
        {
            // The device id comes from args[0], so running with no argument throws
            // IndexOutOfRangeException before anything is registered.
            MobilealertiConnector.RegisterServer(new AlertService(args[0]));
            IMobilealerti proxy = MobilealertiConnector.Connect();

            Console.WriteLine("GetDeviceId: " + proxy.GetDeviceId());
            Console.WriteLine("IsAlertingEnabled: " + proxy.IsAlertingEnabled());
            proxy.AddUpdateListener(new PrintingListener());
            proxy.DisableAlerting();
            Console.WriteLine("IsAlertingEnabled: " + proxy.IsAlertingEnabled());

            MobilealertiConnector.Disconnect(proxy);
            MobilealertiConnector.UnregisterServer();
            return 0;
        }
    }
}
