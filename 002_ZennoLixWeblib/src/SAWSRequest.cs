/*
 * Holds the settings for one web service request, with defaults set by the constructor. SAWSCookie
 * is one key/value pair sent with it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ZennoLix.Weblib
{
	internal class SAWSCookie
	{
		internal string Key { get; set; }
		internal string Value { get; set; }

		internal SAWSCookie(string key, string value)
		{
			this.Key = key;
			this.Value = value;
		}
	}

	public class SAWSRequest
	{
		internal string        Host { get; set; }
		internal ushort        Port { get; set; }
		internal HttpMethod Method { get; set; }
		internal string   RequestUri { get; set; }
		internal string    QueryString { get; set; }
		internal string   PayloadMediaType { get; set; }
		internal IList<string> AcceptMediaType { get; set; }
		internal TimeSpan?    WaitTimeout { get; set; }
		internal SAWSCookie[] Cookie { get; set; }
		internal object      AdditionalData { get; set; }
		internal string Protocol { get; set; }
		internal string AuthToken { get; set; }
		internal string APPID { get; set; }

		/// <summary>
		/// Defaults are a GET over http on port 80, with a form-encoded payload, and both form and
		/// JSON accepted. WaitTimeout, AuthToken and APPID stay null until set.
		/// </summary>
		internal SAWSRequest()
		{
			this.Host             = null;
			this.Port             = 80;
			this.Method           = HttpMethod.Get;
			this.RequestUri       = null;
			this.QueryString      = null;
			this.PayloadMediaType = "application/x-www-form-urlencoded";
			this.AcceptMediaType  = new List<string>();
			this.Cookie           = null;
			this.AdditionalData   = null;

			this.AcceptMediaType.Add("application/x-www-form-urlencoded");
			this.AcceptMediaType.Add("application/json");

			//new code for WebService
            this.Protocol = "http"; //default
            this.AuthToken = null;
            this.APPID = null;
		}
	}
}
