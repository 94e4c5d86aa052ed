// Stand-in for SQLitePCLRaw.bundle_e_sqlcipher (not served by NuGet): SQLitePCL.Batteries_V2.Init()
// hands every SQLite call to Debian's SQLCipher (libsqlcipher.so.0, apt package libsqlcipher0)
// through SQLitePCLRaw.provider.dynamic_cdecl.
namespace SQLitePCL
{
    sealed class SqlCipherExports(IntPtr handle) : IGetFunctionPointer
    {
        public IntPtr GetFunctionPointer(string name) =>
            System.Runtime.InteropServices.NativeLibrary.TryGetExport(handle, name, out var p) ? p : IntPtr.Zero;
    }

    public static class Batteries_V2
    {
        private static bool _done;

        public static void Init()
        {
            if (_done) return;
            SQLite3Provider_dynamic_cdecl.Setup("sqlcipher",
                new SqlCipherExports(System.Runtime.InteropServices.NativeLibrary.Load("libsqlcipher.so.0")));
            raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
            _done = true;
        }
    }
}
