using System;

namespace MELDADEX.APP.Common
{

	/// <summary>
	/// describes an application module.
	/// </summary>
	public class ModuleDescriptor
	{
		private int m_Number;
		private string m_Title;
		private Version m_Version;

		/// <summary>
		/// create object.
		/// </summary>
		public ModuleDescriptor(int number, string title, Version version)
		{
			if (version == null) throw new ArgumentNullException("version");

			m_Number = number;
			m_Title = title;
			m_Version = version;
		}

		/// <summary>
		/// module number.
		/// </summary>
		public int Number
		{
			get { return m_Number; }
		}

		/// <summary>
		/// module title.
		/// </summary>
		public string Title
		{
			get { return m_Title; }
		}

		/// <summary>
		/// module version.
		/// </summary>
		public Version Version
		{
			get { return m_Version; }
		}
	}

	/// <summary>
	/// object numbers of 9 digits: a, module (2 digits), b (3 digits), role (3 digits),
	/// e.g. (1, 1, 100, 3) is 101100003.
	/// </summary>
	public static class ObjectNumber
	{
		/// <summary>
		/// create object number.
		/// </summary>
		public static int Create(int a, int module, int b, int role)
		{
			if (a < 0 || a > 20) throw new ArgumentOutOfRangeException("a");
			if (module < 0 || module > 99) throw new ArgumentOutOfRangeException("module");
			if (b < 0 || b > 999) throw new ArgumentOutOfRangeException("b");
			if (role < 0 || role > 999) throw new ArgumentOutOfRangeException("role");

			return a * 100000000 + module * 1000000 + b * 1000 + role;
		}
	}
}
