/*
 * Requests the heartbeat of one paired virtual device with an authenticated GET to the v1 API.
 * Send validates the device ID, the paired ID and the token, builds the path from the two IDs, and
 * passes the request with no body to the inherited SendRequestAsync.
 */
using System;
using System.Net.Http;

using Newtonsoft.Json;

using ZennoLix.Weblib;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    internal class GetHeartbeatV1Adapter : SAWebServiceAdapter<DBNull, GetHeartbeatV1Adapter.GetHeartbeatV1Response>
    {
        /// <summary>
        /// The response is typed with DBNull as its data, so callers get no typed payload from it.
        /// </summary>
        internal class GetHeartbeatV1Response : ZennoLixCareResponse<DBNull> {}

        internal static SAWSResponse Send(String virtualDeviceID, String virtualDevicePairedID, String userToken)
        {
            //Validate
            if (String.IsNullOrEmpty(virtualDeviceID))
            {
                throw new ArgumentNullException("virtualDeviceID");
            }

            if (String.IsNullOrEmpty(virtualDevicePairedID))
            {
                throw new ArgumentNullException("virtualDevicePairedID");
            }

            if (String.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            // Uses the same server, timeout, token and app ID as the current-settings call; only
            // the final path segment "heartbeat" differs.
            return SendRequestAsync(new SAWSRequest()
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Get,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "virtualDevices/" + virtualDeviceID + "/" + virtualDevicePairedID + "/heartbeat",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT), //seconds
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID,

            }, null, null);
        }
    }
}
