// Stands in for the maker's TestBaseVCI SDK and device: four channels on one simulated bus, traced per port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace TestBaseVCI_CSharp
{
	public static class VCILib
	{
		public const uint VCI_ERR_NO_CHANNEL = 0x1001;
		public const uint VCI_ERR_NO_PORT = 0x1002;
		public const uint VCI_ERR_RX_EMPTY = 0x1003;
		public const uint VCI_ERR_NOT_OWNED = 0x1004;
		public const uint VCI_ERR_BUS_TYPE = 0x1005;
		public const uint VCI_ERR_BAUDRATE = 0x1006;
		public const uint VCI_ERR_NOT_ACTIVE = 0x1007;
		public const uint VCI_ERR_WRONG_BUS = 0x1008;
		public const byte BUS_CAN = 0, BUS_LIN = 2, BUS_CANFD = 3;
		public const int CHANNEL_COUNT = 4;

		private class Channel
		{
			public bool bActive;
			public byte ucBusType;
			public bool bTrace;
			public bool bResistor;
			public Lin_Node[] schedule = new Lin_Node[0];
			public Dictionary<uint, LinMsg> responses = new Dictionary<uint, LinMsg>();
		}

		private class Port
		{
			public ulong ulChannels;
			public Stopwatch watch = Stopwatch.StartNew();
			public Queue<RxService> services = new Queue<RxService>();

			public bool Owns(int nChl) { return nChl >= 1 && nChl <= CHANNEL_COUNT && (ulChannels & (1UL << (nChl - 1))) != 0; }
		}

		private static readonly object s_lock = new object();
		private static readonly Channel[] s_channels = Enumerable.Range(0, CHANNEL_COUNT).Select(n => new Channel()).ToArray();
		private static readonly Dictionary<UIntPtr, Port> s_ports = new Dictionary<UIntPtr, Port>();
		private static uint s_unLastPort;

		public static uint H3GetDriverConfig(ref H3DriverConfig config, string szReserved)
		{
			config.nChannelCount = CHANNEL_COUNT;
			config.h3Channels = new H3Channel[CHANNEL_COUNT];
			for (int i = 0; i < CHANNEL_COUNT; i++) {
				config.h3Channels[i].szHwName = "TestBaseVCI";
				config.h3Channels[i].ucChannelIndex = (byte)(i + 1);
			}
			return 0;
		}

		public static uint H3OpenPort(ref UIntPtr port, ulong ulChannels)
		{
			port = UIntPtr.Zero;
			if ((ulChannels >> CHANNEL_COUNT) != 0) return VCI_ERR_NO_CHANNEL;
			lock (s_lock) {
				port = (UIntPtr)(++s_unLastPort);
				s_ports[port] = new Port { ulChannels = ulChannels };
			}
			return 0;
		}

		private static uint FindChannel(UIntPtr port, byte nChl, out Channel channel)
		{
			channel = null;
			if (!s_ports.TryGetValue(port, out Port owner)) return VCI_ERR_NO_PORT;
			if (!owner.Owns(nChl)) return VCI_ERR_NOT_OWNED;
			channel = s_channels[nChl - 1];
			return 0;
		}

		private static uint FindActive(UIntPtr port, byte nChl, out Channel channel, params byte[] aucBusTypes)
		{
			uint ret = FindChannel(port, nChl, out channel);
			if (ret != 0) return ret;
			if (!channel.bActive) return VCI_ERR_NOT_ACTIVE;
			if (aucBusTypes.Length > 0 && !aucBusTypes.Contains(channel.ucBusType)) return VCI_ERR_WRONG_BUS;
			return 0;
		}

		public static uint H3ActiveChannel(UIntPtr port, byte nChl, CHANNEL_BUS_PARAMS busParams)
		{
			lock (s_lock) {
				uint ret = FindChannel(port, nChl, out Channel channel);
				if (ret != 0) return ret;
				uint unBaudrate;
				switch (busParams.ucBusType) {
					case BUS_CAN: unBaudrate = busParams.canParam.unBaudrate; break;
					case BUS_LIN: unBaudrate = busParams.linParam.unBaudrate; break;
					case BUS_CANFD: unBaudrate = Math.Min(busParams.canFdParam.unAbrBaudrate, busParams.canFdParam.unDbrBaudrate); break;
					default: return VCI_ERR_BUS_TYPE;
				}
				if (unBaudrate == 0) return VCI_ERR_BAUDRATE;
				channel.ucBusType = busParams.ucBusType;
				channel.bActive = true;
				return 0;
			}
		}

		public static uint H3StartStopBusTrace(UIntPtr port, byte nChl, bool bStart, uint unReserved)
		{
			lock (s_lock) {
				uint ret = FindActive(port, nChl, out Channel channel);
				if (ret == 0) channel.bTrace = bStart;
				return ret;
			}
		}

		public static uint H3CANSetResistor(UIntPtr port, byte nChl, bool bEnable)
		{
			return SetResistor(port, nChl, bEnable);
		}

		public static uint H3LINSetResistor(UIntPtr port, byte nChl, bool bEnable)
		{
			return SetResistor(port, nChl, bEnable);
		}

		private static uint SetResistor(UIntPtr port, byte nChl, bool bEnable)
		{
			lock (s_lock) {
				uint ret = FindActive(port, nChl, out Channel channel);
				if (ret == 0) channel.bResistor = bEnable;
				return ret;
			}
		}

		private static RxService NewService(HardwareServiceType type)
		{
			RxService service = new RxService();
			service.nServiceType = (uint)type;
			service.canTrace.ucData = new byte[64];
			service.linTrace.ucData = new byte[8];
			return service;
		}

		// every other active channel of the sender's kind (CAN and CAN FD are one) with its trace on receives the frame
		private static void PutOnBus(Channel sender, RxService service)
		{
			for (int i = 0; i < CHANNEL_COUNT; i++) {
				Channel receiver = s_channels[i];
				if (receiver == sender || !receiver.bActive || !receiver.bTrace || (receiver.ucBusType == BUS_LIN) != (sender.ucBusType == BUS_LIN)) continue;
				foreach (Port owner in s_ports.Values.Where(p => p.Owns(i + 1))) {
					uint unTimestamp = (uint)(owner.watch.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond);
					service.canTrace.unTimestamp = unTimestamp;
					service.linTrace.unTimestamp = unTimestamp;
					owner.services.Enqueue(service);
				}
			}
		}

		public static uint H3CANSetOneTimeTxMsgNoResp(UIntPtr port, byte nChl, CanMsg canMsg)
		{
			lock (s_lock) {
				uint ret = FindActive(port, nChl, out Channel sender, BUS_CAN, BUS_CANFD);
				if (ret != 0) return ret;
				RxService service = NewService(HardwareServiceType.VCI_RECEIVE_CAN_DATA);
				service.canTrace.ucTag = 0x01;
				service.canTrace.unCanId = canMsg.unCanId;
				service.canTrace.ucDLC = canMsg.ucDLC;
				Array.Copy(canMsg.ucData, service.canTrace.ucData, Math.Min(canMsg.ucData.Length, service.canTrace.ucData.Length));
				PutOnBus(sender, service);
				return 0;
			}
		}

		public static uint H3LINSetScheduleTable(UIntPtr port, byte nChl, byte ucCount, Lin_Node[] linNodes)
		{
			lock (s_lock) {
				uint ret = FindActive(port, nChl, out Channel channel, BUS_LIN);
				if (ret == 0) channel.schedule = linNodes.Take(ucCount).ToArray();
				return ret;
			}
		}

		public static uint H3LINSetTxMsgs(UIntPtr port, byte nChl, byte ucCount, LinMsg[] linMsgs)
		{
			lock (s_lock) {
				uint ret = FindActive(port, nChl, out Channel sender, BUS_LIN);
				if (ret != 0) return ret;
				foreach (LinMsg linMsg in linMsgs.Take(ucCount)) {
					LinMsg response = linMsg;
					response.data = (byte[])linMsg.data.Clone();
					sender.responses[linMsg.unCanId] = response;
				}
				foreach (Lin_Node node in sender.schedule) {
					if (!sender.responses.TryGetValue(node.unCanId, out LinMsg response)) continue;
					RxService service = NewService(HardwareServiceType.VCI_RECEIVE_LIN_DATA);
					service.linTrace.unId = node.unCanId;
					service.linTrace.ucDLC = response.ucDLC;
					Array.Copy(response.data, service.linTrace.ucData, Math.Min(response.data.Length, service.linTrace.ucData.Length));
					PutOnBus(sender, service);
				}
				return 0;
			}
		}

		public static uint H3LINClear(UIntPtr port, byte nChl, byte ucReserved)
		{
			lock (s_lock) {
				uint ret = FindActive(port, nChl, out Channel channel, BUS_LIN);
				if (ret != 0) return ret;
				channel.schedule = new Lin_Node[0];
				channel.responses.Clear();
				return 0;
			}
		}

		public static uint H3GetRxService(UIntPtr port, IntPtr pServices, ref uint num)
		{
			lock (s_lock) {
				if (!s_ports.TryGetValue(port, out Port owner)) { num = 0; return VCI_ERR_NO_PORT; }
				if (owner.services.Count == 0) { num = 0; return VCI_ERR_RX_EMPTY; }
				int sz = Marshal.SizeOf(typeof(RxService));
				uint unCount = 0;
				for (; unCount < num && owner.services.Count > 0; unCount++)
					Marshal.StructureToPtr(owner.services.Dequeue(), pServices + (int)unCount * sz, false);
				num = unCount;
				return 0;
			}
		}
	}
}
