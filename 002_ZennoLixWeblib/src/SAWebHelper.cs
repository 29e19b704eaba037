/*
 * Shared helpers for the web library: JSON conversion with fixed settings, exception text for
 * logs, a network check, and string shaping for requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Security.Cryptography;

namespace ZennoLix.Weblib
{
	public static class SAWebHelper
	{
		/// <summary>
		/// For a GUID in the standard hyphenated form, returns the final 12-hex-digit group.
		/// </summary>
		public static string GetMac(Guid playerID)
		{
			string text = playerID.ToString();
			int lastIndexOf = text.LastIndexOf("-");
			return text.Substring(lastIndexOf+1);
		}

		public static T DeserializeFromJson<T>(string text)
		{
			return JsonConvert.DeserializeObject<T>(text,
				new JsonSerializerSettings()
				{
					MissingMemberHandling = MissingMemberHandling.Ignore,
					NullValueHandling = NullValueHandling.Include,
					ObjectCreationHandling = ObjectCreationHandling.Auto,
					TypeNameHandling = TypeNameHandling.None,
					Error = (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) => //--> Callback when error.
					{
						// Marking errors handled skips members that fail to convert instead of
						// throwing, so the result may be partial or default.
						args.ErrorContext.Handled = true;//skip error
					},
				});
		}

		public static string SerializeAsJson(object data, bool indented = true)
		{
			// TypeNameHandling.Auto writes a $type entry only where the runtime type differs from
			// the declared type. Null properties are left out, and a reference loop throws.
			return JsonConvert.SerializeObject(data,
				indented ? Formatting.Indented : Formatting.None,
				new JsonSerializerSettings()
				{
					ReferenceLoopHandling = ReferenceLoopHandling.Error,
					NullValueHandling = NullValueHandling.Ignore,
					TypeNameHandling = TypeNameHandling.Auto,
				});
		}

		[DebuggerStepThrough]
		public static string GetExceptionMessages(Exception exception)
		{
			try
			{
				if (null == exception) return "N/A";

				Exception ex = exception;

				StringBuilder sb = new StringBuilder();
				// An aggregate is shown as each inner exception's full text, one block each, with
				// no stack trace of its own.
				if (ex is AggregateException)
				{
					AggregateException ae = ex as AggregateException;
					if (ae.InnerExceptions != null)
					{
						// The inner exceptions are joined once, one block each.
						sb.AppendLine(string.Join("\r\n==\r\n", ae.InnerExceptions.Select((ee) => GetExceptionMessages(ee))));
						return sb.ToString();
					}
					else if (ae.InnerException != null)
					{
						ex = ae.InnerException;
					}
				}
				// Walks the inner chain, writing message, type, source and failing method, then
				// adds the outer exception's stack trace.
				while (ex != null)
				{
					sb.AppendLine(ex.Message + " (" + (ex.GetType().FullName ?? "N/A") + ", " + ((ex.Source ?? "N/A") + ", " + ((ex.TargetSite != null ? ex.TargetSite.Name : null) ?? "N/A")) + ")");
					ex = ex.InnerException;
				}
				sb.AppendLine("Stack Trace:");
				sb.AppendLine(exception.StackTrace);
				return sb.ToString();
			}
			catch
			{
				// Formatting must never throw, so any failure yields "N/A".
				return "N/A";
			}
		}

		public static bool IsNetworkAvailable()
		{
			return NetworkInterface.GetIsNetworkAvailable();
		}

		internal static string GetSubString(this string text, int length = 200)
		{
			// A 250-character text with the default length gives its first 200 characters plus "
			// ...".
			return text == null ? "(null)" : text.Length <= length ? text : text.Substring(0, length) + " ...";
		}

		internal static string GetQueryString(IEnumerable<KeyValuePair<string, string>> parameters)
		{
			if (parameters == null)
			{
				return String.Empty;
			}

			// Pairs are joined as key=value with "&" and are inserted as given, without URL
			// encoding.
			return String.Join("&", parameters.Select((kvp) => String.Format("{0}={1}", kvp.Key, kvp.Value)).ToArray());
		}
	}
}
