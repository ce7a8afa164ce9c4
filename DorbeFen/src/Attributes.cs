using System;
using System.Linq;
using System.Reflection;

namespace DorbeFen {

	internal static class Attributes {

		/// <summary>
		/// Gets an attribute of the given <paramref name="item"/>.
		/// </summary>
		/// <typeparam name="T">Attribute to get for the object.</typeparam>
		/// <param name="item">Object to get the attribute from.</param>
		/// <returns>Returns the found attribute.</returns>
		public static T GetEnumAttribute<T>(this object item) where T : Attribute {
			// The attribute is required here; a missing attribute throws with the value and type
			// in the message.
			return TryGetEnumAttribute(item, out T result)
					? result
					: throw new InvalidOperationException($"Failed to get attribute {typeof(T)} from {item}");
		}

		/// <summary>
		/// Tries to get an attribute from <paramref name="object"/>.
		/// </summary>
		/// <typeparam name="T">Attribute to get from the object.</typeparam>
		/// <param name="object">Object to try to get the attribute from.</param>
		/// <param name="result">Returns the attribute or default if it wasn't found.</param>
		/// <returns>Returns true if the attribute was found, false otherwise.</returns>
		private static bool TryGetEnumAttribute<T>(this object @object, out T result)
				where T : Attribute {
			Type enumType = @object.GetType();
			// ToString gives the enum member name. A combined flags value or an undefined number
			// has no member, so First throws. Only members declared on the type itself are used.
			MemberInfo memInfo = enumType.GetMember(@object.ToString()).First(x => x.DeclaringType == enumType);
			// Inherited attributes are not searched, and with several matches the first one
			// returned is used.
			object[] attributes = memInfo.GetCustomAttributes(typeof(T), false);
			if (attributes != null && attributes.Length > 0) {
				result = (T)attributes[0];
				return true;
			} else { 
				result = default;
				return false;
			}
		}
		
		
	}

}
