namespace MELDADEX.APP.DB
{
	/// <summary>
	/// base object for data commands.
	/// </summary>
	public class doBase
	{
		/// <summary>
		/// serialization guard.
		/// </summary>
		protected object lockobj = new object();

		/// <summary>
		/// releasing commands.
		/// </summary>
		public virtual void Release()
		{
			/* skip */
		}

		/// <summary>
		/// if true then doAdapter can cached on the fly.
		/// </summary>
		public virtual bool Cacheable
		{
			// Defaults to false; derived commands opt in by overriding.
			get { return false; }
		}
	}
}
