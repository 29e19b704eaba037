/*
 * Obtains an application token without caller credentials. Send builds a body from the application
 * ID and site key held in the V1 constants and posts it to tokens/application. No AuthToken is
 * set, so the request carries only APPID. The method takes no parameters, so nothing is validated
 * before the call.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    internal class CreateApplicationTokenV1Adapter : SAWebServiceAdapter <System.DBNull, CreateApplicationTokenV1Adapter.CreateApplicationTokenV1Response>
    {
        internal class CreateApplicationTokenV1Response : ZennoLixCareResponse<CreateApplicationTokenV1RxData> { }
        /// <summary>
        /// The field names are written as is into the JSON body, as applicationID and
        /// applicationSiteKey, so they must match what the tokens/application endpoint reads.
        /// </summary>
        internal class CreateApplicationTokenV1TxData
        {
            public string applicationID;
            public string applicationSiteKey;
        }

        internal class CreateApplicationTokenV1RxData
        {
            public string applicationID;
            public string token;
        }

        internal static SAWebServiceAdapter<System.DBNull, CreateApplicationTokenV1Response>.SAWSResponse Send()
        {
            // The application ID and site key are both taken from ZennoLixCareConstantsV1, so
            // changing the application means changing those constants.
            CreateApplicationTokenV1TxData txdata = new CreateApplicationTokenV1TxData
            {
                applicationID = ZennoLixCareConstantsV1.IADEACARE_APPLICATION_ID,
                applicationSiteKey = ZennoLixCareConstantsV1.IADEACARE_APPLICATION_SITEKEY
            };

            // The JSON text is built here and passed as the third argument. Apart from the URI and
            // the missing AuthToken, the request settings match the other V1 adapters.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "tokens/application",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
