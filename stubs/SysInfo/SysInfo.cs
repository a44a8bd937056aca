/*
 * Stand-in for the licence check that PDFSign's Test() calls, which can't be had.
 * It always answers that there is no licence, so PDFSign stays in trial mode.
 */
namespace SignLib
{
    internal static class SysInfo
    {
        internal static bool CheckInfo(string product)
        {
            return false;
        }
    }
}
