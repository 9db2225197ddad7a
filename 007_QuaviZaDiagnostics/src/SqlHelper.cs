/*
 * Builds a psql command line that runs one SQL statement inside double quotes. Backslash is
 * escaped first, so the escapes added later are not doubled.
 */
namespace QuaviZa.Diagnostics
{
	public static class SqlHelper
	{
		public static string GetQueryCommand(string sql, string db = "DeviceManager", string username = "dranetia")
		{
            return string.Format("/usr/local/pgsql/bin/psql -U{0} {1} -c \"{2}\" -At", new object[] { username, db, sql.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") });
		}
	}
}
