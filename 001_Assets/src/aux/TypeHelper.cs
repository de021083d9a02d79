/*
 * Reads and writes settings members by reflection. GetFields lists public, read-write, non-indexed
 * instance properties followed by public instance fields, and Serializable drops members marked
 * not to be saved. GetPlayerPrefKey gives each member's stored key, and the get and set helpers
 * treat properties and fields alike. ToJson serialises through LitJson.
 */
using System;
using System.Linq;
using System.Reflection;
using settings;

namespace aux
{
	/// <summary>
	/// Reflection over settings objects (their public read-write properties and fields, kept in PlayerPrefs) and JSON.
	/// </summary>
	public static partial class TypeHelper
	{
		public static MemberInfo[] GetFields(Type type)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
			return type.GetProperties(flags).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
				.Concat(type.GetFields(flags).Cast<MemberInfo>()).ToArray();
		}

		public static bool Serializable(MemberInfo member)
		{
			return !member.IsDefined(typeof(NonSerializedPropertyAttribute), true) && !member.IsDefined(typeof(NonSerializedAttribute), true);
		}

		public static string GetPlayerPrefKey(MemberInfo member)
		{
			var key = (PlayerPerfsKeyAttribute)Attribute.GetCustomAttribute(member, typeof(PlayerPerfsKeyAttribute));
			// Without the attribute, the member's own name is the key, so renaming such a member
			// leaves values stored under the old name unread.
			return key != null ? key.Key : member.Name;
		}

		public static Type GetFieldType(MemberInfo member)
		{
			var property = member as PropertyInfo;
			// Anything that is not a property is cast as a field, so only members coming from
			// GetFields belong here.
			return property != null ? property.PropertyType : ((FieldInfo)member).FieldType;
		}

		public static object GetFieldValue(MemberInfo member, object instance)
		{
			var property = member as PropertyInfo;
			return property != null ? property.GetValue(instance, null) : ((FieldInfo)member).GetValue(instance);
		}

		/// <summary>Sets the member, converting the value to its type (an enum from its number).</summary>
		public static void SetFieldValue(MemberInfo member, object instance, object value)
		{
			var type = GetFieldType(member);
			// Example: a stored long 2 for an enum member becomes the enum value 2, and a stored
			// string for a float member goes through Convert.ChangeType. Null is set unchanged.
			if (value != null && !type.IsInstanceOfType(value))
				value = type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
			var property = member as PropertyInfo;
			if (property != null)
				property.SetValue(instance, value, null);
			else
				((FieldInfo)member).SetValue(instance, value);
		}

		public static string ToJson(object value)
		{
			return LitJson.JsonMapper.ToJson(value);
		}
	}
}
