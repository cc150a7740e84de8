/*
 * An interactive console tester lists the driver's channels and opens one port with access to a
 * send channel and a trace channel. It activates both channels with the same CAN, LIN or CAN FD
 * bus parameters, then runs a sender thread alongside a trace thread. The sender either transmits
 * timed CAN frames with ID 0x710 or, for each LIN frame, loads a one-entry LIN schedule table with
 * a response and clears it again. The trace thread polls received services in batches of up to 100
 * and prints the matching CAN frames and every LIN frame. The two threads share only the port
 * handle and g_bTrace: Main waits for the sender, then ten more seconds, then clears the flag so
 * the trace loop ends and frees its buffer.
 */
using System;
using TestBaseVCI_CSharp;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

public static class Program
{
	/// <summary>
	/// The trace loop reads this on every pass; Main clears it only after the sender has joined and
	/// ten further seconds have passed, which ends Trace.
	/// </summary>
	public static bool g_bTrace = true;

	public static void Main()
	{
		System.Console.WriteLine("本程序为TestBaseVCI硬件设备测试工具，提供报文发送和监听的测试功能。");

		H3DriverConfig config = new H3DriverConfig();
		// Fills config with the hardware channel table; the loop prints the first nChannelCount
		// entries so the user can pick channel numbers.
		VCILib.H3GetDriverConfig(ref config, null);
		for (int i = 0; i < config.nChannelCount; i++) {
			System.Console.WriteLine("{0} {1}", config.h3Channels[i].szHwName, config.h3Channels[i].ucChannelIndex);
		}
		UIntPtr Port = UIntPtr.Zero;
		System.Console.Write("输入报文发送通道号: ");
		byte nChl = Convert.ToByte(System.Console.ReadLine());
		System.Console.Write("输入报文监听通道号: ");
		byte nChl_trace = Convert.ToByte(System.Console.ReadLine());
		ulong channels;
		// Channel numbers are 1-based and map to bits of the access mask, e.g. send 1 and trace 3
		// give 0b101 = 5; equal numbers set a single bit.
		if (nChl == nChl_trace) channels = 1UL << (nChl - 1); else channels = (1UL << (nChl - 1)) | (1UL << (nChl_trace - 1));
		uint ret = VCILib.H3OpenPort(ref Port, channels);
		System.Console.WriteLine("端口{0}目前具有通道{1}和通道{2}的访问权限", Port, nChl, nChl_trace);

		CHANNEL_BUS_PARAMS canParams = new CHANNEL_BUS_PARAMS();
		System.Console.Write("输入激活的通道类型: 0-can, 2-lin, 3-canfd:");
		byte channelType = Convert.ToByte(System.Console.ReadLine());
		// Only type codes 0, 2 and 3 fill in parameters; any other value leaves canParams at its
		// defaults, and the same canParams activates both channels.
		if(channelType == 0){
			canParams.ucBusType = 0;
			canParams.canParam.ucListenFlag = 0;
			canParams.canParam.unBaudrate = 500000;
			canParams.canParam.ucSamplePoint = 0;
		} else if(channelType == 2){
			canParams.ucBusType = 2;
			canParams.linParam.uLinVersion = 0;
			canParams.linParam.unBaudrate = 19200;
		}
		else if(channelType == 3){
			canParams.ucBusType = 3;
			canParams.canFdParam.ucListenFlag = 0;
			canParams.canFdParam.unAbrBaudrate = 500000;
			canParams.canFdParam.ucAbrSamplePoint = 0;
			canParams.canFdParam.unDbrBaudrate = 2000000;
			canParams.canFdParam.ucDbrSamplePoint = 0;
		}

		ret = VCILib.H3ActiveChannel(Port, nChl, canParams);
		System.Console.WriteLine("激活通道{0}返回{1:X}", nChl, ret);
		// Tracing also starts on the send channel; a failure here, like a failed activation of
		// nChl, is only printed, while a failed trace-channel activation ends Main.
		ret = VCILib.H3StartStopBusTrace(Port, nChl, true, 0);
		if (ret != 0) System.Console.WriteLine("启动通道{0}监听失败，错误码{1:X}", nChl, ret);

		ret = VCILib.H3ActiveChannel(Port, nChl_trace, canParams);
		System.Console.WriteLine("激活通道{0}返回{1:X}", nChl_trace, ret);
		if (ret != 0) return;

		//设置终端匹配电阻
		if(channelType == 0 || channelType == 3){
			VCILib.H3CANSetResistor(Port, nChl, true);
			VCILib.H3CANSetResistor(Port, nChl_trace, true);
		}else{
			VCILib.H3LINSetResistor(Port, nChl, true);
			if(nChl != nChl_trace)
				VCILib.H3LINSetResistor(Port, nChl_trace, false);
		}

		Thread.Sleep(500);

		Thread sndThread = null;
		
		// 根据通道类型决定发送报文或设置LIN表
		if(channelType == 0 || channelType == 3)
		{
			System.Console.Write("输入报文发送间隔(us): ");
			uint dt = Convert.ToUInt32(System.Console.ReadLine());
			System.Console.Write("输入报文发送条数: ");
			uint sum = Convert.ToUInt32(System.Console.ReadLine());

			CanMsg canMsg = new CanMsg();
			canMsg.unCanId = 0x710;
			canMsg.ucTag = 0;
			canMsg.ucBRS = 0;
			canMsg.ucEDL = 0;
			canMsg.ucDLC = 8;
			// The buffer holds 64 bytes but DLC is 8, so SendMsgs only rewrites the first eight.
			canMsg.ucData = new byte[64];

			sndThread = new Thread(() => SendMsgs(Port, nChl, canMsg, dt, sum));
		}
		else
		{
			// LIN总线处理 - 创建一个LIN消息并发送
			LinMsg linMsg = new LinMsg();
			linMsg.unCanId = 0x10;  // 使用标准LIN ID
			linMsg.ucDLC = 8;
			linMsg.data = new byte[8];
			for (int i = 0; i < linMsg.ucDLC; i++) {
				linMsg.data[i] = (byte)(i);
			}
			
			uint dt = 50000;
			uint sum = 100;
			
			// The ternary raises any interval under 50000 µs to 50000, so with the fixed values
			// here 100 LIN frames go out about 50 ms apart.
			sndThread = new Thread(() => SendLinFrameMsgs(Port, nChl, linMsg, dt<50000 ? 50000 : dt, sum));
		}

		Thread traceThread = new Thread(() => Trace(Port, nChl_trace));

		sndThread.Start();
		traceThread.Start();

		sndThread?.Join();

		// These ten seconds let the trace thread drain frames still arriving before g_bTrace is
		// cleared.
		Thread.Sleep(10000);
		g_bTrace = false;

		traceThread.Join();
		System.Console.WriteLine("接收线程运行已经结束");
	}

	/// <summary>
	/// 报文监听线程业务函数
	/// </summary>
	/// <param name="port">端口句柄</param>
	/// <param name="nChl">监听的通道号</param>
	static void Trace(UIntPtr port, byte nChl)
	{
		UInt32 ret = VCILib.H3StartStopBusTrace(port, nChl, true, 0);
		if (ret != 0) System.Console.WriteLine("启动通道监听失败，错误码{0:X}\n", ret);
		UInt32 total = 0;
		UInt32 num = 100;
		int sz = Marshal.SizeOf(typeof(RxService));

		// 分配足够的非托管内存
		var unmanagedServices = Marshal.AllocHGlobal(sz * (int)num);
		try
		{   
			while (g_bTrace)
			{
				// num is both capacity and result: it is reset to 100 before every call, matching
				// the buffer size, and afterwards holds the count actually returned.
				num = 100;

				ret = VCILib.H3GetRxService(port, unmanagedServices, ref num);
				// 0x1003 is handled as an empty poll, with a 1 ms sleep and a retry and nothing
				// printed; any other non-zero code prints an error and retries at once.
				if (ret == 0x1003)
				{
					Thread.Sleep(1);
					continue;
				}
				else if(ret != 0)
				{
					System.Console.WriteLine("获取监听报文失败");
					continue;
				}
				total += num;
				//遍历服务
				for (int p = 0; p < num; ++p)
				{
					// 计算当前元素的地址
					IntPtr currentPointer = new IntPtr(unmanagedServices.ToInt64() + p * sz);
					// Records are read one at a time at byte offset p * sz, e.g. the third record
					// starts at 2 * sz.
					RxService service = Marshal.PtrToStructure<RxService>(currentPointer);

					// Only CAN receptions with tag 0x01 and ID 0x710, the ID SendMsgs uses, are
					// printed, showing the timestamp and the counter byte data[0].
					if (service.canTrace.ucTag == 0x01 && 
						service.nServiceType == (uint)HardwareServiceType.VCI_RECEIVE_CAN_DATA && 
						service.canTrace.unCanId == 0x710){
						
						System.Console.WriteLine("time={0}, " +
							"data[0]={1}",
							service.canTrace.unTimestamp, 
							service.canTrace.ucData[0]);
					}
					else if (service.nServiceType == (uint)HardwareServiceType.VCI_RECEIVE_LIN_DATA) //此处可以处理收到的服务为监听LIN总线的报文
					{
						System.Console.WriteLine(service.linTrace.ToString() + "\n");
					}
				}

				Thread.Sleep(1);
			}
		}
		finally
		{
			// 释放非托管内存
			Marshal.FreeHGlobal(unmanagedServices);
		}
	}

	/// <summary>用于高精度定时器发送延时线程的函数</summary>
	[DllImport("kernel32.dll")]
	private static extern UIntPtr SetThreadAffinityMask(IntPtr handle, UIntPtr mask);
	[DllImport("winmm.dll")]
	private static extern UInt32 timeBeginPeriod(UInt32 period);
	[DllImport("winmm.dll")]
	private static extern UInt32 timeEndPeriod(UInt32 period);

	/// <summary>
	///  循环发送CAN报文
	/// </summary>
	/// <param name="port">端口句柄</param>
	/// <param name="nChl">发送报文的通道号</param>
	/// <param name="canMsg">待发送报文配置</param>
	static void SendMsgs(UIntPtr port, byte nChl, CanMsg canMsg, UInt32 dt, UInt32 sum)
	{
		Console.WriteLine("报文发送线程启动");

		// Sets the system timer resolution to 1 ms for the send loop; timeEndPeriod(1) at the end
		// undoes it.
		timeBeginPeriod(1);
		Stopwatch stopwatch = Stopwatch.StartNew();
		long nowTicks;
		// Integer division, e.g. a Frequency of 10,000,000 gives 10 ticks per microsecond, so
		// elapsed ticks divided by it give whole microseconds.
		long ticksPerUs = Stopwatch.Frequency / 1000000; // 每微秒对应的ticks数
		long delayUs;
		long beforeDelayUs = 0;
		UInt64 i = 0;
		while (i++ < sum)
		{
			// Spins on the stopwatch without sleeping until more than dt microseconds have passed
			// since the last send, e.g. dt = 1000 sends at 1001 µs or later; beforeDelayUs starts
			// at 0, so the first frame also waits dt.
			while (true)//从新一轮开始执行代码
			{
				nowTicks = stopwatch.ElapsedTicks;
				delayUs = nowTicks / ticksPerUs;
				if (delayUs - beforeDelayUs > dt)
				{
					// i was already incremented by the loop condition, so frames carry 1, 2, 3 and
					// so on; byte 0 wraps every 256 frames (frame 256 sends 0), while bytes 1 to 7
					// are random.
					beforeDelayUs = delayUs;
					//发送我们的消息
					canMsg.ucData[0] = (byte)(i & 0xff);
					//【更好的测试方法是充分利用报文电平，增加各比特位的跳变，如扫描场的0，11111，直到数据场的1，00000】或采用随机数，但可能导致终端降低速率
					Random random = new Random();
					for (int j = 1; j < 8; j++)
					{
						canMsg.ucData[j] = (byte)random.Next();
					}

					// A failed send is printed but still counts toward sum; it is not retried.
					UInt32 ret = VCILib.H3CANSetOneTimeTxMsgNoResp(port, nChl, canMsg);
					if (ret != 0) Console.WriteLine("发送报文失败: {0}", ret);
					break;
				}
			}
		}

		//解除高精定时器
		timeEndPeriod(1);
		Console.WriteLine("报文发送线程结束");
	}

	/// <summary>
	/// 发送LIN报文
	/// </summary>
	/// <param name="port">端口句柄</param>
	/// <param name="nChl">发送报文的通道号</param>
	static void SendLinMsgs(UIntPtr port, byte nChl)
	{
		Console.WriteLine("LIN报文发送开始设置");
		
		// LIN Slave对象（在LIN中为Lin_ID，该结构体用于设置LIN总线调度表）
		Lin_Node[] linNodes = new Lin_Node[10];
		// The schedule uses LIN IDs 1 to 10, each with 8 data bytes and delay value 10;
		// H3LINSetTxMsgs then supplies responses for the same IDs, each carrying bytes 1 to 8.
		for (int i = 0; i < linNodes.Length; i++) {
			linNodes[i] = new Lin_Node();
			linNodes[i].unCanId = (byte)(i+1);
			linNodes[i].ucDLC = 8;
			linNodes[i].unDelay = 10;
		}
		// 设置LIN调度表
		uint ret = VCILib.H3LINSetScheduleTable(port, nChl, (byte)linNodes.Length, linNodes);
		System.Console.WriteLine("设置调度表返回{0:X}", ret);
		
		// 设置响应报文的数据
		LinMsg[] linMsgs = new LinMsg[10];
		for (int i = 0; i < linMsgs.Length; i++) {
			linMsgs[i] = new LinMsg();
			linMsgs[i].unCanId = (byte)(i+1);
			linMsgs[i].ucDLC = 8;
			linMsgs[i].data = new byte[8];
			
			// 设置每个响应报文的数据
			for (int j = 0; j < linMsgs[i].data.Length; j++) {
				linMsgs[i].data[j] = (byte)(j+1);
			}
		}
		
		ret = VCILib.H3LINSetTxMsgs(port, nChl, (byte)linMsgs.Length, linMsgs);
		System.Console.WriteLine("设置响应返回{0:X}", ret);
		
		System.Console.WriteLine("LIN报文发送设置完成");
	}

	/// <summary>
	///  设置LIN总线调度表并持续设置报文并发送
	/// </summary>
	/// <param name="port">端口句柄</param>
	/// <param name="nChl">发送报文的通道号</param>
	/// <param name="linMsg">待发送的LIN报文</param>
	/// <param name="dt">每隔多久发送新报文</param>
	/// <param name="sum">总共的发送数量</param>
	static void SendLinFrameMsgs(UIntPtr port, byte nChl, LinMsg linMsg, UInt32 dt, UInt32 sum)
	{
		Console.WriteLine("LIN单帧报文发送线程启动，计划发送{0}帧，间隔{1}微秒", sum, dt);
		if (dt < 50000) // 至少50ms，确保调度表传递和响应报文更新的稳定性
		{
			Console.WriteLine("警告：设置周期低于50ms可能影响发送效果");
		}
		
		timeBeginPeriod(1);
		Stopwatch stopwatch = Stopwatch.StartNew();
		long nowTicks;
		long ticksPerUs = Stopwatch.Frequency / 1000000; // 每微秒对应的ticks数
		long delayUs;
		long beforeDelayUs = 0;
		
		// 创建调度表（只设置一个节点）
		Lin_Node[] linNodes = new Lin_Node[1];
		// The schedule and response arrays each hold one entry taken from linMsg, so the table
		// names exactly the ID whose data is loaded in the loop.
		linNodes[0].unCanId = linMsg.unCanId;
		linNodes[0].ucDLC = linMsg.ucDLC;
		linNodes[0].unDelay = 10;
		
		// 创建响应报文数组（只设置一个报文）
		LinMsg[] linMsgs = new LinMsg[1];
		linMsgs[0] = linMsg;
		
		// 发送指定数量的LIN单帧报文
		UInt32 i = 0;
		try {
			while (i++ < sum)
			{
				while (true)
				{
					nowTicks = stopwatch.ElapsedTicks;
					delayUs = nowTicks / ticksPerUs;
					
					if (delayUs - beforeDelayUs > dt)
					{
						// Each slot runs three steps in order: load the one-entry schedule, load
						// the response whose byte 0 is the frame counter (1 for the first frame,
						// wrapping after 255), then clear the table. Failures are only printed,
						// and the slot still counts.
						beforeDelayUs = delayUs;
						
						// 设置单个节点的调度表
						// LIN标准中建议不要在总线上并发多个调度表，因为数据场报文的传输可能会存在冲突
						UInt32 ret = VCILib.H3LINSetScheduleTable(port, nChl, 1, linNodes);
						if (ret != 0) Console.WriteLine("设置调度表失败: 0x{0:X}", ret);
						
						// 设置报文数据（每次修改第一个字节为序号）
						linMsgs[0].data[0] = (byte)i;
						ret = VCILib.H3LINSetTxMsgs(port, nChl, 1, linMsgs);
						if (ret != 0) Console.WriteLine("设置响应报文失败: 0x{0:X}", ret);
						
						// 为了只发送一次该单帧报文，立即清空调度表
						ret = VCILib.H3LINClear(port, nChl, 0);
						if (ret != 0) Console.WriteLine("清空调度表失败: 0x{0:X}", ret);
						
						break;
					}
				}
			}
		}
		finally {
			// 发送完成后清空调度表
			VCILib.H3LINClear(port, nChl, 0);
			// This runs even if a call in the loop throws, so the table is cleared and the timer
			// resolution is restored.
			timeEndPeriod(1);
			Console.WriteLine("LIN报文发送线程结束");
		}
	}
}
