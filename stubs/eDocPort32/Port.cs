/*
 * Stand-in for the interop assembly of the virtual printer's port driver (eDocPort32), a device that is not rebuilt.
 * The port object itself comes from libole32.c beside this file.
 */
using System.Runtime.InteropServices;

namespace eDocPort32
{
    [ComImport, Guid("5C4E1F0A-3B7D-4E2A-9C61-0D8F2B7A4E13"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Port
    {
        short GetPrintersCount();
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPrinterNameFromIndex(short index);
    }
}
