/*
 * Fills the parameters of SQL commands from a cache keyed by database name and command text, so
 * DiscoverParameters runs only once per key. InitParameterCache either copies the cached set onto
 * the command or discovers the parameters and stores a clone of what it found. Cached_Param clones
 * on both store and fetch, so a cached SqlParameter object is never attached to a command.
 */
using System.Data;

namespace MELDADEX.APP.DB
{

    internal class SqlStringCommandHelper
    {
        #region Mustby method

        /// <summary>
        /// The command must carry its final CommandText before this call, since the text is part of
        /// the cache key. A command with no parameters still caches an empty array, which counts as
        /// present.
        /// </summary>
        public void InitParameterCache(System.Data.SqlClient.SqlCommand command, SqlDatabase database)
        {
            if (command == null) throw new System.ArgumentNullException("command");
            if (database == null) throw new System.ArgumentNullException("database");

            if (CacheExists(command, database))
            {
                FastParameterCols(command, database);
                return;
            }
            database.DiscoverParameters(command);
            SetCachedParameters(command, database);
        }

        #endregion

        #region Instance methods

        /// <summary>
        /// One cache per helper instance; Close empties it for every database and command at once.
        /// </summary>
        Cached_Param cached_param = new Cached_Param();
        public void Close()
        {
            cached_param.ReleaseAllParameters();
        }

        bool CacheExists(IDbCommand command, SqlDatabase database)
        {
            return cached_param.HasParameterSet(database.Name, command);
        }

        void FastParameterCols(IDbCommand command, SqlDatabase database)
        {
            IDataParameter parameter;
            IDataParameter[] cachedParameters = cached_param.GetCachedParameters(database.Name, command);

            for (int i = 0, j = cachedParameters.Length; i < j; i++)
            {
                parameter = cachedParameters[i];

                // The clones are appended to whatever parameters the command already has.
                command.Parameters.Add(parameter); //add it back
            }
        }

        static IDataParameter[] GetParamsInCommand(IDbCommand command)
        {
            IDataParameterCollection commandParameters = command.Parameters;
            IDataParameter[] parameters = new IDataParameter[commandParameters.Count];
            commandParameters.CopyTo(parameters, 0);
            // Cloning here keeps the stored array separate from the command, whose parameters
            // receive values later; every parameter must implement ICloneable, as SqlParameter
            // does.
            return Cached_Param.Clone(parameters);
        }

        void SetCachedParameters(IDbCommand command, SqlDatabase database)
        {
            cached_param.SetParameters(database.Name, command, GetParamsInCommand(command));
        }

        #endregion
    }

    #region Cached_Param
    internal class Cached_Param
    {
        /// <summary>
        /// The synchronized wrapper lets several threads read and write the table; each key maps to
        /// an IDataParameter array.
        /// </summary>
        readonly System.Collections.Hashtable paramCached = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());

        /// <summary>
        /// Creates copies of some existing parameters
        /// </summary>
        /// <param name="original"> The parameters to copy </param>
        public static IDataParameter[] Clone(IDataParameter[] original)
        {
            int i;
            int parameterCount = original.Length;
            IDataParameter[] clonedParameters = new IDataParameter[original.Length];
            for (i = 0; i < parameterCount; i++)
            {
                clonedParameters[i] = (IDataParameter)((System.ICloneable)original[i]).Clone();
            }

            return clonedParameters;
        }

        public bool HasParameterSet(string databaseName, IDbCommand command)
        {
            return paramCached[MakeParamCachedKey(databaseName, command.CommandText)] != null;
        }

        public void SetParameters(string databaseName, IDbCommand command, IDataParameter[] parameters)
        {
            paramCached[MakeParamCachedKey(databaseName, command.CommandText)] = parameters;
        }

        public IDataParameter[] GetCachedParameters(string databaseName, IDbCommand command)
        {
            return Clone((IDataParameter[])paramCached[MakeParamCachedKey(databaseName, command.CommandText)]);
        }

        public void ReleaseAllParameters()
        {
            paramCached.Clear();
        }

        /// <summary>
        /// Example: database Main and command text dbo.GetRoles give the key Main:dbo.GetRoles.
        /// </summary>
        private static string MakeParamCachedKey(string databaseName, string commandText)
        {
            return databaseName + ":" + commandText;
        }
    }
    #endregion

}
