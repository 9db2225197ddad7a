// Device stand-in for the test LAN: the devices' databases, in the PostgreSQL server that
// stubs/sshd runs on the address of an sm, nvr or nsd. The SM's DeviceManager holds the tables
// and columns the program's SQL reads or writes: the registry's devices and their attributes (kept
// in step with the registry), the site's users, roles and permissions and the users' passwords. A
// recorder's database (nvr, or nsd on an NSD) holds a file entry for each camera it records.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Npgsql;

namespace Devices
{
	public static class Database
	{
		private const string DeviceManagerSchema = @"
create table sysuser (dbid integer primary key, name text not null);
create table role (dbid integer primary key, name text not null);
create table roletouser (roledbid integer references role, userdbid integer references sysuser);
create table permtokenset (dbid integer primary key, name text not null);
create table permission (roledbid integer references role, tokensetdbid integer references permtokenset, attrexpr text not null);
create table userpswd (userdbid integer references sysuser, type integer not null, data text not null);
create table device (dbid integer primary key, upnpudn text not null);
create table deviceattribute (devicedbid integer references device on delete cascade, name text not null, value text not null);";

		private const string RecorderSchema = "create table file (starttime timestamp not null, endtime timestamp not null);";

		// The permission token sets of the SM, by their IDs.
		private static readonly string[] TokenSets = { "MonitorLiveVideo", "MonitorLiveAudio", "ConfigCamera", "PTZ", "SearchPlayback" };

		private static string Name(Unit unit)
		{
			switch (unit.Kind)
			{
				case "sm": return "DeviceManager";
				case "nvr": return "nvr";
				case "nsd": return "nsd";
				default: return null;
			}
		}

		private static NpgsqlConnection Open(Unit unit, string database)
		{
			var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
			{
				Host = unit.Address, Username = "dranetia", Database = database, Timeout = 5, Pooling = false
			}.ConnectionString);
			connection.Open();
			return connection;
		}

		private static void Execute(NpgsqlConnection connection, string sql, params object[] values)
		{
			using (var command = new NpgsqlCommand(sql, connection))
			{
				for (var i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("p" + i, values[i]);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Creates and fills the database of each unit that has one, on the unit's own server;
		/// a unit whose server does not answer goes without.
		/// </summary>
		public static void Create(Site site)
		{
			foreach (var unit in site.Units.Where(u => Name(u) != null))
				try
				{
					using (var server = Open(unit, "postgres"))
					{
						Execute(server, "drop database if exists \"" + Name(unit) + "\"");
						Execute(server, "create database \"" + Name(unit) + "\"");
					}
					using (var connection = Open(unit, Name(unit)))
						if (unit.Kind == "sm")
							FillDeviceManager(unit, connection);
						else
							FillRecorder(unit, connection);
					Program.Log(unit, "database " + Name(unit) + " filled");
				}
				catch (Exception ex) when (ex is NpgsqlException || ex is TimeoutException)
				{
					Program.Log(unit, "no database: " + ex.Message);
				}
		}

		private static void FillRecorder(Unit unit, NpgsqlConnection connection)
		{
			Execute(connection, RecorderSchema);
			var recorders = unit.Kind == "nsd" ? unit.Site.Units.Where(u => u.Members.Contains(unit.Udn)) : new[] { unit };
			var cameras = recorders.SelectMany(unit.Site.CamerasOf).Count();
			Execute(connection, "insert into file select now() - interval '1 hour', now() from generate_series(1, @p0)", cameras);
		}

		/// <summary>
		/// The site's roles (role: name, permissions = token set IDs, group or location the role is
		/// kept to) and users (user: name, roles); the first role is the SM's administrators' (dbid
		/// 1), which every token set is open to.
		/// </summary>
		private static void FillDeviceManager(Unit unit, NpgsqlConnection connection)
		{
			Execute(connection, DeviceManagerSchema);
			Execute(connection, "insert into permtokenset select i, (@p0::text[])[i] from generate_subscripts(@p0::text[], 1) i", (object)TokenSets);
			var roles = unit.Site.Element.Elements("role").ToList();
			for (var i = 0; i < roles.Count; i++)
			{
				Execute(connection, "insert into role values (@p0, @p1)", i + 1, (string)roles[i].Attribute("name"));
				var term = roles[i].Attribute("group") != null ? "SYS_PERM_Group" : roles[i].Attribute("location") != null ? "SYS_PERM_Location" : null;
				var attrexpr = term == null ? string.Empty : new XElement("attrexpr",
					new XElement("terms", new XElement("tpTerm", new XElement("name", term), new XElement("value", (string)roles[i].Attribute(term == "SYS_PERM_Group" ? "group" : "location")))),
					new XElement("ops", new XElement("op", new XElement("type", 1), new XElement("terms", new XElement("term", 1))))).ToString(SaveOptions.DisableFormatting);
				foreach (var tokenSet in ((string)roles[i].Attribute("permissions") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					Execute(connection, "insert into permission values (@p0, @p1, @p2)", i + 1, Array.IndexOf(TokenSets, tokenSet) + 1, attrexpr);
			}
			var users = unit.Site.Element.Elements("user").ToList();
			for (var i = 0; i < users.Count; i++)
			{
				Execute(connection, "insert into sysuser values (@p0, @p1)", i + 1, (string)users[i].Attribute("name"));
				Execute(connection, "insert into userpswd values (@p0, 1, md5(@p1)), (@p0, 2, md5(@p1 || '2'))", i + 1, (string)users[i].Attribute("name"));
				foreach (var role in ((string)users[i].Attribute("roles") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					Execute(connection, "insert into roletouser values (@p0, @p1)", roles.FindIndex(r => (string)r.Attribute("name") == role) + 1, i + 1);
			}
			Store(unit, connection);
		}

		/// <summary>
		/// Writes the SM's registry to its database: one device row per entry with its attributes.
		/// Called with the SM's lock held, after each change.
		/// </summary>
		public static void Store(Unit sm)
		{
			try
			{
				using (var connection = Open(sm, "DeviceManager"))
					Store(sm, connection);
			}
			catch (Exception ex) when (ex is NpgsqlException || ex is TimeoutException)
			{
				Program.Log(sm, "registry not stored in the database: " + ex.Message);
			}
		}

		private static void Store(Unit sm, NpgsqlConnection connection)
		{
			var entries = sm.Sm.Entries;
			var attributes = entries.SelectMany((e, i) => e.Attrs.Select(a => new { Id = i + 1, a.Key, a.Value })).ToList();
			using (var transaction = connection.BeginTransaction())
			{
				Execute(connection, "delete from deviceattribute; delete from device");
				Execute(connection, "insert into device select * from unnest(@p0::integer[], @p1::text[])",
					Enumerable.Range(1, entries.Count).ToArray(), entries.Select(e => e.Udn).ToArray());
				Execute(connection, "insert into deviceattribute select * from unnest(@p0::integer[], @p1::text[], @p2::text[])",
					attributes.Select(a => a.Id).ToArray(), attributes.Select(a => a.Key).ToArray(), attributes.Select(a => a.Value).ToArray());
				transaction.Commit();
			}
		}
	}
}
