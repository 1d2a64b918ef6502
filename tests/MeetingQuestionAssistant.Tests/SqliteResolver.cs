using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;

namespace MeetingQuestionAssistant.Tests;

internal static class SqliteResolver
{
    // The store P/Invokes Windows' own winsqlite3; on Linux the same C API is the system libsqlite3.
    [ModuleInitializer]
    internal static void Initialize()
    {
        NativeLibrary.SetDllImportResolver(typeof(WinSqliteMeetingDataStore).Assembly, (name, assembly, path) =>
            name == "winsqlite3" && !OperatingSystem.IsWindows()
                ? NativeLibrary.Load("libsqlite3.so.0")
                : IntPtr.Zero);
    }
}
