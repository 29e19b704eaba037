/*
 * Fixed values for the version 1 care service clients. The server address is read from the
 * environment on every access, so changing the setting affects later requests.
 */
using System;

namespace ZennoLix.Weblib.ZennoLixCare.v1
{
    public static class ZennoLixCareConstantsV1
    {
        public static Uri IADEACARE_API_SERVER
        {
            get { return ZennoLixCareConstants.IADEACARE_API_SERVER; }
        }

        public static readonly string IADEACARE_APPLICATION_ID = "zennolix-signage-manager";
        public static readonly string IADEACARE_APPLICATION_SITEKEY = "signage-manager-site-key";
        public static readonly string APP_ID = "ZennoLix.Weblib";
        public static readonly string CONTENT_TYPE_JSON = "application/json";
        public static readonly string BASE_URL = "/v1/";
        /// <summary>
        /// Seconds.
        /// </summary>
        public static readonly int URI_DEFAULT_TIMEOUT = 30;
    }
}
