/*
 * Stores a security data item for the user behind a token by POSTing it as JSON to the v1
 * "user/securityData" endpoint. Send rejects null or empty inputs, wraps the ID and the data in a
 * SeSecurityDataV1TxData object, serializes it with Json.NET as the body, and passes the request
 * to the inherited SendRequestAsync. The reply is read as a response carrying a string.
 */
using System;
using System.Net.Http;

using Newtonsoft.Json;

using ZennoLix.Weblib;


namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class SetSecurityDataV1Adapter : SAWebServiceAdapter<DBNull, SetSecurityDataV1Adapter.SeSecurityDataV1Response>
    {
        public class SeSecurityDataV1Response : ZennoLixCareResponse<String> { }


        /// <summary>
        /// Field names become the JSON keys, giving a body like
        /// {"securityDataID":"...","securityData":"..."}.
        /// </summary>
        public class SeSecurityDataV1TxData
        {
            public String securityDataID;
            public String securityData;
        }

        /// <returns>string (securityData)</returns>
        public static SAWSResponse Send(String securityDataID, String securityData, String userToken)
        {
            //Validate
            if (String.IsNullOrEmpty(securityDataID))
            {
                throw new ArgumentNullException("securityDataID");
            }

            // Empty data is refused as well as null, so an empty string can never be sent as the
            // security data.
            if (String.IsNullOrEmpty(securityData))
            {
                throw new ArgumentNullException("securityData");
            }

            if (String.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            SeSecurityDataV1TxData req = new SeSecurityDataV1TxData()
            {
                securityDataID = securityDataID,
                securityData = securityData,
            };

            return SendRequestAsync(new SAWSRequest()
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "user/securityData",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT), //seconds
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID, 

            }, null, JsonConvert.SerializeObject(req));
        }
    }
}
