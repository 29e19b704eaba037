/*
 * Creates a user token for an account using a super token. Send validates the account ID, account
 * name and super token, packs them with a user name into a JSON body, and posts it to
 * supers/users/token with the super token as AuthToken. The account name and ID are the same pair
 * that ListAccountByAppV1Adapter returns. The response carries application, account and user IDs
 * plus a token, the same shape CreateUserTokenV1Adapter returns.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class CreateUserTokenBySuperV1Adapter : SAWebServiceAdapter <System.DBNull, CreateUserTokenBySuperV1Adapter.CreateUserTokenBySuperV1Response>
    {
        public class CreateUserTokenBySuperV1Response : ZennoLixCareResponse<CreateUserTokenBySuperV1RxData> { }
        public class CreateUserTokenBySuperV1TxData
        {
            public string userName;
            public string accountID;
            public string accountName;
        }

        public class CreateUserTokenBySuperV1RxData
        {
            public string applicationID;
            public string accountID;
            public string userID;
            public string token;
        }

        /// <summary>
        /// userName defaults to "admin". Unlike the other three arguments it is not checked, so an
        /// explicit null is serialized as a JSON null userName.
        /// </summary>
        public static SAWebServiceAdapter<System.DBNull, CreateUserTokenBySuperV1Response>.SAWSResponse Send(string accountID, string accountName, string superToken, string userName = "admin")
        {
            if (string.IsNullOrEmpty(accountID))
            {
                throw new ArgumentNullException("accountID");
            }

            if (string.IsNullOrEmpty(accountName))
            {
                throw new ArgumentNullException("accountName");
            }

            // The super token is checked last, so a call missing several arguments reports
            // accountID first.
            if (string.IsNullOrEmpty(superToken))
            {
                throw new ArgumentNullException("superToken");
            }

            CreateUserTokenBySuperV1TxData txdata = new CreateUserTokenBySuperV1TxData
            {
                accountID = accountID,
                accountName = accountName,
                userName = userName
            };

            // The super token goes only into AuthToken and never into the body.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "supers/users/token",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                APPID = ZennoLixCareConstantsV1.APP_ID,
                AuthToken = superToken

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
