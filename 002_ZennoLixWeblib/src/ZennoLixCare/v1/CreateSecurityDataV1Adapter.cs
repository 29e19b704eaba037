/*
 * Fetches a security data record for a user. Send requires both the record ID and a user token,
 * then issues a GET to user/securityData/{id} with the token as AuthToken and no request body. The
 * ID travels only in the URI path, and the response payload is typed as a plain string rather than
 * a structured object.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class CreateSecurityDataV1Adapter : SAWebServiceAdapter <System.DBNull, CreateSecurityDataV1Adapter.CreateSecurityDataV1Response>
    {
        public class CreateSecurityDataV1Response : ZennoLixCareResponse<string> { }
        public class CreateSecurityDataV1TxData
        {
            public string securityDataID;
        }

        public static SAWebServiceAdapter<System.DBNull, CreateSecurityDataV1Response>.SAWSResponse Send(string securityDataID, string userToken)
        {
            // Both checks run before any network work, and an empty string throws
            // ArgumentNullException just as null does.
            if (string.IsNullOrEmpty(securityDataID))
            {
                throw new ArgumentNullException("securityDataID");
            }

            if (string.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            CreateSecurityDataV1TxData txdata = new CreateSecurityDataV1TxData
            {
                securityDataID = securityDataID
            };

            // securityDataID is appended to the path exactly as given, without escaping, so an ID
            // containing '/' or '?' changes the requested path. The null third argument means no
            // body is sent.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Get,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "user/securityData/" + securityDataID,
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, null);
        }
    }
}
