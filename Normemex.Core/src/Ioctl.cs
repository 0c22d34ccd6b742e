using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Normemex.Core;

/// <summary>
/// What Windows knows about a disk beyond its letter: bus, seek behaviour, hotplug, vendor.
/// </summary>
/// <remarks>
/// One call each to <c>DeviceIoControl</c>, all read-only queries. USB answers whatever the
/// enclosure's translation chip chooses to say, so the answers may be wrong.
/// </remarks>
public sealed record DiskDetails(
	int DriveType,
	int BusType,
	bool RemovableMedia,
	bool DeviceHotplug,
	bool? SolidState,
	string? Vendor,
	string? Product)
{
	/// <summary>
	/// The bus's display name (see <see cref="WindowsDisks.BusName"/>).
	/// </summary>
	public string BusName => WindowsDisks.BusName(BusType);

	/// <summary>
	/// "Vendor Product", or null when the drive announces neither.
	/// </summary>
	public string? MediaName => string.Join(" ",
		new[] { Vendor, Product }.Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } name
			? name : null;
}

/// <summary>
/// P/Invoke shell for the filesystem and device enquiries the drive watcher needs.
/// </summary>
public static class WindowsDisks
{
	/// <summary>GetDriveType: <c>DRIVE_UNKNOWN</c>, the type could not be determined.</summary>
	public const int DriveUnknown = 0;

	/// <summary>GetDriveType: <c>DRIVE_NO_ROOT_DIR</c>, nothing is mounted at this letter.</summary>
	public const int DriveNoRootDir = 1;

	/// <summary>GetDriveType: <c>DRIVE_REMOVABLE</c>, removable media.</summary>
	public const int DriveRemovable = 2;

	/// <summary>
	/// GetDriveType: <c>DRIVE_FIXED</c>. A USB disk often reports this, so treat as ambiguous.
	/// </summary>
	public const int DriveFixed = 3;

	/// <summary>GetDriveType: <c>DRIVE_REMOTE</c>, a network share.</summary>
	public const int DriveRemote = 4;

	/// <summary>GetDriveType: <c>DRIVE_CDROM</c>, an optical drive.</summary>
	public const int DriveCdRom = 5;

	/// <summary>GetDriveType: <c>DRIVE_RAMDISK</c>, a RAM disk.</summary>
	public const int DriveRamDisk = 6;

	/// <summary>IOCTL_STORAGE_QUERY_PROPERTY, with <see cref="StoragePropertyQuery"/>.</summary>
	const uint IoctlStorageQueryProperty = 0x002D1400;

	/// <summary>IOCTL_STORAGE_GET_HOTPLUG_INFO, output-only.</summary>
	const uint IoctlStorageGetHotplugInfo = 0x002D0C14;

	/// <summary>StorageDeviceProperty, the bus and the vendor/product strings.</summary>
	const int StorageDeviceProperty = 0;

	/// <summary>StorageDeviceSeekPenaltyProperty, the HDD-versus-SSD signal.</summary>
	const int StorageDeviceSeekPenaltyProperty = 7;

	/// <summary>PropertyStandardQuery.</summary>
	const int PropertyStandardQuery = 0;

	/// <summary>STORAGE_BUS_TYPE for unidentified media.</summary>
	public const int BusUnknown = 0;

	/// <summary>STORAGE_BUS_TYPE for parallel SCSI.</summary>
	public const int BusScsi = 0x01;

	/// <summary>STORAGE_BUS_TYPE for ATAPI optical drives.</summary>
	public const int BusAtapi = 0x02;

	/// <summary>STORAGE_BUS_TYPE for parallel ATA.</summary>
	public const int BusAta = 0x03;

	/// <summary>STORAGE_BUS_TYPE for FireWire/IEEE-1394.</summary>
	public const int Bus1394 = 0x04;

	/// <summary>STORAGE_BUS_TYPE for IBM Serial Storage Architecture.</summary>
	public const int BusSsa = 0x05;

	/// <summary>STORAGE_BUS_TYPE for Fibre Channel.</summary>
	public const int BusFibre = 0x06;

	/// <summary>STORAGE_BUS_TYPE for USB.</summary>
	public const int BusUsb = 0x07;

	/// <summary>STORAGE_BUS_TYPE for RAID.</summary>
	public const int BusRaid = 0x08;

	/// <summary>STORAGE_BUS_TYPE for iSCSI.</summary>
	public const int BusiScsi = 0x09;

	/// <summary>STORAGE_BUS_TYPE for Serial Attached SCSI.</summary>
	public const int BusSas = 0x0a;

	/// <summary>STORAGE_BUS_TYPE for Serial ATA.</summary>
	public const int BusSata = 0x0b;

	/// <summary>STORAGE_BUS_TYPE for SD cards.</summary>
	public const int BusSd = 0x0c;

	/// <summary>STORAGE_BUS_TYPE for MultiMediaCard.</summary>
	public const int BusMmc = 0x0d;

	/// <summary>STORAGE_BUS_TYPE for virtualised storage such as a Hyper-V VHD.</summary>
	public const int BusVirtual = 0x0e;

	/// <summary>STORAGE_BUS_TYPE for a file-backed virtual disk (VHD and VHDX mounted as volumes).</summary>
	public const int BusFileBackedVirtual = 0x0f;

	/// <summary>STORAGE_BUS_TYPE for Storage Spaces.</summary>
	public const int BusSpaces = 0x10;

	/// <summary>STORAGE_BUS_TYPE for NVMe.</summary>
	public const int BusNvme = 0x11;

	/// <summary>STORAGE_BUS_TYPE for Storage Class Memory.</summary>
	public const int BusScm = 0x12;

	/// <summary>STORAGE_BUS_TYPE for UFS.</summary>
	public const int BusUfs = 0x13;

	/// <summary>
	/// A bus's name for display, or <c>unknown</c> for values without one.
	/// </summary>
	public static string BusName(int bus) => bus switch
	{
		BusUsb => "USB",
		Bus1394 => "FireWire",
		BusSd => "SD card",
		BusMmc => "memory card",
		BusSata => "SATA",
		BusNvme => "NVMe",
		BusAta => "ATA",
		BusAtapi => "ATAPI",
		BusScsi => "SCSI",
		BusSas => "SAS",
		BusRaid => "RAID",
		BusiScsi => "iSCSI",
		BusVirtual => "virtual disk",
		BusFileBackedVirtual => "disk image",
		BusSpaces => "Storage Spaces",
		BusUfs => "UFS",
		_ => "unknown",
	};

	/// <summary>
	/// Whether a volume counts as an external drive.
	/// </summary>
	/// <remarks>
	/// Fixed is accepted for external buses, or when the device declares hotplug or removable media;
	/// virtual disks, disk images and Storage Spaces never count.
	/// </remarks>
	/// <param name="driveType">GetDriveType(), e.g. <see cref="DriveFixed"/>.</param>
	/// <param name="busType">A STORAGE_BUS_TYPE, e.g. <see cref="BusUsb"/>.</param>
	/// <param name="removableMedia">Whether the device declares removable media.</param>
	/// <param name="deviceHotplug">Whether it declares itself hotpluggable.</param>
	/// <param name="isSystemVolume">Whether this is the volume Windows boots from.</param>
	public static bool IsExternal(int driveType, int busType, bool removableMedia, bool deviceHotplug, bool isSystemVolume)
	{
		// The boot volume is checked first, so it is rejected even if it reports itself as
		// removable.
		if (isSystemVolume) return false;
		// Removable counts whatever the bus, even a virtual one, because it returns before the bus
		// exclusion.
		if (driveType == DriveRemovable) return true;
		// Remote, optical, RAM disk, unknown and no-root types never count.
		if (driveType != DriveFixed) return false;
		// Virtual buses are rejected before the flags are checked, so a VHD that declares hotplug
		// or removable media still is not external.
		if (busType is BusVirtual or BusFileBackedVirtual or BusSpaces) return false;
		// A fixed drive needs an external bus or a declared hotplug or removable flag. Internal
		// SATA or NVMe with neither flag stays internal.
		return busType is Bus1394 or BusUsb or BusSd or BusMmc || deviceHotplug || removableMedia;
	}

	/// <summary>
	/// The volume Windows boots from, as a root path.
	/// </summary>
	public static string SystemRoot => Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";

	[DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool GetVolumeInformationW(
		string rootPathName,
		StringBuilder? volumeName,
		int volumeNameSize,
		out uint serialNumber,
		out uint maxComponentLength,
		out uint fileSystemFlags,
		StringBuilder? fileSystemName,
		int fileSystemNameSize);

	/// <summary>
	/// <c>GetVolumeInformationW</c>, or <c>null</c> when nothing answers at the root.
	/// </summary>
	/// <remarks>
	/// The serial is the volume serial number, which changes when the volume is formatted.
	/// </remarks>
	/// <param name="root">A root with its trailing backslash, e.g. <c>E:\</c>.</param>
	[SupportedOSPlatform("windows")]
	public static (string VolumeName, uint Serial, string FileSystem)? VolumeInformation(string root)
	{
		// Each buffer's capacity is passed as its size, so the call cannot write past it.
		var name = new StringBuilder(261);
		var fs = new StringBuilder(261);
		// Failure gives null, for example on a card reader with no card. The component length and
		// flags are discarded.
		return GetVolumeInformationW(root, name, name.Capacity, out var serial, out _, out _, fs, fs.Capacity)
			? (name.ToString(), serial, fs.ToString())
			: null;
	}

	/// <summary>
	/// No SetLastError, because the result is reported only through the return value.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
	static extern uint GetDriveTypeW(string rootPathName);

	/// <summary>
	/// <c>GetDriveTypeW</c>.
	/// </summary>
	/// <param name="root">A root with its trailing backslash, e.g. <c>E:\</c>.</param>
	[SupportedOSPlatform("windows")]
	public static int DriveType(string root) => (int)GetDriveTypeW(root);

	/// <summary>
	/// The field order and 4-byte widths must match STORAGE_PROPERTY_QUERY, so Marshal.SizeOf gives
	/// 12 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct StoragePropertyQuery
	{
		public int PropertyId;
		public int QueryType;
		public uint AdditionalParameters;
	}

	/// <summary>
	/// FILE_SHARE_READ for the attribute-only device handle.
	/// </summary>
	const uint FileShareRead = 0x00000001;

	/// <summary>
	/// FILE_SHARE_WRITE for the attribute-only device handle.
	/// </summary>
	const uint FileShareWrite = 0x00000002;

	/// <summary>
	/// CreateFileW's existing-file disposition.
	/// </summary>
	const uint OpenExisting = 3;

	/// <summary>
	/// CreateFileW, Unicode.
	/// </summary>
	/// <param name="fileName">The <c>\\.\E:</c> device path.</param>
	[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern SafeFileHandle CreateFileW(
		string fileName,
		uint desiredAccess,
		uint shareMode,
		IntPtr securityAttributes,
		uint creationDisposition,
		uint flagsAndAttributes,
		IntPtr templateFile);

	/// <summary>
	/// DeviceIoControl, query shape: property selector in, a property out.
	/// </summary>
	/// <param name="device">The volume handle.</param>
	/// <param name="ioControlCode">IOCTL_STORAGE_QUERY_PROPERTY.</param>
	/// <param name="inBuffer">A <see cref="StoragePropertyQuery"/>.</param>
	/// <param name="inBufferSize">The selector's marshalled size.</param>
	/// <param name="outBuffer">The caller's buffer.</param>
	/// <param name="outBufferSize">Its capacity in bytes.</param>
	/// <param name="bytesReturned">Bytes the device filled in.</param>
	/// <param name="overlapped">Always <c>nint.Zero</c>.</param>
	[DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
	static extern bool DeviceIoControl(
		SafeFileHandle device,
		uint ioControlCode,
		ref StoragePropertyQuery inBuffer,
		int inBufferSize,
		byte[] outBuffer,
		int outBufferSize,
		out int bytesReturned,
		IntPtr overlapped);

	/// <summary>
	/// DeviceIoControl, output-only shape: no input, a structure out.
	/// </summary>
	/// <param name="device">The volume handle.</param>
	/// <param name="ioControlCode">The IOCTL, e.g. IOCTL_STORAGE_GET_HOTPLUG_INFO.</param>
	/// <param name="inBuffer">Always <c>nint.Zero</c>.</param>
	/// <param name="inBufferSize">Always 0.</param>
	/// <param name="outBuffer">The caller's buffer.</param>
	/// <param name="outBufferSize">Its capacity in bytes.</param>
	/// <param name="bytesReturned">Bytes the device filled in.</param>
	/// <param name="overlapped">Always <c>nint.Zero</c>.</param>
	[DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
	static extern bool DeviceIoControlOut(
		SafeFileHandle device,
		uint ioControlCode,
		IntPtr inBuffer,
		int inBufferSize,
		byte[] outBuffer,
		int outBufferSize,
		out int bytesReturned,
		IntPtr overlapped);

	/// <summary>
	/// <para>The volume's device, described well enough for a person to recognise the enclosure.</para>
	/// <para>
	/// Three queries on one handle: STORAGE_DEVICE_PROPERTY gives the bus, the removable flag and the
	/// vendor/product strings; SEEK_PENALTY is the HDD-versus-SSD signal; GetHotplugInfo is read as
	/// output-only.
	/// </para>
	/// </summary>
	[SupportedOSPlatform("windows")]
	public static DiskDetails Details(string root)
	{
		// The drive type is read first, so even the early fallbacks carry it.
		var driveType = DriveType(root);

		// Only a drive-letter root can be opened as a device.
		var volume = root.TrimEnd('\\', '/');
		// For example "E:\" trims to "E:". A mount-folder root fails this check and gets bus 0
		// with no hints.
		if (volume.Length != 2 || volume[1] != ':')
			return new DiskDetails(driveType, BusUnknown, false, false, null, null, null);

		// Access 0 asks for no read or write rights, because the queries only need a handle to the
		// device. Sharing read and write avoids blocking other openers. The handle is disposed
		// after all three queries.
		using var device = CreateFileW($@"\\.\{volume}", 0, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
		// If the open fails, the result keeps the drive type but reports bus unknown, no flags and
		// unknown solid state.
		if (device.IsInvalid)
			return new DiskDetails(driveType, BusUnknown, false, false, null, null, null);

		// These defaults survive whenever a query below fails or returns too little.
		var busType = BusUnknown;
		var removable = false;
		string? vendor = null, product = null;
		var buffer = new byte[1024];
		var query = new StoragePropertyQuery { PropertyId = StorageDeviceProperty, QueryType = PropertyStandardQuery };
		// A return of at least 32 bytes keeps every fixed field read below in range: the bus type
		// at offset 28 ends at byte 31.
		if (DeviceIoControl(device, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(), buffer, buffer.Length, out var got, IntPtr.Zero) && got >= 32)
		{
			// STORAGE_DEVICE_DESCRIPTOR layout: two 4-byte fields, DeviceType and
			// DeviceTypeModifier, then RemovableMedia at byte 10. The vendor and product offsets
			// sit at 12 and 16.
			removable = buffer[10 /*RemovableMedia*/] != 0;
			busType = BitConverter.ToInt32(buffer, 28);
			// The offsets count from the start of the buffer, and zero means the device gave no
			// string. AsciiAt stops at the returned length, so it never reads bytes the device did
			// not fill.
			vendor = AsciiAt(buffer, BitConverter.ToInt32(buffer, 12), got);
			product = AsciiAt(buffer, BitConverter.ToInt32(buffer, 16), got);
		}

		// Null means "not answered", which is distinct from false (a drive that incurs seek
		// penalty).
		bool? solid = null;
		var seek = new byte[16];
		var seekQuery = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
		// DEVICE_SEEK_PENALTY_DESCRIPTOR has two 4-byte fields, then IncursSeekPenalty at byte 8,
		// so 9 returned bytes are enough.
		if (DeviceIoControl(device, IoctlStorageQueryProperty, ref seekQuery, Marshal.SizeOf<StoragePropertyQuery>(), seek, seek.Length, out got, IntPtr.Zero)
			&& got >= 9)
			solid = seek[8] == 0; // IncursSeekPenalty == FALSE is the SSD case

		var deviceHotplug = false;
		var hotplug = new byte[8];
		// STORAGE_HOTPLUG_INFO starts with a 4-byte Size, then MediaRemovable at 4, MediaHotplug
		// at 5 and DeviceHotplug at 6, so 7 returned bytes cover it.
		if (DeviceIoControlOut(device, IoctlStorageGetHotplugInfo, IntPtr.Zero, 0, hotplug, hotplug.Length, out got, IntPtr.Zero)
			&& got >= 7)
			deviceHotplug = hotplug[6] != 0;

		return new DiskDetails(driveType, busType, removable, deviceHotplug, solid, vendor, product);
	}

	/// <summary>
	/// An offset's ASCII string from a packed storage descriptor, or null when there is none.
	/// </summary>
	static string? AsciiAt(byte[] buf, int offset, int length)
	{
		// An offset of zero or less means the string is absent. An offset at or past the returned
		// length lies outside the filled bytes.
		if (offset <= 0 || offset >= length) return null;
		var end = offset;
		while (end < length && buf[end] != 0) end++;
		// Trimming drops padding spaces, so an all-space field becomes null.
		var s = Encoding.ASCII.GetString(buf, offset, end - offset).Trim();
		return s.Length == 0 ? null : s;
	}
}
