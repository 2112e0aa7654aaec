using System;
using System.Data.SqlClient;
using MELDADEX.APP.Common;

/// <summary>
/// SqlCommand파라미터의 타입에 맞게 값을 셋팅해준다
/// 타입체크 등으로 처리성능은 네이티브보다 떨어질수 있다
/// </summary>
namespace MELDADEX.APP.DB
{
    /// <summary>
    /// Sets values on parameters already present in the wrapped command, found by
    /// SqlDatabase.BuildParamName(column). The name indexer never adds a missing parameter. The
    /// overload is chosen from the argument's static type, which fixes the boxed type stored in
    /// Value.
    /// </summary>
    public class SmartCommand
    {
        private SqlCommand m_SqlCommand;

        /// <summary>
        /// 생성자
        /// </summary>
        public SmartCommand(SqlCommand command)
        {
            // The command is not checked for null; a null command fails on the first set call
            // instead.
            m_SqlCommand = command;
        }


        /// <summary>
        /// 지정해준 컬럼의 파라미터에 int값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, int value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 object값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, object value)
        {
            // Null is stored unchanged here. It is not converted to DBNull.Value as the
            // SetParamNullValue overloads do.
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 값이 있으면 int값을 셋팅하고,
        /// 값이 없으면 DbNull값을 셋팅해준다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, int? value)
        {
            // The nullable overloads map a missing value to DBNull.Value, which SQL Server reads
            // as NULL.
            if(value.HasValue == false)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value.Value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 short값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, short value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 byte값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, byte value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 float값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, float value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 double값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, double value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 값이 있으면 double값을 셋팅하고,
        /// 값이 없으면 DbNull값을 셋팅해준다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, double? value)
        {
            if(value.HasValue == false)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value.Value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 decimal값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, decimal value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 값이 있으면 decimal값을 셋팅하고,
        /// 값이 없으면 DbNull값을 셋팅해준다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, decimal? value)
        {
            if (value.HasValue == false)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value.Value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 bool값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, bool value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 값이 있으면 bool값을 셋팅하고,
        /// 값이 없으면 DbNull값을 셋팅해준다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, bool? value)
        {
            if (value.HasValue == false)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value.Value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 string값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, string value)
        {
            // Null becomes an empty string here, never NULL. SetParamNullValue is the overload
            // that stores NULL.
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value != null ? value : string.Empty;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 값이 있으면 string값을 셋팅하고,
        /// 값이 없으면 DbNull값을 셋팅해준다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, string value)
        {
            // Unlike the SetParamValue string overload, an empty string is also stored as NULL, so
            // '' cannot be written through this method.
            if(value == null || value.Length == 0)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 DateTime값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamValue(string column, DateTime value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 값이 있으면 DateTime값을 셋팅하고,
        /// 값이 없으면 DbNull값을 셋팅해준다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, DateTime? value)
        {
            if(value.HasValue == false)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value.Value;
        }

        /// <summary>
        /// 지정해준 컬럼의 파라미터에 byte[]값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamNullValue(string column, byte[] value)
        {
            // Only null maps to DBNull.Value. An empty array is stored as it is.
            if(value == null)
            {
                m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = DBNull.Value;
                return;
            }
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value;
        }


        /// <summary>
        /// 지정해준 컬럼의 파라미터에 Enum값을 셋팅한다
        /// </summary>
        /// <param name="column">컬럼명</param>
        /// <param name="value">셋팅 할 값</param>
        public void SetParamEnumValue(string column, object value)
        {
            m_SqlCommand.Parameters[SqlDatabase.BuildParamName(column)].Value = value.EnumToObject();
        }
    }
}
