using LanvoTia;
using CommonNamespace;

namespace PeltaTo
{
	/// <summary>
	/// A device whose archives are files read with function 0x14 (ADI, PC): what FileReader and
	/// ArchiveReader ask of it.
	/// </summary>
	internal interface IArchiveDevice
	{
		TransmitChanel _transmitChanel { get; }
		byte[] BufferArch { get; }
		TypeError ReadFileDescriptor(int file, FileDescriptor fd, ref byte errorcode);
		TypeError ReadArchive(FileDescriptor fd, int recNumber);
		/// <summary>An empty periodic record of the device's own layout.</summary>
		ArchiveCashRecord NewRecord();
	}
}
