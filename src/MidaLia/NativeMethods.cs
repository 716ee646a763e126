/*
 * Declares the native calls and structs that the device code uses: SetupAPI finds HID interfaces
 * and kernel32 opens and talks to them. Blocks from malloc hold the interface detail, the DRC
 * region and the DRC image. The structs mirror the layouts those calls and the device's reply
 * bytes use.
 */
using System;
using System.Runtime.InteropServices;
namespace MidaLia
{
	/// <summary>
	/// The module's native functions: the C runtime, kernel32 and SetupAPI.
	/// </summary>
	internal static unsafe class NativeMethods
	{
		/// <summary>
		/// Each block from malloc is later released with free. Calling free on a null pointer does
		/// nothing, so the first free of a field that is still null is harmless.
		/// </summary>
		[DllImport("msvcrt.dll")]
		public static extern void* malloc(UIntPtr size);

		[DllImport("msvcrt.dll")]
		public static extern void free(void* memory);

		[DllImport("kernel32.dll")]
		public static extern void Sleep(uint milliseconds);

		[DllImport("kernel32.dll")]
		public static extern uint GetLastError();

		/// <summary>
		/// On failure this returns INVALID_HANDLE_VALUE, which SendReceive compares with -1.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern void* CreateFileW(char* fileName, uint desiredAccess, uint shareMode, void* securityAttributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

		[DllImport("kernel32.dll")]
		public static extern int CloseHandle(void* handle);

		[DllImport("kernel32.dll")]
		public static extern int WriteFile(void* file, byte* buffer, uint numberOfBytesToWrite, uint* numberOfBytesWritten, void* overlapped);

		[DllImport("kernel32.dll")]
		public static extern int ReadFile(void* file, byte* buffer, uint numberOfBytesToRead, uint* numberOfBytesRead, void* overlapped);

		[DllImport("setupapi.dll")]
		public static extern void* SetupDiGetClassDevsW(Guid* classGuid, char* enumerator, void* hwndParent, uint flags);

		[DllImport("setupapi.dll")]
		public static extern int SetupDiEnumDeviceInterfaces(void* deviceInfoSet, void* deviceInfoData, Guid* interfaceClassGuid, uint memberIndex, _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData);

		[DllImport("setupapi.dll")]
		public static extern int SetupDiGetDeviceInterfaceDetailW(void* deviceInfoSet, _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData, _SP_DEVICE_INTERFACE_DETAIL_DATA_W* deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, uint* requiredSize, void* deviceInfoData);

		[DllImport("setupapi.dll")]
		public static extern int SetupDiDestroyDeviceInfoList(void* deviceInfoSet);
	}

	/// <summary>
	/// The device's DRC memory region as the device reports it: type, then address and size in
	/// device addresses.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct _MEMORY_REGION
	{
		/// <summary>
		/// With Pack = 1 the struct is 9 bytes: type at offset 0, address at 1, size at 5. Copying
		/// it from reply byte 6 fills it from bytes 6 to 14.
		/// </summary>
		public byte type;

		public uint address;

		public uint size;
	}

	internal struct _SP_DEVICE_INTERFACE_DETAIL_DATA_W
	{
		public uint cbSize;

		/// <summary>
		/// DevicePath is the first char of a null-terminated path that runs past the struct. It is
		/// reached only through a pointer into a malloc block of requiredSize.
		/// </summary>
		public char DevicePath;
	}

	internal struct _SP_DEVICE_INTERFACE_DATA
	{
		public uint cbSize;

		public Guid InterfaceClassGuid;

		public uint Flags;

		/// <summary>
		/// Reserved has the size of a pointer, so sizeof, and with it cbSize, differs between
		/// 32-bit and 64-bit processes.
		/// </summary>
		public UIntPtr Reserved;
	}
}
