using System;
using System.Collections.Generic;
using System.Net.Http;

using Newtonsoft.Json;

using ZennoLix.Weblib;

namespace ZennoLix.Weblib.ZennoLixCare
{
    /// <summary>
    /// Set virtual device task
    /// </summary>
    internal class SetVirtualDeviceTaskAdapter : SAWebServiceAdapter<System.DBNull, SetVirtualDeviceTaskAdapter.SetVirtualDeviceTaskResponse>
    {
        /// <summary>
        /// Parsed reply of the task call; its data carries the ID the service assigns to the new
        /// task.
        /// </summary>
        internal class SetVirtualDeviceTaskResponse : ZennoLixCareResponse<TaskInfo> { }
        
        internal class TaskInfo 
        {
            /// <summary>
            /// The setter is private, so only JSON deserialization fills this value.
            /// </summary>
            [JsonProperty("taskID")]
            internal string taskID { get; private set; }
        }

        /// <param name="applicationToken">application JWT access token</param>
        /// <param name="virtualDeviceID">unique hardware identifier</param>
        /// <param name="action">watchdog action of the task</param>
        /// <param name="preConditionList">preconditiond of task</param>
        /// <param name="retryTimes">Maximum retry times when task failed</param>
        /// <param name="retryTimeout">Overall timeout for task in seconds</param>
        /// <param name="lastStartDateTime">date/time that task is registered, format "YYYY-MM-dd HH:mm:ss" (e.g. "2014-12-30 12:05:36"). Default is zero date"0000-00-00 00:00:00"</param>
        /// <param name="resourceData">information data belongs to the task (optional)</param>
        /// <param name="taskParams">additional key/value pairs for specific task; keys already present are not overwritten (optional)</param>
        /// <returns>SAWSResponse</returns>
        public static SAWSResponse SetVirtualDeviceTask(
            string applicationToken,
            string virtualDeviceID,
            TaskActionID action,
            string[] preConditionList = null,
            int retryTimes = 0,
            int retryTimeout = 0,
            string lastStartDateTime = "0000-00-00 00:00:00",
            string resourceData = null,
            IDictionary<string, object> taskParams = null)
        {
            if (string.IsNullOrEmpty(applicationToken))
            {
                throw new ArgumentNullException("applicationToken");
            }

            if (string.IsNullOrEmpty(virtualDeviceID))
            {
                throw new ArgumentNullException("virtualDeviceID");
            }

            string actionID; 
            // Only actions that have an entry in the TaskHelper table can be sent; any other enum
            // value throws before a request is built.
            if(!TaskHelper.TaskAction.TryGetValue(action, out actionID))
            {
                throw new NotImplementedException("actionID");
            }

            // Every standard field is always written, even when null or zero, so the service
            // receives explicit nulls for an absent precondition list or resource data.
            Dictionary<string, object> body = new Dictionary<string, object>()
            {
                {"actionID", actionID},

                {"preConditionList", preConditionList},

                // RetryTimes: Maximum retry times when task failed.
                {"retryTimes", retryTimes},

                // RetryTimeout: Overall timeout for task in seconds.
                {"retryTimeout", retryTimeout},

                // LastStartDateTime: date/time that task is registered, format "YYYY-MM-dd HH:mm:ss" (e.g. "2014-12-30 12:05:36")
                {"lastStartDateTime", lastStartDateTime},

                // ResourceData: information data belongs to the task
                {"resourceData", resourceData}
            };

            // Extra parameters can only add new keys. A taskParams entry named "retryTimes" or
            // "actionID" is ignored, so the typed arguments always win.
            if(taskParams != null)
            {
                foreach (var entry in taskParams)
                {
                    if(!body.ContainsKey(entry.Key))
                        body[entry.Key] = entry.Value;
                }
            }

            // The dictionary is serialized as one flat JSON object, with the taskParams entries
            // placed beside the standard fields.
            string payload = JsonConvert.SerializeObject(body);

            // The device ID is joined into the path without escaping, so it has to be valid inside
            // a URL segment. The wait is fixed at 30 seconds here rather than taken from a shared
            // constant.
            return SendRequestAsync(new SAWSRequest()
            {
                Protocol = ZennoLixCareConstants.IADEACARE_API_SERVER.Scheme,
                Host = ZennoLixCareConstants.IADEACARE_API_SERVER.Host,
                Port = Convert.ToUInt16(ZennoLixCareConstants.IADEACARE_API_SERVER.Port),
                Method = HttpMethod.Post,
                RequestUri = ZennoLixCareConstants.DEVICE_BASE_PATH + "virtualDevices/" + virtualDeviceID + "/tasks",
                WaitTimeout = new TimeSpan(0, 0, 30),
                AuthToken = applicationToken
            }, null, payload);
        }
    }
}
