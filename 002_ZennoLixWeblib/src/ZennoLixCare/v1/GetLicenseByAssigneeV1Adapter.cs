/*
 * Queries license state for a set of virtual devices. Send copies the caller's assignee list into
 * an array and posts it as assigneeList to licenseKeys/assignee with a user token. The response is
 * typed as a list whose entries each pair an assignee with a map from license category to combined
 * result. Two convenience properties pick out the cloud update and care categories using the keys
 * in LicenseV1Constants, and each returns null instead of throwing when the map or the key is
 * missing.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public class GetLicenseByAssigneeV1Adapter : SAWebServiceAdapter <System.DBNull, GetLicenseByAssigneeV1Adapter.GetLicenseByAssigneeV1Response>
    {
        public class GetLicenseByAssigneeV1Response : ZennoLixCareResponse<List<GetLicenseByAssigneeV1Adapter.GetLicenseByAssigneeV1RxData>> { }
        /// <summary>
        /// Only Send builds this type. Callers pass a List and never see the array form.
        /// </summary>
        internal class GetLicenseByAssigneeV1TxData
        {
            public LicenseAssigneeInfoV1[] assigneeList;
        }

        public class GetLicenseByAssigneeV1RxData
        {
            public LicenseAssigneeInfoV1 assignee;

            /// <summary>
            /// Keyed by license category strings such as
            /// LicenseV1Constants.LicenseCategory_cloudUpdate. It can be null, and both properties
            /// below allow for that.
            /// </summary>
            public Dictionary<string,LicenseCategoryCombinationResultV1> licenses { get;set; }

            public LicenseCategoryCombinationResultV1 CloudLicenseCombinationResult
            {
                get
                {
                    LicenseCategoryCombinationResultV1 result;
                    // The null check comes first because calling TryGetValue on a null dictionary
                    // would throw. A missing key yields null. For example, a map holding only the
                    // care category gives null here and a value from the property below.
                    if(licenses != null && licenses.TryGetValue(LicenseV1Constants.LicenseCategory_cloudUpdate, out result))
                    {
                        return result;
                    }
                    return null;
                }
            }

            /// <summary>
            /// This follows the same null rules as CloudLicenseCombinationResult, but for the
            /// ZennoLixCare category key.
            /// </summary>
            public LicenseCategoryCombinationResultV1 ZennoLixCareLicenseCombinationResult
            {
                get
                {
                    LicenseCategoryCombinationResultV1 result;
                    if (licenses != null && licenses.TryGetValue(LicenseV1Constants.LicenseCategory_iCare, out result))
                    {
                        return result;
                    }
                    return null;
                }
            }
        }

        public static SAWebServiceAdapter<System.DBNull, GetLicenseByAssigneeV1Response>.SAWSResponse Send(List<LicenseAssigneeInfoV1> assigneeList, string userToken)
        {
            // Only null is rejected. An empty list passes and is sent as an empty JSON array.
            if (assigneeList == null)
            {
                throw new ArgumentNullException("assigneeList");
            }

            if (string.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }

            // ToArray copies the list, so changes the caller makes to it afterwards do not affect
            // this body.
            GetLicenseByAssigneeV1TxData txdata = new GetLicenseByAssigneeV1TxData
            {
                assigneeList = assigneeList.ToArray()
            };

            // The assignee list travels in the POST body rather than the URI, and the user token
            // authorizes the call.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "licenseKeys/assignee",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
