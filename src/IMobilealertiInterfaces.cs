/*
 * Declares the service's four calls and the callback a client registers with AddUpdateListener to
 * receive alerting updates.
 */
using System;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Mobilealerti
{
    public interface IMobilealerti
    {
        void AddUpdateListener(IUpdateListener updateListener);

        String GetDeviceId();

        Boolean IsAlertingEnabled();

        void DisableAlerting();
    }

    public interface IUpdateListener
    {
        void UpdateAlerting(String deviceId, String relativeUrl, HttpAction httpAction, String jsonBody);
    }
}
