/*
 * Deep-copies object graphs by reflection. Clone starts Copy with an identity map, and Copy
 * records each new copy in it before filling it, so shared and cyclic references come out as one
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace MELDADEX.APP.Common
{

	/// <summary>
	/// object copy helpers.
	/// </summary>
	public static class ObjectEncoder
	{
		/// <summary>
		/// deep copy of a [Serializable] object graph; [NonSerialized] fields are left at their default.
		/// </summary>
		public static object Clone(object obj)
		{
			return Copy(obj, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
		}

		private static object Copy(object obj, Dictionary<object, object> copies)
		{
			if (obj == null) return null;

			Type type = obj.GetType();
			if (type.IsPrimitive || type.IsEnum || obj is string) return obj;

			object copy;
			if (copies.TryGetValue(obj, out copy)) return copy;

			if (!type.IsSerializable)
				throw new SerializationException("Type '" + type.FullName + "' is not marked as serializable.");

			Array array = obj as Array;
			if (array != null)
			{
				// After Array.Clone, arrays of primitives are complete; only one-dimensional
				// arrays of other element types get their items copied one by one.
				Array target = (Array)array.Clone();
				copies[obj] = target;
				if (array.Rank == 1 && !type.GetElementType().IsPrimitive)
				{
					for (int i = 0; i < array.Length; i++)
						target.SetValue(Copy(array.GetValue(i), copies), i);
				}
				return target;
			}

			// No constructor or field initializer runs, so skipped [NonSerialized] fields keep the
			// default of their type.
			copy = RuntimeHelpers.GetUninitializedObject(type);
			copies[obj] = copy;

			for (Type t = type; t != null; t = t.BaseType)
			{
				foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsNotSerialized) continue;
					field.SetValue(copy, Copy(field.GetValue(obj), copies));
				}
			}

			return copy;
		}
	}
}
