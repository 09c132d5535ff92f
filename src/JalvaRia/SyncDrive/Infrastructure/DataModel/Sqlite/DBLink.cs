/*
 * A link row in the links table, tied to a parent row by Parent and ParentType. It can be built
 * from a REST Link, which copies its fields and turns null or empty strings into "", and it can be
 * cloned into a separate record.
 */
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBLink : DBRecord, LinkEntity
    {
        public DBLink(SQLiteDataReader reader) :base(reader)
        {
        }

        public DBLink()
        {
        }

		/// <summary>
		/// Length is copied as is; Href comes from href or content through ExtractHRef.
		/// </summary>
		public DBLink(Link vaultLink) :this()
		{
			Checksum = string.IsNullOrEmpty(vaultLink.checksum) ? "" : vaultLink.checksum;
			Length = vaultLink.length;
			Range = string.IsNullOrEmpty(vaultLink.range) ? "" : vaultLink.range;
			Rel = string.IsNullOrEmpty(vaultLink.rel) ? "" : vaultLink.rel;

			ExtractHRef(vaultLink);
		}

		internal void ExtractHRef(Link vaultLink)
		{
			// Href is vaultLink.href, or content when href is empty.
			Href = vaultLink.href ?? "";

			if (string.IsNullOrEmpty(vaultLink.href))
			{
				Href = string.IsNullOrEmpty(vaultLink.content) ? "" : vaultLink.content;
			}            
		}

		public string Update(string[] fields, string where)
		{
			return Update("links", fields,where);
		}

		/// <summary>
		/// The clone gets its own dictionary, so Add on either record leaves the other unchanged;
		/// the values themselves are shared, not copied.
		/// </summary>
		public DBLink Clone()
		{
			return new DBLink
			{
				_data = new Dictionary<string, object>(_data),
			};
		}

		public long Parent
		{
			get { return ToLong("parent"); }
			set { Add("parent", value); }
		}

		/// <summary>
		/// DBFile.SetLinks stores DBConstants.LINK_PARENT_FILE here, so a file's links are
		/// identified by the parent row id together with this type.
		/// </summary>
		public long ParentType
		{
			get { return ToLong("parent_type"); }
			set { Add("parent_type", value); }
		}

		public string Rel
		{
			get { return ToString("rel", ""); }
			set { Add("rel", value); }
		}

		public string Href
		{
			get { return ToString("href", ""); }
			set { Add("href", value); }
		}

		public string Range
		{
			get { return ToString("range", ""); }
			set { Add("range", value); }
		}

		public long Length
		{
			get { return ToLong("length"); }
			set { Add("length", value); }
		}

		public string Checksum
		{
			get { return ToString("checksum", ""); }
			set { Add("checksum", value); }
		}

    }

}
