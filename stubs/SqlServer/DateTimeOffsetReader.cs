// Stand-in for SQL Server on SQLite: reads columns declared DATETIMEOFFSET as DateTimeOffset, as SQL Server's reader does.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Stubs.SqlServer
{
    /// <summary>
    /// System.Data.SQLite returns a column declared DATETIMEOFFSET as its stored text; EF materialises a DateTimeOffset
    /// property only from a DateTimeOffset value. This reader passes everything through and parses those columns.
    /// </summary>
    public class DateTimeOffsetReader : DbDataReader
    {
        private const string TypeName = "DATETIMEOFFSET";
        private readonly DbDataReader _reader;

        public DateTimeOffsetReader(DbDataReader reader)
        {
            _reader = reader;
        }

        public static bool HasOffsetColumn(DbDataReader reader)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (IsOffsetType(reader.GetDataTypeName(i)))
                {
                    return true;
                }
            }
            return false;
        }

        public override object GetValue(int ordinal)
        {
            var value = _reader.GetValue(ordinal);
            if (value is DBNull || !IsOffsetType(_reader.GetDataTypeName(ordinal)))
            {
                return value;
            }
            // A DateTime from SQLite becomes a DateTimeOffset carrying the machine's local offset,
            // or zero when its Kind is Utc, and text parsed below without an offset also gets the
            // local one; SQL Server's reader instead gives back the offset that was stored with
            // the value.
            if (value is DateTime)
            {
                return new DateTimeOffset((DateTime)value);
            }
            return DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override Type GetFieldType(int ordinal)
        {
            return IsOffsetType(_reader.GetDataTypeName(ordinal)) ? typeof(DateTimeOffset) : _reader.GetFieldType(ordinal);
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override bool Read() => _reader.Read();
        public override bool NextResult() => _reader.NextResult();
        public override void Close() => _reader.Close();
        public override DataTable GetSchemaTable() => _reader.GetSchemaTable();
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reader.Dispose();
            }
            base.Dispose(disposing);
        }

        private static bool IsOffsetType(string typeName)
        {
            return string.Equals(typeName, TypeName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
