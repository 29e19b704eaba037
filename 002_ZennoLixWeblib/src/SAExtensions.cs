/*
 * Extension helpers: a check that an HTTP status code is a success, and a readable type name built
 * from reflection. GetFullName and GetSpecifiedName call each other: each generic name consumes
 * its own type arguments from the end of a shared array, and each argument is named by a recursive
 * GetFullName call.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ZennoLix.Weblib
{
	internal static class SAExtensions
	{
		internal static bool IsSuccess(this HttpStatusCode statusCode)
		{
			// The 2xx range only: 204 gives true, while 199 and 300 give false.
			return ((int)statusCode) >= 200 && ((int)statusCode) < 300;
		}


		internal static string GetFullName(this Type type)
		{
			try
			{
				string fullName = "";
				if (type.IsGenericType)
				{
					Type[] genericParameters = type.GetGenericArguments();
					// GetGenericArguments lists the declaring type's parameters first, so the
					// nested type takes its arguments from the tail of the array and leaves the
					// rest for the declaring type.
					fullName = GetSpecifiedName(type.Name, ref genericParameters);
					if (type.DeclaringType != null)
					{
						// For Outer<T>.Inner<U>, the array is [T,U]; Inner`1 takes U, then Outer`1
						// takes the remaining T.
						fullName = (type.DeclaringType.ContainsGenericParameters ? GetSpecifiedName(type.DeclaringType.Name, ref genericParameters) : type.DeclaringType.Name) + "." + fullName;
					}
				}
				else
				{
					fullName = type.Name;
					if (type.DeclaringType != null)
					{
						fullName = type.DeclaringType.Name + "." + fullName;
					}
				}
				if (!String.IsNullOrEmpty(type.Namespace))
				{
					fullName = type.Namespace + "." + fullName;
				}
				return fullName;
			}
			catch
			{
				// Any reflection failure falls back to the runtime's own full name.
				return type.FullName;
			}
		}

		private static string GetSpecifiedName(string name, ref Type[] additionalGenericParameters)
		{
			int countOfGenericParameters = 0;
			var genericParametersMatch = Regex.Match(name, @"^(.*)`([0-9]+)$", RegexOptions.Compiled);
			if (genericParametersMatch.Success)
			{
				countOfGenericParameters = Convert.ToInt32(genericParametersMatch.Groups[2].Value);
				// For "Dictionary`2" with [string,int], this skips 0 and takes 2, giving
				// "Dictionary<System.String,System.Int32>", and the array becomes empty. A name
				// without a backtick returns unchanged and consumes nothing.
				var combinedName = genericParametersMatch.Groups[1].Value + "<" + String.Join(",", additionalGenericParameters.Skip(additionalGenericParameters.Length - countOfGenericParameters).Take(countOfGenericParameters).Select((item) => GetFullName(item)).ToArray()) + ">";
				additionalGenericParameters = additionalGenericParameters.Take(additionalGenericParameters.Length - countOfGenericParameters).ToArray();
				return combinedName;
			}
			return name;
		}
	}
}
