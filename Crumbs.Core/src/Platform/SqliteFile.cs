/*
 * Reads and writes SQLite databases by P/Invoke into winsqlite3.dll, without a managed driver.
 * Rows opens a file read-only through a file: URI, runs one query and returns each row as an
 * object array holding long, double, string or null; Count and HasColumn are built on it. Run
 * opens the file read-write, takes the write lock with BEGIN IMMEDIATE, and applies only the
 * statements whose tables all exist, committing them together. Library, open, prepare and step
 * failures come back as null or false.
 */
using System.Runtime.InteropServices;

namespace Crumbs.Platform;

/// <summary>Reads and writes SQLite files through the system's SQLite library.</summary>
internal static class SqliteFile
{
	/// <summary>
	/// SQLite result codes, open flags and column type codes.
	/// </summary>
	private const int Ok = 0, Row = 100, Done = 101;
	/// <summary>
	/// OpenUri lets the filename carry query parameters such as mode=ro and immutable=1.
	/// </summary>
	private const int OpenReadOnly = 0x1, OpenReadWrite = 0x2, OpenUri = 0x40;
	/// <summary>
	/// Blob and NULL columns fall through to null in Read.
	/// </summary>
	private const int TypeInteger = 1, TypeFloat = 2, TypeText = 3;
	private const string Lib = "winsqlite3.dll";

	[DllImport(Lib, EntryPoint = "sqlite3_open_v2")]
	private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);

	[DllImport(Lib, EntryPoint = "sqlite3_close_v2")]
	private static extern int sqlite3_close_v2(IntPtr db);

	[DllImport(Lib, EntryPoint = "sqlite3_busy_timeout")]
	private static extern int sqlite3_busy_timeout(IntPtr db, int ms);

	[DllImport(Lib, EntryPoint = "sqlite3_prepare_v2")]
	private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr stmt, IntPtr tail);

	[DllImport(Lib, EntryPoint = "sqlite3_step")]
	private static extern int sqlite3_step(IntPtr stmt);

	[DllImport(Lib, EntryPoint = "sqlite3_finalize")]
	private static extern int sqlite3_finalize(IntPtr stmt);

	[DllImport(Lib, EntryPoint = "sqlite3_column_count")]
	private static extern int sqlite3_column_count(IntPtr stmt);

	[DllImport(Lib, EntryPoint = "sqlite3_column_type")]
	private static extern int sqlite3_column_type(IntPtr stmt, int col);

	[DllImport(Lib, EntryPoint = "sqlite3_column_int64")]
	private static extern long sqlite3_column_int64(IntPtr stmt, int col);

	[DllImport(Lib, EntryPoint = "sqlite3_column_double")]
	private static extern double sqlite3_column_double(IntPtr stmt, int col);

	[DllImport(Lib, EntryPoint = "sqlite3_column_text")]
	private static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);

	[DllImport(Lib, EntryPoint = "sqlite3_exec")]
	private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, IntPtr errmsg);

	/// <summary>One write, run only when every table it names exists.</summary>
	public sealed record Statement(string[] Tables, string Sql);

	/// <summary>
	/// Returns null when the file is missing or every attempt fails, and an empty list when the
	/// query yields no rows.
	/// </summary>
	public static List<object?[]>? Rows(string path, string sql, bool live = false)
	{
		if (!File.Exists(path))
		{
			return null;
		}
		// A WAL database without its shared-memory file is opened as immutable only.
		bool sidecarless = IsWal(path) && !File.Exists(path + "-shm");
		// mode=ro is tried first because it honours locking and reads WAL content. immutable=1
		// skips locking and change checks, so it can read a busy or sidecarless file but may miss
		// content still in the WAL. Live files go straight to immutable.
		foreach (var query in live || sidecarless ? new[] { "immutable=1" } : new[] { "mode=ro", "immutable=1" })
		{
			if (Read(path, sql, query) is { } rows)
			{
				return rows;
			}
		}
		return null;
	}

	/// <summary>Whether the file's header marks it as write-ahead logged.</summary>
	private static bool IsWal(string path)
	{
		try
		{
			using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			Span<byte> header = stackalloc byte[20];
			// Byte 18 of the database header is the write format version, where 2 means WAL; a
			// file shorter than 20 bytes counts as not WAL.
			return file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length && header[18] == 2;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}

	/// <summary>The single integer a sum or a count returns, or null.</summary>
	public static long? Count(string path, string sql, bool live = false) => Rows(path, sql, live)?.FirstOrDefault()?.FirstOrDefault() as long?;

	public static bool HasColumn(string path, string table, string column, bool live = false)
	{
		// The table name is quoted by doubling single quotes. The column match is exact and
		// case-sensitive, and an unreadable file gives false.
		if (Rows(path, "SELECT name FROM pragma_table_info('" + table.Replace("'", "''") + "')", live) is not { } rows)
		{
			return false;
		}
		return rows.Any(r => r.FirstOrDefault() is string name && name == column);
	}

	private static List<object?[]>? Read(string path, string sql, string uriQuery)
	{
		IntPtr db = IntPtr.Zero, stmt = IntPtr.Zero;
		try
		{
			if (sqlite3_open_v2(Utf8(new Uri(path).AbsoluteUri + "?" + uriQuery), out db, OpenReadOnly | OpenUri, IntPtr.Zero) != Ok)
			{
				return null;
			}
			_ = sqlite3_busy_timeout(db, 300);
			// A length of -1 reads up to the NUL that Utf8 appends; only the first statement in
			// sql is prepared.
			if (sqlite3_prepare_v2(db, Utf8(sql), -1, out stmt, IntPtr.Zero) != Ok)
			{
				return null;
			}

			List<object?[]> rows = [];
			do
			{
				int code = sqlite3_step(stmt);
				if (code == Done)
				{
					break;
				}
				// Any other code, such as busy or error, discards partial rows, so Rows moves on
				// to its next open mode.
				if (code != Row)
				{
					return null;
				}

				int columns = sqlite3_column_count(stmt);
				object?[] row = new object?[columns];
				for (int i = 0; i < columns; i++)
				{
					row[i] = sqlite3_column_type(stmt, i) switch
					{
						TypeInteger => sqlite3_column_int64(stmt, i),
						TypeFloat => sqlite3_column_double(stmt, i),
						TypeText => Marshal.PtrToStringUTF8(sqlite3_column_text(stmt, i)),
						_ => null
					};
				}
				// The loop stops once the list reaches 100001 rows and returns that truncated
				// list.
				rows.Add(row);
			} while (rows.Count <= 100000); // a backstop against a query that was not meant to be read one row at a time

			return rows;
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or UriFormatException)
		{
			return null;
		}
		finally
		{
			// Runs on every early return, so the statement and connection are never left open.
			if (stmt != IntPtr.Zero)
			{
				_ = sqlite3_finalize(stmt);
			}
			if (db != IntPtr.Zero)
			{
				_ = sqlite3_close_v2(db);
			}
		}
	}

	/// <summary>Runs the statements in one transaction, all or nothing. A missing file counts as done.</summary>
	public static bool Run(string path, IReadOnlyList<Statement> statements)
	{
		if (!File.Exists(path))
		{
			return true;
		}
		IntPtr db = IntPtr.Zero;
		// Captures db, so it is only meaningful after the open succeeds; error messages are not
		// collected.
		bool Exec(string sql) => sqlite3_exec(db, Utf8(sql), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == Ok;
		try
		{
			// No create flag is passed, so a file that vanished after the existence check fails to
			// open instead of being created empty.
			if (sqlite3_open_v2(Utf8(path), out db, OpenReadWrite, IntPtr.Zero) != Ok)
			{
				return false;
			}
			_ = sqlite3_busy_timeout(db, 2000);
			// Taking the write lock up front makes a busy database fail here, before any statement
			// runs.
			if (!Exec("BEGIN IMMEDIATE"))
			{
				return false;
			}

			HashSet<string> tables = new(StringComparer.Ordinal);
			// Names are compared ordinally, so Statement.Tables must match the stored case. If
			// this prepare fails, the set stays empty and only statements naming no tables run.
			if (sqlite3_prepare_v2(db, Utf8("SELECT name FROM sqlite_master WHERE type = 'table'"), -1, out IntPtr list, IntPtr.Zero) == Ok)
			{
				while (sqlite3_step(list) == Row)
				{
					if (Marshal.PtrToStringUTF8(sqlite3_column_text(list, 0)) is { } name)
					{
						_ = tables.Add(name);
					}
				}
				_ = sqlite3_finalize(list);
			}
			// A statement with no tables always runs, since All over an empty array is true.
			foreach (Statement statement in statements.Where(s => s.Tables.All(tables.Contains)))
			{
				if (!Exec(statement.Sql))
				{
					_ = Exec("ROLLBACK");
					return false;
				}
			}

			// A failed COMMIT is rolled back so the transaction is not left open.
			if (Exec("COMMIT"))
			{
				return true;
			}
			_ = Exec("ROLLBACK");
			return false;
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
		{
			return false;
		}
		finally
		{
			if (db != IntPtr.Zero)
			{
				_ = sqlite3_close_v2(db);
			}
		}
	}

	/// <summary>
	/// The native side reads C strings, hence the NUL terminator.
	/// </summary>
	private static byte[] Utf8(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
}
