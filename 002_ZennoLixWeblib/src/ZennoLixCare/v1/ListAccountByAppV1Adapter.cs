/*
 * Lists the accounts visible to a super token. Send checks the token and issues a GET to
 * supers/accounts with the token as AuthToken and no body. Each returned entry carries an account
 * name and an ID, the same pair CreateUserTokenBySuperV1Adapter requires before it issues a user
 * token.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class ListAccountByAppV1Adapter : SAWebServiceAdapter <System.DBNull, ListAccountByAppV1Adapter.ListAccountByAppV1Response>
    {
        public class ListAccountByAppV1Response : ZennoLixCareResponse<List<ListAccountByAppV1RxData>> { }
        public class ListAccountByAppV1TxData
        {
            public string applicationID;
        }

        /// <summary>
        /// One entry per account in the returned list.
        /// </summary>
        public class ListAccountByAppV1RxData
        {
            public string accountName;
            public string accountID;
        }

        public static SAWebServiceAdapter<System.DBNull, ListAccountByAppV1Response>.SAWSResponse Send(string superToken)
        {
            // A null or empty token throws before any request is built.
            if (string.IsNullOrEmpty(superToken))
            {
                throw new ArgumentNullException("superToken");
            }

            ListAccountByAppV1TxData txdata = new ListAccountByAppV1TxData
            {
                applicationID = ZennoLixCareConstantsV1.IADEACARE_APPLICATION_ID
            };

            // This is a GET with a null body, so the super token is the only caller-specific input
            // the request carries.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Get,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "supers/accounts",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                APPID = ZennoLixCareConstantsV1.APP_ID,
                AuthToken = superToken

            }, null, null);
        }
    }
}
