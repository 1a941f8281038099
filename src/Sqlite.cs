/*
 * Declares P/Invoke entry points into the SQLite library that ships with Windows, covering opening
 * and closing, online backup, prepared statements, binding, stepping and error reporting. Callers
 * prepare a statement, bind its parameters, step through it, read columns as UTF-16, and then
 * finalize it.
 */
using System;
using System.Runtime.InteropServices;

namespace RalteNix;

static class Sqlite
{
    /// <summary>
    /// The SQLite build that ships with Windows exports its functions with stdcall, so every import
    /// declares that calling convention.
    /// </summary>
    const string Dll = "winsqlite3.dll";

    /// <summary>
    /// File names pass as byte arrays because sqlite3_open_v2 expects null-terminated UTF-8, so
    /// callers must append the zero byte themselves.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_open_v2(byte[] arquivo, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_errcode(IntPtr db);
    /// <summary>
    /// Online backup works in three steps: init returns a handle, step copies the given number of
    /// pages until it reports done, and finish must always run to release the handle.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr sqlite3_backup_init(IntPtr destino, byte[] bancoDestino,
        IntPtr origem, byte[] bancoOrigem);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_backup_step(IntPtr backup, int paginas);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_backup_finish(IntPtr backup);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_get_autocommit(IntPtr db);
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes,
        out IntPtr stmt, IntPtr resto);
    /// <summary>
    /// Marshaled text lives only for the duration of the call, so the destructor argument must make
    /// SQLite copy it.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_bind_text16(IntPtr stmt, int i, string valor, int bytes, IntPtr destrutor);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_bind_int64(IntPtr stmt, int i, long valor);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_bind_null(IntPtr stmt, int i);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_step(IntPtr stmt);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_column_count(IntPtr stmt);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr sqlite3_column_text16(IntPtr stmt, int i);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr sqlite3_errmsg16(IntPtr db);
}
