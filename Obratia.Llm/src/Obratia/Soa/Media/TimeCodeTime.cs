using System.Runtime.InteropServices;

namespace Obratia.Soa.Media
{
	/// <summary>
	/// Represents a broadcasting time.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct TimeCodeTime
	{
		/// <summary>
		/// Number of hours.
		/// </summary>
		[FieldOffset(0)]
		public byte Hours;
		/// <summary>
		/// Number of minutes.
		/// </summary>
		[FieldOffset(1)]
		public byte Minutes;
		/// <summary>
		/// Number of seconds.
		/// </summary>
		[FieldOffset(2)]
		public byte Seconds;
		/// <summary>
		/// Number of frames.
		/// </summary>
		[FieldOffset(3)]
		public short Frames;
	}
}
