using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shared.Storage.Sqlite
{
	/// <summary>
	/// SQLite here is SQLCipher, the build that encrypts: the system's libsqlcipher (Debian
	/// package libsqlcipher0), set as the SQLite provider when this assembly loads.
	/// </summary>
	internal static class SqlCipherLibrary
	{
		private const string LibraryName = "libsqlcipher.so.0";

		[ModuleInitializer]
		internal static void Initialize()
		{
			SQLitePCL.SQLite3Provider_dynamic_cdecl.Setup("sqlcipher", new FunctionPointers(NativeLibrary.Load(LibraryName)));
			SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_dynamic_cdecl());
		}

		private class FunctionPointers : SQLitePCL.IGetFunctionPointer
		{
			private readonly IntPtr _library;

			public FunctionPointers(IntPtr library)
			{
				_library = library;
			}

			public IntPtr GetFunctionPointer(string name)
			{
				return NativeLibrary.TryGetExport(_library, name, out var pointer) ? pointer : IntPtr.Zero;
			}
		}
	}
}
