/*
 * Performs the same license lookup as the assignee adapter, but keyed by account. Send takes a
 * list of owner records, each holding an accountID, copies it to an array, and posts it as
 * ownerList to licenseKeys/owner with a user token. Each response entry pairs an owner with a
 * category-keyed map of combined license results. There are no convenience accessors here, so
 * callers index licenses directly with the LicenseV1Constants category keys.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class GetLicenseByOwnerV1Adapter : SAWebServiceAdapter<System.DBNull, GetLicenseByOwnerV1Adapter.GetLicenseByOwnerV1Response>
    {
        public class GetLicenseByOwnerV1Response : ZennoLixCareResponse<List<GetLicenseByOwnerV1Adapter.GetLicenseByOwnerV1RxData>> { }
        /// <summary>
        /// Only Send builds this type, from the caller's List.
        /// </summary>
        internal class GetLicenseByOwnerV1TxData
        {
            public LicenseOwnerInfoV1[] ownerList;
        }

        public class GetLicenseByOwnerV1RxData
        {
            public LicenseOwnerInfoV1 owner;

            /// <summary>
            /// This map can be null or lack a category. Read it with a null check followed by
            /// TryGetValue, as the assignee result's properties do.
            /// </summary>
            public Dictionary<string,LicenseCategoryCombinationResultV1> licenses { get; set; }
        }

        public static SAWebServiceAdapter<System.DBNull, GetLicenseByOwnerV1Response>.SAWSResponse Send(List<LicenseOwnerInfoV1> ownerList, string userToken)
        {
            // An empty list is accepted and serialized as []. Only null is refused.
            if (ownerList == null)
            {
                throw new ArgumentNullException("ownerList");
            }

            if (string.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            // The copy to an array fixes the list contents as they are at this moment.
            GetLicenseByOwnerV1TxData txdata = new GetLicenseByOwnerV1TxData
            {
                ownerList = ownerList.ToArray()
            };

            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "licenseKeys/owner",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
