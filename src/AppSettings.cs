using MELDADEX.APP.DB;

namespace MELDADEX.APP.Core.Shared
{

	/// <summary>
	/// application-wide settings.
	/// </summary>
	public static class AppSettings
	{
		/// <summary>
		/// the application's database; the caller sets it at start.
		/// </summary>
		public static SqlDatabase Database { get; set; }
	}
}
