/*
 * Requests an application token from the remote API using a super token. Send checks the token,
 * builds a JSON body holding the fixed application ID from the V1 constants, and posts it to
 * supers/applications/token with the super token as AuthToken. The request goes through the
 * inherited SendRequestAsync, and its response is returned to the caller as is.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class CreateApplicationTokenBySuperV1Adapter : SAWebServiceAdapter <System.DBNull, CreateApplicationTokenBySuperV1Adapter.CreateApplicationTokenBySuperV1Response>
    {
        public class CreateApplicationTokenBySuperV1Response : ZennoLixCareResponse<CreateApplicationTokenBySuperV1RxData> { }
        public class CreateApplicationTokenBySuperV1TxData
        {
            /// <summary>
            /// Newtonsoft writes this field under its own name as the JSON key, so renaming it
            /// changes the request body.
            /// </summary>
            public string applicationID;
        }

        public class CreateApplicationTokenBySuperV1RxData
        {
            public string applicationID;
            public string applicationToken;
        }

        public static SAWebServiceAdapter<System.DBNull, CreateApplicationTokenBySuperV1Response>.SAWSResponse Send(string superToken)
        {
            // A null or an empty token is rejected with ArgumentNullException before any request
            // is built.
            if (string.IsNullOrEmpty(superToken))
            {
                throw new ArgumentNullException("superToken");
            }

            CreateApplicationTokenBySuperV1TxData txdata = new CreateApplicationTokenBySuperV1TxData
            {
                applicationID = ZennoLixCareConstantsV1.IADEACARE_APPLICATION_ID
            };

            // Port comes from the configured server Uri through Convert.ToUInt16, which throws
            // OverflowException for a value outside 0 to 65535. WaitTimeout reads
            // URI_DEFAULT_TIMEOUT as whole seconds, so 30 gives 00:00:30.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "supers/applications/token",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                APPID = ZennoLixCareConstantsV1.APP_ID,
                AuthToken = superToken

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
