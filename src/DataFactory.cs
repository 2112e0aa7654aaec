using System;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// registration for cached object factory.
	/// </summary>
	public static class DataFactory
	{
		/// <summary>
		/// register.
		/// </summary>
		public static doBase GetObject(Type type)
		{
			// Yields null when the type does not derive from doBase. The type needs a public
			// parameterless constructor.
			return Activator.CreateInstance(type) as doBase;
		}
	}
}
