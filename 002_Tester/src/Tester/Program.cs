/*
 * Runs a console check of CTestBase by building test information from the runtime and OS
 * descriptions and opening a log in the current folder. It then reports each getter's value,
 * passing a flag that is true when the value is empty or zero. It ends by calling the response
 * suppress and unsuppress methods.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TestBaseVCI_CSharp;

public static class Program
{
    public static bool g_bTrace = false;

    public static void Main()
    {
        String szTemp;

        tsTestInformation TI =
            new tsTestInformation("CSharp-Tester.exe", System.DateTime.Now,
            RuntimeInformation.FrameworkDescription,
            "Starting test for " + RuntimeInformation.OSDescription + " using " +
            RuntimeInformation.OSArchitecture + "/" +
            RuntimeInformation.ProcessArchitecture +
            " platforms.\nAssumes current folder is '" + System.IO.Path.GetFullPath(".") +
            "'.");
        CTestBase Test = new CTestBase(TI);

        Test.OpenReportFile(System.IO.Path.GetFullPath(".") + "\\TestBase.log");
        // Set to true whenever the test base's m_szTrc string is non-empty once the report file
        // has been opened.
        g_bTrace = "" != Test.m_szTrc;

        Test.Get_c_szOSName(out szTemp);
        // The final argument is true only when the out string is empty.
        Test.Report(0, 0, 0, "TestBase.Get_c_szOSName   Standard Out '" + szTemp + "'.", 0, szTemp.Length <= 0);
        Test.Report(0, 0, 0, "TestBase.Get_c_szOSName   Additional Output '" + Test.Get_c_szOSName() + "'.");
        // Handles are printed as 16 hex digits, and the flag is true when the handle is zero.
        Test.Report(0, 0, 0, "TestBase.Get_c_pMemDC     '" + Test.Get_c_pMemDC().ToString("X16") + "'", 0, 0 == Test.Get_c_pMemDC());
        Test.Report(0, 0, 0, "TestBase.Get_c_pBitmap    '" + Test.Get_c_pBitmap().ToString("X16") + "'", 0, 0 == Test.Get_c_pBitmap());
        Test.Report(0, 0, 0, "TestBase.Get_c_pOldObject '" + Test.Get_c_pOldObject().ToString("X16") + "'", 0, 0 == Test.Get_c_pOldObject());
        Test.Report(0, 0, 0, "TestBase.Get_c_pPen       '" + Test.Get_c_pPen().ToString("X16") + "'", 0, 0 == Test.Get_c_pPen());

        Test.Report(0, 0, 0, "TestBase.Get_c_szServer   '" + Test.Get_c_szServer() + "'");
        Test.Report(0, 0, 0, "TestBase.Get_c_szDataBase '" + Test.Get_c_szDataBase() + "'");

        Test.Report_Section("Response.*");
        // Two suppress calls followed by two unsuppress calls exercise repeated calls in balanced
        // order.
        Test.Response_Suppress();
        Test.Response_Suppress();
        Test.Response_Unsuppress();
        Test.Response_Unsuppress();
    }
}
