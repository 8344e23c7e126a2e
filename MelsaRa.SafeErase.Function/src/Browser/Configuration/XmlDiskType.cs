namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models
{
	/// <summary>The kind of a disk, as the reports name it.</summary>
	public enum XmlDiskType
	{
		Unknown,
		HardDisk,
		SolidStateDrive,
		Usb,
	}
}
