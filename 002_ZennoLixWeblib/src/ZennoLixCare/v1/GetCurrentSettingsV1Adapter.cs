/*
 * Fetches the current settings of one paired virtual device with an authenticated GET to the v1
 * API. Send checks its three inputs, builds the path from the device ID and the paired ID, and
 * hands the request with no body to the inherited SendRequestAsync. The reply is typed as a
 * response carrying DeviceCurrentSettings.
 */
using System;
using System.Net.Http;

using Newtonsoft.Json;

using ZennoLix.Weblib;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    internal class GetCurrentSettingsV1Adapter : SAWebServiceAdapter<DBNull, GetCurrentSettingsV1Adapter.GetCurrentSettingsV1Response>
    {
        internal class GetCurrentSettingsV1Response : ZennoLixCareResponse<DeviceCurrentSettings> {}

        //Get current settings
        internal static SAWSResponse Send(String virtualDeviceID, String virtualDevicePairedID, String userToken)
        {
            //Validate
            if (String.IsNullOrEmpty(virtualDeviceID))
            {
                throw new ArgumentNullException("virtualDeviceID");
            }

            // All three checks run before any request is built; null and empty strings are treated
            // alike, each raising ArgumentNullException with the parameter name.
            if (String.IsNullOrEmpty(virtualDevicePairedID))
            {
                throw new ArgumentNullException("virtualDevicePairedID");
            }

            if (String.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            // Example path: IDs "A" and "B" give BASE_URL + "virtualDevices/A/B/currentSettings".
            return SendRequestAsync(new SAWSRequest()
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Get,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "virtualDevices/" + virtualDeviceID + "/" + virtualDevicePairedID + "/currentSettings",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT), //seconds
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID,

            }, null, null);
        }
    }
}
