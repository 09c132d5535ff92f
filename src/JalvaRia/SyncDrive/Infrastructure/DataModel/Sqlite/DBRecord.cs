/*
 * Holds one database row as a column-name-to-value dictionary and turns it into SQL text. A record
 * is filled either from an SQLiteDataReader, which copies every column of the current row, or by
 * the subclasses' property setters, which go through the Add overloads. Typed getters read values
 * back through GetValue, which throws for a column the record lacks. Insert and Update render the
 * same dictionary as INSERT or UPDATE statements, quoting strings with Escape and writing other
 * values inline, so the SQL contains only the fields set beforehand.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Text;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBRecord
    {
        /// <summary>
        /// Maps column names to values; the key set decides which columns Insert writes.
        /// </summary>
        protected Dictionary<string, object> _data = new Dictionary<string, object>();
        /// <summary>
        /// Links are held outside _data, so they never appear in generated SQL.
        /// </summary>
        protected List<JalvaRia.Common.LinkEntity> _links;

        public DBRecord()
        {
        }

        public DBRecord(SQLiteDataReader reader)
        {
            Populate(reader);
        }

        public void Populate(SQLiteDataReader reader)
        {
            // Clearing first lets a record be refilled from another row; a result set with two
            // columns of the same name makes Add throw.
            _data.Clear();

            for (int i = 0; i < reader.FieldCount; i++)
                _data.Add(reader.GetName(i), reader.GetValue(i));
        }

        /// <summary>
        /// This is the live dictionary, not a copy: changes made through it show up in later Insert
        /// and Update output.
        /// </summary>
        public Dictionary<string, object> Raw
        {
            get { return _data; }
        }

        public string Insert(string table)
        {
            return Insert(table, null);
        }

        public string Update(string table, string[] fields, string where)
        {
            // An empty record yields null rather than SQL.
            if (_data.Count == 0)
                return null;

            StringBuilder builder = new StringBuilder();
            builder.Append("UPDATE ");
            builder.Append(table);
            builder.Append(" SET ");
            int count = 0;

            // Only the listed fields are written, each looked up with the indexer, so a field not
            // in the record throws KeyNotFoundException. Fields {"status","hash"} holding 2 and
            // "a'b" give UPDATE file SET status=2,hash='a''b' followed by the WHERE text.
            foreach (string key in fields)
            {
                // Strings, longs and DateTimes are written here; any other value, such as DBNull,
                // a real number or a blob read from the database, goes through Literal.
                object o = _data[key];

                builder.Append(key);
                builder.Append("=");
                if (o is string)
                {
                    builder.Append("'");
                    builder.Append(Escape((string)o));
                    builder.Append("'");
                }
                else if (o is long)
                {
                    builder.Append((long)o);
                }
				else if (o is DateTime)
				{
                    // DateTime values are written as quoted text with second precision; the entity
                    // setters store dates as file-time longs instead.
                    builder.Append(string.Format("'{0:yyyy-MM-dd HH:mm:ss}'", (DateTime)o));
				}
                else
                {
                    builder.Append(Literal(o));
                }
                count++;

                if (count < fields.Length)
                    builder.Append(",");
            }

            if (where != null)
            {
                builder.Append(" WHERE ");
                builder.Append(where);
            }
            return builder.ToString();
        }


        /// <summary>
        /// Writes every key in _data, including rowid when it is present. Columns and values come
        /// from two separate walks over the same unchanged dictionary, so they line up position by
        /// position.
        /// </summary>
        public string Insert(string table, string where)
        {
            if (_data.Count == 0)
                return null;

            StringBuilder builder = new StringBuilder();
            builder.Append("INSERT INTO ");
            builder.Append(table);
            builder.Append(" ");
            builder.Append(GenerateFields());

            builder.Append(" VALUES ");
            builder.Append(GenerateValues());

            if (where != null)
            {
                builder.Append(" WHERE ");
                builder.Append(where);
            }
            return builder.ToString();
        }

        /// <summary>
        /// For a record holding path "a" and status 3, this gives a tuple of 'a' and 3 in the same
        /// order in which GenerateFields lists path and status.
        /// </summary>
        string GenerateValues()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("(");

            int count = 0;
            var enumerator = _data.GetEnumerator();

            while (enumerator.MoveNext())
            {
                // As in Update, a value of any other type goes through Literal.
                if (enumerator.Current.Value is string)
                {
                    builder.Append("'");
                    builder.Append(Escape((string)enumerator.Current.Value));
                    builder.Append("'");
                }
                else if (enumerator.Current.Value is long)
                {
                    builder.Append((long)enumerator.Current.Value);
                }
                else if (enumerator.Current.Value is DateTime)
                {
                    builder.Append(string.Format("'{0:yyyy-MM-dd HH:mm:ss}'", (DateTime)enumerator.Current.Value));
                }
                else
                {
                    builder.Append(Literal(enumerator.Current.Value));
                }
                count++;

                if (count < _data.Count)
                    builder.Append(",");
            }

            builder.Append(")");

            return builder.ToString();
        }

        /// <summary>
        /// Cuts the string at its first NUL character and doubles each single quote, so "it's"
        /// becomes it''s and "ab\0cd" becomes ab.
        /// </summary>
        static string Escape(string value)
        {
            int nul = value.IndexOf('\0');
            if (nul >= 0)
                value = value.Substring(0, nul);
            return value.Replace("'", "''");
        }

        /// <summary>
        /// NULL for a null or DBNull value, a blob as X'0A1B', and any other number as written in
        /// the invariant culture, a real number so that it reads back the same.
        /// </summary>
        static string Literal(object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            byte[] blob = value as byte[];
            if (blob != null)
                return "X'" + BitConverter.ToString(blob).Replace("-", "") + "'";
            return value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        string GenerateFields()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("(");

            int count = 0;
            var enumerator = _data.GetEnumerator();

            while (enumerator.MoveNext())
            {
                builder.Append(enumerator.Current.Key);
                count++;

                if (count < _data.Count)
                    builder.Append(",");
            }
            builder.Append(")");

            return builder.ToString();
        }

        /// <summary>
        /// Each Add overload replaces any earlier value for the key instead of throwing as
        /// Dictionary.Add would. An int argument binds to the long overload, so numeric setters
        /// store longs as ToLong requires.
        /// </summary>
        public void Add(string key, string value)
        {
            RemoveIfPresent(key);
            _data.Add(key, value);
        }

        public void Add(string key, object value)
        {
            RemoveIfPresent(key);
            _data.Add(key, value);
        }

        public void Add(string key, long value)
        {
            RemoveIfPresent(key);
            _data.Add(key, value);
        }

        void RemoveIfPresent(string key)
        {
            if (_data.ContainsKey(key))
                _data.Remove(key);
        }

        /// <summary>
        /// DBNull reads as 0. The value must be boxed as a long: a boxed int makes the cast throw.
        /// </summary>
        public long ToLong(string key)
        {
            object v = GetValue(key);

            if (v is DBNull)
                return 0;

            return (long)GetValue(key);
        }

        /// <summary>
        /// The getter throws when rowid was never read or set, which affects DBFile.SetLinks and
        /// DBPlaylist.Update.
        /// </summary>
        public long RowId
        {
            get { return ToLong("rowid"); }
            set { Add("rowid", value); }
        }

        public long Origin
        {
            get { return ToLong("origin"); }
            set { Add("origin", value); }
        }

        public string Additional1
        {
            get { return ToString("additional1", ""); }
            set { Add("additional1", value); }
        }

        /// <summary>
        /// Returns def only for DBNull; a missing key throws from GetValue, and a non-string value
        /// makes the cast throw.
        /// </summary>
        public string ToString(string key, string def)
        {
            object v = GetValue(key);

            if (v is DBNull)
                return def;

            return (string)GetValue(key);

        }

        public object ToObject(string key)
        {
            return GetValue(key);
        }

        object GetValue(string key)
        {
            object o;

            if (!_data.TryGetValue(key, out o))
            {
                throw new Exception("Cannot retrieve field for " + key);
            }

            return o;
        }

        /// <summary>
        /// Insert and Update return null exactly when this is true.
        /// </summary>
        public bool Empty
        {
			get { return _data.Count == 0; }
        }

    }

}
