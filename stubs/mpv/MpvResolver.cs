// Stands in for libmpv-2.dll off Windows: MpvNative's imports of that name load the glue library built from
// stubs/mpv/mpv.c (libmpv-glue.so beside the program), which passes through to Debian's libmpv.so.2.

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NorviRia.Player;

internal static class MpvResolver
{
    [ModuleInitializer]
    internal static void Register() =>
        NativeLibrary.SetDllImportResolver(typeof(MpvResolver).Assembly, (name, assembly, path) =>
            name == "libmpv-2.dll"
                ? NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "libmpv-glue.so"))
                : 0);
}
