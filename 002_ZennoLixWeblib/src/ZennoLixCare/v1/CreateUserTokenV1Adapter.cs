/*
 * Signs in a user with account name, user name and password and returns a user token. Send rejects
 * any null or empty argument, adds the fixed application ID from the V1 constants, and posts the
 * four values to tokens/user. No AuthToken is set, because the password in the body is the
 * credential. The response yields the application, account and user IDs together with the token.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    internal class CreateUserTokenV1Adapter : SAWebServiceAdapter <System.DBNull, CreateUserTokenV1Adapter.CreateUserTokenV1Response>
    {
        internal class CreateUserTokenV1Response : ZennoLixCareResponse<CreateUserTokenV1RxData> { }
        internal class CreateUserTokenV1TxData
        {
            public string applicationID;
            public string accountName;
            public string userName;
            /// <summary>
            /// Receives the password parameter. The JSON key is userPassword.
            /// </summary>
            public string userPassword;
        }

        internal class CreateUserTokenV1RxData
        {
            public string applicationID;
            public string accountID;
            public string userID;
            public string token;
        }

        /// <summary>
        /// The parameter order is accountName, password, userName, while the body fields are
        /// accountName, userName and userPassword. Positional callers must keep the password
        /// second.
        /// </summary>
        internal static SAWebServiceAdapter<System.DBNull, CreateUserTokenV1Response>.SAWSResponse Send(string accountName, string password, string userName = "admin")
        {
            if (string.IsNullOrEmpty(accountName))
            {
                throw new ArgumentNullException("accountName");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            // The default "admin" can be overridden, but an explicit null or empty user name is
            // refused rather than sent.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            CreateUserTokenV1TxData txdata = new CreateUserTokenV1TxData
            {
                applicationID = ZennoLixCareConstantsV1.IADEACARE_APPLICATION_ID,
                accountName = accountName,
                userName = userName,
                userPassword = password
            };

            // The server, media type and timeout settings are the same as in every V1 adapter.
            // Only the tokens/user path and the absent AuthToken differ.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "tokens/user",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
