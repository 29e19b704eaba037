/*
 * Signs in as a super account. Send takes a super name and password, rejects null or empty values,
 * and posts them as superName and superSecret to tokens/super. No AuthToken is set on this call.
 * The returned data carries the super ID and a token of the kind the BySuper adapters take as
 * their superToken argument.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class CreateSuperTokenV1Adapter : SAWebServiceAdapter <System.DBNull, CreateSuperTokenV1Adapter.CreateSuperTokenV1Response>
    {
        public class CreateSuperTokenV1Response : ZennoLixCareResponse<CreateSuperTokenV1RxData> { }
        public class CreateSuperTokenV1TxData
        {
            public string superName;
            /// <summary>
            /// Holds the password passed as superPwd. Its JSON key is superSecret, not the
            /// parameter name.
            /// </summary>
            public string superSecret;
        }

        public class CreateSuperTokenV1RxData
        {
            public string superID;
            public string token;
        }
        public static SAWebServiceAdapter<System.DBNull, CreateSuperTokenV1Response>.SAWSResponse Send(string superName, string superPwd)
        {
            if(string.IsNullOrEmpty(superName))
            {
                throw new ArgumentNullException("superName");
            }

            if (string.IsNullOrEmpty(superPwd))
            {
                throw new ArgumentNullException("superPwd");
            }

            CreateSuperTokenV1TxData txdata = new CreateSuperTokenV1TxData
            {
                superName = superName,
                superSecret = superPwd
            };

            // The credentials travel in the POST body, not in the URI.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "tokens/super",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
