/*
 * Turns arbitrary objects into JSON text by reflection, with an optional indented debug layout.
 * Serialize chooses dictionary, enumerable or single-value handling. SerializeSomething is the
 * central dispatcher that every nested value comes back to: it sends primitives to the small
 * Serialize helpers and containers to SerializeDictionary, SerializeEnumerable or SerializeObject.
 * Those call back into it with one less recursion level and one more indent. Strings pass through
 * Escape, and Unescape reverses the common escapes. Object members are filtered by attributes, by
 * a leading underscore and by the device's disabled collection types, and every object gains a
 * trailing type-name key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.InsightsCore
{
	internal static class TinyJson
	{
		/// <summary>
		/// Converts an object and its properties and values to a JSON string.
		/// </summary>
		/// <param name="obj">Object to convert to JSON.</param>
		/// <param name="maxRecursion">Maximum recursion level to perform. This is to prevent cyclical references.</param>
		/// <returns>A JSON representation of the object.</returns>
		public static string Serialize(object obj, uint maxRecursion = 0, JsonDebug debug = JsonDebug.Disabled)
		{
			// A maxRecursion of 0 means no practical limit. Otherwise each nested container costs
			// one level. For example, with 1 the top object's primitive members still serialize,
			// but a nested object member becomes the fixed marker text.
			uint recursionLevel = maxRecursion == 0 ? uint.MaxValue : maxRecursion;

			if (obj == null)
			{
				// A null at the top level yields an empty string, while a nested null is written
				// as null by SerializeSomething.
				return "";
			}

			if (obj is IDictionary)
			{
				return SerializeDictionary(obj as IDictionary, recursionLevel, 0, debug);
			}
			if (obj is IEnumerable)
			{
				return SerializeEnumerable(obj as IEnumerable, recursionLevel, 0, debug);
			}
			return SerializeSomething(obj, recursionLevel, 0, debug);
		}

		private static string Stylize(string str, int indent, JsonDebug debug, string preStyle = "", string postStyle = "")
		{
			// With debugging disabled, indent and both styles are ignored and the text is returned
			// unchanged.
			if (debug == JsonDebug.Disabled)
			{
				return str;
			}

			// Each indent level adds four spaces, so indent 2 gives eight leading spaces between
			// preStyle and the text.
			return preStyle + new string(' ', indent * 4) + str + postStyle;
		}

		private static string BuildKeyValue(string key, string value)
		{
			// Lowercases only the first character, so "UserName" becomes "userName". An empty key
			// would throw here, which is one reason SerializeDictionary skips empty keys. The key
			// is not escaped in this method.
			if (char.IsUpper(key[0]))
			{
				key = char.ToLower(key[0]) + key.Substring(1);
			}

			return "\"" + key + "\": " + value;
		}

		private static string SerializeSomething(
			object value,
			uint recursionLevel = uint.MaxValue,
			int indent = 0,
			JsonDebug debug = JsonDebug.Disabled
		)
		{
			if (value == null)
			{
				return "null";
			}

			// String must be tested before IEnumerable, because a string is also an enumerable of
			// chars and would otherwise become an array.
			if (value is string)
			{
				return SerializeString(value as string);
			}
			if (value is Type)
			{
				return "\"" + (value as Type).Name + "\"";
			}
			if (value is Assembly)
			{
				return "\"" + (value as Assembly).FullName + "\"";
			}
			if (value is Module)
			{
				return "\"" + (value as Module).Name + "\"";
			}
			if (value is MethodBase)
			{
				return "\"" + (value as MethodBase).Name + "\"";
			}
			if (value is DateTime)
			{
				return "\"" + value + "\"";
			}
			// Tested ahead of the IEnumerable branch, so a byte array becomes one base64 string
			// instead of an array of numbers.
			if (value is byte[])
			{
				return "\"" + Convert.ToBase64String(value as byte[]) + "\"";
			}
			if (value is Enum)
			{
				return "\"" + SerializeEnum(value as Enum) + "\"";
			}
			if (value is char)
			{
				return SerializeString((char)value);
			}
			if (value is bool)
			{
				return SerializeBool((bool)value);
			}
			// Numeric types not listed here, such as Int16 or Decimal, match none of these tests
			// and fall through to SerializeObject.
			if (value is Int32)
			{
				return SerializeNumber((Int32)value);
			}
			if (value is Int64)
			{
				return SerializeNumber((Int64)value);
			}
			if (value is UInt32)
			{
				return SerializeNumber((UInt32)value);
			}
			if (value is UInt64)
			{
				return SerializeNumber((UInt64)value);
			}
			if (value is Single)
			{
				return SerializeNumber((Single)value);
			}
			if (value is Double)
			{
				return SerializeNumber((Double)value);
			}

			// IDictionary is checked before IEnumerable because every dictionary is also
			// enumerable and would otherwise lose its keys.
			if (value is IDictionary)
			{
				return SerializeDictionary(value as IDictionary, recursionLevel, indent, debug);
			}
			if (value is IEnumerable)
			{
				return SerializeEnumerable(value as IEnumerable, recursionLevel, indent, debug);
			}

			return SerializeObject(value, recursionLevel, indent, debug);
		}

		private static IEnumerable<PropertyInfo> GetProperties(object obj)
		{
			Type objType = obj.GetType();
			// Only public instance properties are considered; static and non-public ones never
			// appear in the output.
			PropertyInfo[] properties = objType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
			IEnumerable<PropertyInfo> returnProperties = properties
				.Where((property) => property.CanRead)
				.Where((property) => !property.GetCustomAttributes(true).OfType<JsonIgnore>().Any())
				.Where((property) => !property.Name.StartsWith("_"));

			// When any collection type is disabled, a member is kept only if none of its
			// JsonFieldType attributes overlaps the disabled flags. A member with no such
			// attribute passes, since All over an empty sequence is true.
			if (Device.DisabledCollectionTypes != Insights.CollectionTypes.None)
			{
				List<PropertyInfo> newProperties = new List<PropertyInfo>();
				foreach (PropertyInfo property in returnProperties)
				{
					IEnumerable<JsonFieldType> all = property.GetCustomAttributes(true).OfType<JsonFieldType>();
					if (all.All(attr => (attr.IgnoredType & Device.DisabledCollectionTypes) == 0))
						newProperties.Add(property);
				}

				return newProperties;
			}

			return returnProperties;
		}

		private static IEnumerable<FieldInfo> GetFields(object obj)
		{
			Type objType = obj.GetType();
			FieldInfo[] fields = objType.GetFields(BindingFlags.Public | BindingFlags.Instance);
			IEnumerable<FieldInfo> returnFields = fields
				.Where((field) => field.IsPublic)
				.Where((field) => !field.GetCustomAttributes(true).OfType<JsonIgnore>().Any())
				.Where((field) => !field.Name.StartsWith("_"));

			if (Device.DisabledCollectionTypes != Insights.CollectionTypes.None)
			{
				List<FieldInfo> newFields = new List<FieldInfo>();
				foreach (FieldInfo field in returnFields)
				{
					IEnumerable<JsonFieldType> all = field.GetCustomAttributes(true).OfType<JsonFieldType>();
					if (all.All(attr => (attr.IgnoredType & Device.DisabledCollectionTypes) == 0))
						newFields.Add(field);
				}

				return newFields;
			}

			return returnFields;
		}

		private static string SerializeObject(
			object obj,
			uint recursionLevel = uint.MaxValue,
			int indent = 0,
			JsonDebug debug = JsonDebug.Disabled
		)
		{
			if (obj == null)
			{
				return "null";
			}
			// Each nested call receives recursionLevel - 1, and the check at 0 returns first, so
			// the unsigned value never wraps below zero.
			if (recursionLevel < 1)
			{
				return "X-Xamarin-MaxRecursionLevelReached";
			}

			string result = Stylize("{", 0, debug, "", "\n");
			bool first = true;

			// Properties
			var properties = GetProperties(obj);
			foreach (PropertyInfo prop in properties)
			{
				// A getter or nested serialization that throws skips only that member. Because
				// first is cleared only after success, separators stay correct.
				try
				{
					string name = prop.Name;
					object objVal = prop.GetValue(obj, null);
					string value = SerializeSomething(objVal, recursionLevel - 1, indent + 1, debug);

					if (!first)
					{
						result += debug == JsonDebug.Disabled ? ",\n" : ",";
					}

					result += Stylize(BuildKeyValue(name, value), indent + 1, debug, "", "");

					first = false;
				}
				catch { }
			}

			// Fields
			var fields = GetFields(obj);
			foreach (FieldInfo field in fields.Where(
				(FieldInfo f) => !f.GetCustomAttributes(true).OfType<JsonIgnore>().Any()
			))
			{
				try
				{
					string name = field.Name;
					object objVal = field.GetValue(obj);
					string value = SerializeSomething(objVal, recursionLevel - 1, indent + 1, debug);
					string kv = BuildKeyValue(name, value);

					if (!first)
					{
						result += debug == JsonDebug.Disabled ? ",\n" : ",";
					}

					result += Stylize(kv, indent + 1, debug, "", "");

					first = false;
				}
				catch { }
			}

			// Adds the separator before the type entry only when at least one member was written,
			// so an object with no members is just the type entry.
			if (!first)
			{
				result += debug == JsonDebug.Disabled ? ",\n" : ",";
			}

			// Backup with type
			string typeStringifiedValue = SerializeSomething(
				obj.GetType().FullName,
				uint.MaxValue,
				0,
				JsonDebug.Disabled
			);

			// BuildKeyValue lowercases the key to "getType". Its value is the type's full name as
			// a JSON string, always serialized without debug styling.
			result += Stylize(BuildKeyValue("GetType", typeStringifiedValue), indent + 1, debug, "", "");
			result += Stylize("}", indent, debug, "\n", "");

			return result;
		}

		/// <summary>
		/// Escapes the specified string to remove any characters that may conflict with the JSON standard.
		/// </summary>
		/// <param name="str">The string to escape.</param>
		/// <returns>An escaped version of the string.</returns>
		public static string Escape(string str)
		{
			// Reads each character once and escapes only quote, backslash and control characters.
			// Everything else, including non-ASCII text, is copied unchanged.
			int i = 0;

			var stringBuilder = new System.Text.StringBuilder(str.Length);

			while (i < str.Length)
			{
				char c = str[i++];

				switch (c)
				{
					case '\n':
						stringBuilder.Append("\\n");
						break;

					case '\r':
						stringBuilder.Append("\\r");
						break;

					case '\"':
						stringBuilder.Append("\\\"");
						break;

					case '\b':
						stringBuilder.Append("\\b");
						break;

					case '\f':
						stringBuilder.Append("\\f");
						break;

					case '\t':
						stringBuilder.Append("\\t");
						break;

					case '\\':
						stringBuilder.Append("\\\\");
						break;

					default:
						if (c < ' ')
							stringBuilder.Append("\\u" + ((int)c).ToString("x4"));
						else
							stringBuilder.Append(c);
						break;
				}
			}

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Unescapes the specified string to remove any characters that may conflict with the JSON standard.
		/// </summary>
		/// <param name="str">The string to unescape.</param>
		/// <returns>An unescaped version of the string.</returns>
		public static string Unescape(string str)
		{
			int i = 0;

			var stringBuilder = new System.Text.StringBuilder(str.Length);

			while (i < str.Length)
			{
				// A last unpaired character is copied as is, even a trailing backslash, because
				// there is nothing after it to pair with.
				if (i == str.Length - 1)
				{
					stringBuilder.Append(str[i]);
					break;
				}

				char c = str[i];
				char c2 = str[i + 1];
				i++;

				// Example: a, backslash, n, b becomes a, newline, b.
				if (c == '\\')
				{
					switch (c2)
					{
						case '\\':
							stringBuilder.Append("\\");
							break;
						case '\"':
							stringBuilder.Append("\"");
							break;
						case 'b':
							stringBuilder.Append("\b");
							break;
						case 'f':
							stringBuilder.Append("\f");
							break;
						case 'n':
							stringBuilder.Append("\n");
							break;
						case 'r':
							stringBuilder.Append("\r");
							break;
						case 's':
							break;
						case 't':
							stringBuilder.Append("\t");
							break;
					}

					// This second increment skips the escape letter, so each backslash pair
					// consumes two characters.
					i++;
				}
				else
				{
					stringBuilder.Append(c);
				}
			}

			return stringBuilder.ToString();
		}

		private static string SerializeString(char str)
		{
			return "\"" + Escape(str.ToString()) + "\"";
		}

		private static string SerializeString(string str)
		{
			return "\"" + Escape(str) + "\"";
		}

		private static string SerializeNumber(Single number)
		{
			return number.ToString("G", CultureInfo.InvariantCulture);
		}

		private static string SerializeNumber(Double number)
		{
			return number.ToString("G", CultureInfo.InvariantCulture);
		}

		private static string SerializeNumber(Int32 number)
		{
			// A Double holds every Int32 and UInt32 exactly, and the ten or fewer digits fit
			// within G's precision, so the output is plain digits.
			return ((Double)number).ToString("G", CultureInfo.InvariantCulture);
		}

		private static string SerializeNumber(UInt32 number)
		{
			return ((Double)number).ToString("G", CultureInfo.InvariantCulture);
		}

		private static string SerializeNumber(Int64 number)
		{
			// Longs use integer formatting, because a Double could not hold large values exactly.
			return number.ToString(CultureInfo.InvariantCulture);
		}

		private static string SerializeNumber(UInt64 number)
		{
			return number.ToString(CultureInfo.InvariantCulture);
		}

		private static string SerializeBool(bool value)
		{
			return value ? "true" : "false";
		}

		private static string SerializeEnum(Enum value)
		{
			return value.ToString();
		}

		private static string SerializeEnumerable(
			IEnumerable enumerator,
			uint recursionLevel = uint.MaxValue,
			int indent = 0,
			JsonDebug debug = JsonDebug.Disabled
		)
		{
			if (recursionLevel < 1)
			{
				return "X-Xamarin-MaxRecursionLevelReached";
			}

			string result = Stylize("[", 0, debug, "", "\n");
			bool first = true;
			// Counts items already written, to cap very long or endless sequences.
			int emergencyButton = 0;

			foreach (object item in enumerator)
			{
				// The test runs before each item, so at most 513 items are written. If more
				// remain, a quoted notice string takes their place and the loop stops.
				if (emergencyButton > 512)
				{
					result += Stylize("\"Max enumerator reached\"", indent + 1, debug, "", "");
					break;
				}

				if (!first)
				{
					result += debug == JsonDebug.Disabled ? ",\n" : ",";
				}

				result += Stylize(SerializeSomething(item, recursionLevel - 1, indent + 1, debug), indent + 1, debug, "", "");
				first = false;
				emergencyButton++;
			}

			result += Stylize("]", indent, debug, "\n", "");

			return result;
		}

		private static string SerializeDictionary(
			IDictionary dictionary,
			uint recursionLevel = uint.MaxValue,
			int indent = 0,
			JsonDebug debug = JsonDebug.Disabled
		)
		{
			if (recursionLevel < 1)
			{
				return "X-Xamarin-MaxRecursionLevelReached";
			}

			string result = Stylize("{", 0, debug, "", "\n");
			bool first = true;

			foreach (DictionaryEntry entry in dictionary)
			{
				string key = entry.Key.ToString();
				// Keys come from ToString. Empty ones are skipped, and keys differing only in
				// their first letter's case, like "Name" and "name", produce the same JSON key.
				if (string.IsNullOrEmpty(key))
				{
					continue;
				}

				if (!first)
				{
					result += debug == JsonDebug.Disabled ? ",\n" : ",";
				}

				string fieldValue = SerializeSomething(entry.Value, recursionLevel - 1, indent + 1, debug);
				// The key is escaped before BuildKeyValue lowercases its first character.
				result += Stylize(BuildKeyValue(Escape(key), fieldValue), indent + 1, debug, "", "");

				first = false;
			}

			result += Stylize("}", indent, debug, "\n", "");

			return result;
		}
	}
}
