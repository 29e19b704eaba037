/*
 * Lists the virtual devices visible to a user token through a GET to the v1 "virtualDevices"
 * endpoint. Send turns the optional list of requested properties into a "detail" query string and
 * hands the request to the inherited SendRequestAsync. The reply is read as a list of
 * ListVirtualDevicesV1RxData records.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using Newtonsoft.Json;

using ZennoLix.Weblib;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class ListVirtualDevicesV1Adapter : SAWebServiceAdapter<DBNull, ListVirtualDevicesV1Adapter.ListVirtualDevicesV1Response>
    {
        public class ListVirtualDevicesV1Response : ZennoLixCareResponse<List<ListVirtualDevicesV1RxData>> { }


        public class ListVirtualDevicesV1RxData
        {
            public String playerID;
            public String virtualDeviceID;
            public String virtualDeviceName;
            public String virtualDeviceOwnerAccountName;
            public String virtualDeviceOwnerAccountID;
            public String virtualDevicePairedID;
            public VirtualDeviceDetailItem virtualDeviceDetail;
            public String[] virtualDeviceSharedAccountID;
            /// <summary>
            /// Kept as a plain Object, so its contents reach callers untyped.
            /// </summary>
            public Object virtualDeviceSharing;
        }

        public static SAWSResponse Send(List<String> requestedDeviceProperties, String userToken, bool includeSharedDevices = false)
        {
            if (String.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            // A null list is replaced with an empty one, so the Count check below needs no null
            // test.
            if( requestedDeviceProperties == null )
            {
                requestedDeviceProperties = new List<string>();
            }

            // Properties are comma-joined into one query value, e.g. ["a","b"] gives "detail=a,b";
            // an empty list leaves QueryString null, so no detail parameter is sent.
            return SendRequestAsync(new SAWSRequest()
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Get,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "virtualDevices",
                QueryString = requestedDeviceProperties.Count > 0 ? "detail=" + String.Join(",", requestedDeviceProperties) : null,
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT), //seconds
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID,
            }, null, null);
        }


    }
}
