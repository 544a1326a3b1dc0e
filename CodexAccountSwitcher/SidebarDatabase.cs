/*
 * Read-only view of Codex's state_5.sqlite through the SQLite library that ships with Windows
 * (winsqlite3.dll). ProjectSidebar asks it whether a sidebar project and a thread assignment agree
 * with what Codex itself recorded. The database is opened read-only, every value goes in as a
 * bound parameter, and any SQLite failure throws InvalidOperationException, which ProjectSidebar
 * turns into its refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CodexAccountSwitcher
{
    internal sealed class SidebarDatabase : IDisposable
    {
        private const int OpenReadOnly = 1;
        private const int Row = 100;
        private const int Done = 101;
        /// <summary>
        /// SQLITE_TRANSIENT: SQLite copies a bound value before the call returns.
        /// </summary>
        private static readonly IntPtr Transient = new IntPtr(-1);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] path, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] value, int length, IntPtr destructor);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_bytes(IntPtr statement, int column);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr statement);

        private IntPtr db;

        public SidebarDatabase(string path)
        {
            int result = sqlite3_open_v2(Encoding.UTF8.GetBytes(path + "\0"), out db, OpenReadOnly, IntPtr.Zero);
            if (result != 0) { Dispose(); throw Failed(); }
        }

        /// <summary>
        /// True when the project serverId is recorded under one of the two names and its roots,
        /// in position order, are exactly the given paths (compared ignoring case, as Windows
        /// paths are).
        /// </summary>
        public bool MatchesProject(string serverId, string name, string expectedName, string[] roots)
        {
            List<string[]> project = Query("SELECT name FROM projects WHERE id = ?1", 1, serverId);
            if (project.Count != 1 || (project[0][0] != name && project[0][0] != expectedName)) return false;
            List<string[]> stored = Query("SELECT path FROM project_roots WHERE project_id = ?1 ORDER BY position", 1, serverId);
            return stored.Select(row => row[0]).SequenceEqual(roots, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the thread is recorded under the project serverProjectId and its rollout is a
        /// live local session file under home\sessions; a thread kept only in the cloud has none.
        /// </summary>
        public bool MatchesThread(string threadId, string serverProjectId, string home)
        {
            List<string[]> thread = Query("SELECT project_id, rollout_path FROM threads WHERE id = ?1", 2, threadId);
            return thread.Count == 1 && thread[0][0] != null && thread[0][0] == serverProjectId
                && LocalCodexSnapshot.HasLiveRollout(home, thread[0][1]);
        }

        /// <summary>
        /// Runs one statement with the single text parameter ?1 and returns every row as its
        /// first "columns" values as text; a NULL column is null.
        /// </summary>
        private List<string[]> Query(string sql, int columns, string value)
        {
            IntPtr statement;
            if (sqlite3_prepare_v2(db, Encoding.UTF8.GetBytes(sql + "\0"), -1, out statement, IntPtr.Zero) != 0) throw Failed();
            try
            {
                byte[] bound = Encoding.UTF8.GetBytes(value ?? "");
                if (sqlite3_bind_text(statement, 1, bound, bound.Length, Transient) != 0) throw Failed();
                var rows = new List<string[]>();
                while (true)
                {
                    int step = sqlite3_step(statement);
                    if (step == Done) return rows;
                    if (step != Row) throw Failed();
                    var row = new string[columns];
                    for (int column = 0; column < columns; column++)
                    {
                        IntPtr text = sqlite3_column_text(statement, column);
                        if (text == IntPtr.Zero) continue;
                        byte[] bytes = new byte[sqlite3_column_bytes(statement, column)];
                        Marshal.Copy(text, bytes, 0, bytes.Length);
                        row[column] = Encoding.UTF8.GetString(bytes);
                    }
                    rows.Add(row);
                }
            }
            finally { sqlite3_finalize(statement); }
        }

        public void Dispose()
        {
            if (db != IntPtr.Zero) sqlite3_close(db);
            db = IntPtr.Zero;
        }

        private static InvalidOperationException Failed()
        {
            return new InvalidOperationException("The Codex state database could not be read.");
        }
    }
}
