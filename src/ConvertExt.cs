using System;

namespace MELDADEX.APP.Common
{

	/// <summary>
	/// conversion helpers.
	/// </summary>
	public static class ConvertExt
	{
		/// <summary>
		/// enum stored as its name or its number back into the enum; a value that names no member
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public static object ObjectToEnum(object value, Type type)
		{
			if (type == null) throw new ArgumentNullException("type");
			if (value == null || value is DBNull) throw new ArgumentNullException("value");

			object result;
			string name = value as string;
			if (name != null)
			{
				if (!Enum.TryParse(type, name.Trim(), true, out result))
					throw new ArgumentOutOfRangeException("value", value, null);
			}
			else
			{
				try
				{
					result = Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
				}
				catch (OverflowException)
				{
					throw new ArgumentOutOfRangeException("value", value, null);
				}
			}

			if (!Enum.IsDefined(type, result))
				throw new ArgumentOutOfRangeException("value", value, null);

			return result;
		}

		/// <summary>
		/// enum stored as its name or its number back into T.
		/// </summary>
		public static T ObjectToEnum<T>(object value) where T : struct
		{
			return (T)ObjectToEnum(value, typeof(T));
		}

		/// <summary>
		/// as ObjectToEnum, with defval for a null value.
		/// </summary>
		public static T ObjectToEnum<T>(object value, T defval) where T : struct
		{
			if (value == null || value is DBNull) return defval;
			return ObjectToEnum<T>(value);
		}

		/// <summary>
		/// enum to its underlying number (for a parameter); other values stay as they are.
		/// </summary>
		public static object EnumToObject(this object value)
		{
			Enum e = value as Enum;
			if (e == null) return value;
			return Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()));
		}
	}
}
