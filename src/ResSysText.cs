/*
 * Holds fixed message texts for system errors, and the DatabaseException that carries a database
 * rule message. The DataReader texts are format strings: {0} takes the column name, and the
 * enumeration text also takes the stored value as {1}.
 */
using System;

namespace MELDADEX.APP.Core
{

	/// <summary>
	/// system texts.
	/// </summary>
	public static class ResSysText
	{
		public const string ExceptionNullOrEmptyString = "The value cannot be null or an empty string.";
		public const string ExceptionMessageParameterMatchFailure = "The number of parameter values does not match the number of the stored procedure's parameters.";
		public const string ExceptionTableNameArrayEmpty = "The table name array cannot be empty.";
		public const string DataReaderInvalidColumn = "The column '{0}' is not in the result.";
		public const string DataReaderNullColumn = "The column '{0}' is NULL.";
		public const string DataReaderInvalidEnum = "The column '{0}' holds '{1}', which is not a value of its enumeration.";
	}

	/// <summary>
	/// database rule error.
	/// </summary>
	public class DatabaseException : Exception
	{
		/// <summary>
		/// create exception.
		/// </summary>
		public DatabaseException(string message)
			: base(message)
		{
		}
	}
}
