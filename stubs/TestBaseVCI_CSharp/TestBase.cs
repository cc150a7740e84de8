// Stands in for the maker's TestBase SDK: the report file, system information and response suppression that Tester calls.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TestBaseVCI_CSharp
{
	public struct tsTestInformation
	{
		public string szName;
		public DateTime dtStart;
		public string szFramework;
		public string szDescription;

		public tsTestInformation(string szName, DateTime dtStart, string szFramework, string szDescription)
		{
			this.szName = szName;
			this.dtStart = dtStart;
			this.szFramework = szFramework;
			this.szDescription = szDescription;
		}
	}

	public class CTestBase
	{
		public string m_szTrc = "";

		private tsTestInformation m_TI;
		private StreamWriter m_Report;
		private int m_nSuppress;
		private readonly IntPtr m_pMemDC, m_pBitmap, m_pOldObject, m_pPen;

		public CTestBase(tsTestInformation TI)
		{
			m_TI = TI;
			// off-screen surface: the context holds its default one-pixel bitmap, then selects its own bitmap
			m_pOldObject = Marshal.AllocHGlobal(sizeof(uint));
			m_pMemDC = Marshal.AllocHGlobal(IntPtr.Size);
			Marshal.WriteIntPtr(m_pMemDC, m_pOldObject);
			m_pBitmap = Marshal.AllocHGlobal(sizeof(uint));
			Marshal.WriteIntPtr(m_pMemDC, m_pBitmap);
			m_pPen = Marshal.AllocHGlobal(sizeof(uint));
		}

		public void OpenReportFile(string szFile)
		{
			m_Report = new StreamWriter(szFile.Replace('\\', Path.DirectorySeparatorChar)) { AutoFlush = true };
			m_Report.WriteLine("{0} started {1:yyyy-MM-dd HH:mm:ss} on {2}", m_TI.szName, m_TI.dtStart, m_TI.szFramework);
			m_Report.WriteLine(m_TI.szDescription);
		}

		public void Report(int nNumber1, int nNumber2, int nNumber3, string szText, int nCode = 0, bool bFailed = false)
		{
			WriteLine(string.Format("{0} {1} {2} {3}{4}", nNumber1, nNumber2, nNumber3, szText, bFailed ? " FAILED code " + nCode : ""));
		}

		public void Report_Section(string szSection)
		{
			WriteLine("== " + szSection + " ==");
		}

		private void WriteLine(string szLine)
		{
			Console.WriteLine(szLine);
			m_Report?.WriteLine(szLine);
		}

		public void Get_c_szOSName(out string szOSName) { szOSName = Get_c_szOSName(); }
		public string Get_c_szOSName() { return RuntimeInformation.OSDescription; }
		public IntPtr Get_c_pMemDC() { return m_pMemDC; }
		public IntPtr Get_c_pBitmap() { return m_pBitmap; }
		public IntPtr Get_c_pOldObject() { return m_pOldObject; }
		public IntPtr Get_c_pPen() { return m_pPen; }
		public string Get_c_szServer() { return Environment.GetEnvironmentVariable("TESTBASE_SERVER") ?? ""; }
		public string Get_c_szDataBase() { return Environment.GetEnvironmentVariable("TESTBASE_DATABASE") ?? ""; }

		public void Response_Suppress()
		{
			m_nSuppress++;
			Report(0, 0, 0, "TestBase.Response_Suppress   depth " + m_nSuppress);
		}

		public void Response_Unsuppress()
		{
			bool bFailed = m_nSuppress == 0;
			if (!bFailed) m_nSuppress--;
			Report(0, 0, 0, "TestBase.Response_Unsuppress depth " + m_nSuppress, 0, bFailed);
		}
	}
}
