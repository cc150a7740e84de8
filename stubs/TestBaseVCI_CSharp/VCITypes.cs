// Stands in for the maker's TestBaseVCI SDK and device: the types that the VCILib calls take and give.
using System.Runtime.InteropServices;

namespace TestBaseVCI_CSharp
{
	public struct H3Channel
	{
		public string szHwName;
		public byte ucChannelIndex;
	}

	public struct H3DriverConfig
	{
		public int nChannelCount;
		public H3Channel[] h3Channels;
	}

	public struct CAN_PARAMS
	{
		public byte ucListenFlag;
		public uint unBaudrate;
		public byte ucSamplePoint;
	}

	public struct LIN_PARAMS
	{
		public uint uLinVersion;
		public uint unBaudrate;
	}

	public struct CANFD_PARAMS
	{
		public byte ucListenFlag;
		public uint unAbrBaudrate;
		public byte ucAbrSamplePoint;
		public uint unDbrBaudrate;
		public byte ucDbrSamplePoint;
	}

	public struct CHANNEL_BUS_PARAMS
	{
		public byte ucBusType;
		public CAN_PARAMS canParam;
		public LIN_PARAMS linParam;
		public CANFD_PARAMS canFdParam;
	}

	public struct CanMsg
	{
		public uint unCanId;
		public byte ucTag;
		public byte ucBRS;
		public byte ucEDL;
		public byte ucDLC;
		public byte[] ucData;
	}

	public struct LinMsg
	{
		public uint unCanId;
		public byte ucDLC;
		public byte[] data;
	}

	public struct Lin_Node
	{
		public uint unCanId;
		public byte ucDLC;
		public uint unDelay;
	}

	public enum HardwareServiceType : uint
	{
		VCI_RECEIVE_CAN_DATA = 1,
		VCI_RECEIVE_LIN_DATA = 2,
	}

	public struct CanTrace
	{
		public byte ucTag;
		public uint unCanId;
		public uint unTimestamp;
		public byte ucDLC;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public byte[] ucData;
	}

	public struct LinTrace
	{
		public uint unId;
		public byte ucDLC;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] ucData;
		public uint unTimestamp;

		public override string ToString()
		{
			return string.Format("LIN id=0x{0:X2}, DLC={1}, data={2}, time={3}", unId, ucDLC, string.Join(" ", ucData), unTimestamp);
		}
	}

	public struct RxService
	{
		public uint nServiceType;
		public CanTrace canTrace;
		public LinTrace linTrace;
	}
}
