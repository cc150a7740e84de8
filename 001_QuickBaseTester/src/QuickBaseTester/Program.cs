/// <summary>
/// Main returns at once; the public static flag starts false.
/// </summary>
public static class Program
{
    public static bool g_bTrace;
    public static void Main()
    {
    }
}
