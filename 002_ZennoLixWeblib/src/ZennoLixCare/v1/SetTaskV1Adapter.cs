/*
 * Creates a task for a paired virtual device. Send validates the device ID, the paired ID and the
 * user token, then turns the TaskActionID enum into the server's action string through
 * TaskHelper.TaskAction. It posts the task settings to virtualDevices/{deviceID}/{pairedID}/tasks.
 * Optional arguments fall back to null or zero and are sent that way. The response describes the
 * created task, with its IDs, retry and expiry settings, a ticket and a nested status record.
 */
using ZennoLix.Weblib.ZennoLixCare;
using System;
using System.Net.Http;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    internal class SetTaskV1Adapter : SAWebServiceAdapter <System.DBNull, SetTaskV1Adapter.SetTaskV1Response>
    {
        internal class SetTaskV1Response : ZennoLixCareResponse<SetTaskV1RxData> { }
        internal class SetTaskV1TxData
        {
            public string taskActionID;
            public string[] preConditionList;
            /// <summary>
            /// Zero by default. retryTimes and retryTimeout are sent as given, with no range
            /// checks.
            /// </summary>
            public uint retryTimes;
            public uint retryTimeout;
            /// <summary>
            /// Serialized as a plain unsigned number, with 0 when the caller gives none.
            /// </summary>
            public uint expiredStartTimestamp;
            /// <summary>
            /// Newtonsoft serializes this by the object's runtime type, so each task can pass its
            /// own shape, and null becomes a JSON null.
            /// </summary>
            public object resourceData;
        }

        /// <summary>
        /// The nested status block in the response. Timestamps are kept as strings, while the retry
        /// count and progress are unsigned numbers.
        /// </summary>
        internal class TaskStatusV1
        {
            public string currentStatus;
            public bool success;
            public string startTimestamp;
            public string finishedTimestamp;
            public uint retryTimes;
            public uint progress;
            public string errorMessage;
        }

        internal class SetTaskV1RxData
        {
            public string taskID;
            public string virtualDeviceID;
            public string virtualDevicePairedID;
            public DateTime issueDateTime;
            public uint retryTimes;
            public uint retryTimeout;
            public DateTime expiredStartDateTime;
            public string taskAction;//enum
            public string taskStatusCode;//enum
            public object taskResourceData;
            public string[] preConditionList;
            public string ticket;
            public TaskStatusV1 taskStatus;
        }

        /// <summary>
        /// The TaskActionID parameter is named taskID, but it selects the action to run, not an
        /// existing task.
        /// </summary>
        internal static SAWebServiceAdapter<System.DBNull, SetTaskV1Adapter.SetTaskV1Response>.SAWSResponse Send(string virtualDeviceID, string virtualDevicePairedID, string userToken, TaskActionID taskID, string[] preConditionList = null, uint retryTimes = 0, uint retryTimeout = 0, object resourceData = null, uint expiredStartTimestamp = 0)
        {
            if (string.IsNullOrEmpty(virtualDeviceID))
            {
                throw new ArgumentNullException("virtualDeviceID");
            }

            if (string.IsNullOrEmpty(virtualDevicePairedID))
            {
                throw new ArgumentNullException("virtualDevicePairedID");
            }

            if (string.IsNullOrEmpty(userToken))
            {
                throw new ArgumentNullException("userToken");
            }
            string enumStringToTaskAction = null;

            // A TaskActionID with no entry in TaskHelper.TaskAction throws NotImplementedException
            // before anything is sent, so every enum value used here needs a mapping there.
            if (TaskHelper.TaskAction.TryGetValue(taskID, out enumStringToTaskAction) == false)
            {
                throw new NotImplementedException("taskID");
            }
            // preConditionList keeps the caller's array reference. The body is serialized within
            // this call, so later changes by the caller do not alter what is sent.
            SetTaskV1TxData txdata = new SetTaskV1TxData
            {
                taskActionID = enumStringToTaskAction,
                preConditionList = preConditionList,
                retryTimes = retryTimes,
                retryTimeout = retryTimeout,
                expiredStartTimestamp = expiredStartTimestamp,
                resourceData = resourceData
            };


            // Both IDs are joined into the path without escaping. For example, device "d1" with
            // paired ID "p9" gives BASE_URL + "virtualDevices/d1/p9/tasks". The user token
            // authorizes the POST.
            return SendRequestAsync(new SAWSRequest
            {
                Protocol = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstantsV1.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                PayloadMediaType = ZennoLixCareConstantsV1.CONTENT_TYPE_JSON,
                RequestUri = ZennoLixCareConstantsV1.BASE_URL + "virtualDevices/" + virtualDeviceID + "/" + virtualDevicePairedID + "/tasks",
                WaitTimeout = new TimeSpan(0, 0, ZennoLixCareConstantsV1.URI_DEFAULT_TIMEOUT),
                AuthToken = userToken,
                APPID = ZennoLixCareConstantsV1.APP_ID

            }, null, Newtonsoft.Json.JsonConvert.SerializeObject(txdata));
        }
    }
}
