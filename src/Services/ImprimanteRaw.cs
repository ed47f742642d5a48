/*
 * Lists installed Windows printers and sends raw bytes to one of them, through P/Invoke calls into
 * winspool.drv. Lister uses the spooler's two-call pattern: it calls EnumPrinters once without a
 * buffer to learn the size needed, then again with a buffer of that size, and reads the
 * PRINTER_INFO_4 records laid end to end in it. Envoyer opens the printer, starts a RAW document
 * and a page, and writes every byte. Each opened step is closed in reverse order inside finally
 * blocks, so an exception never leaves a handle or a job open.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace SyvaLor.Services;

/// <summary>
/// Impression brute (ESC/POS) par le spouleur d'impression de Windows (winspool.drv) : les octets
/// vont tels quels à l'imprimante. Une erreur lève une exception.
/// </summary>
public static class ImprimanteRaw
{
    private const int PRINTER_ENUM_LOCAL = 2;
    private const int PRINTER_ENUM_CONNECTIONS = 4;

    /// <summary>
    /// Sequential Unicode layout matches the wide-character DOC_INFO_1 expected by StartDocPrinter;
    /// pOutputFile is left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDatatype;
    }

    /// <summary>
    /// Field order must match PRINTER_INFO_4 exactly, because Lister steps through the buffer by
    /// the marshalled size of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public string pPrinterName;
        public string? pServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr pPrinterEnum,
        int cbBuf, out int pcbNeeded, out int pcReturned);

    /// <summary>Noms des imprimantes installées (locales et connectées).</summary>
    public static List<string> Lister()
    {
        const int flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        // This first call has no buffer and is expected to fail; only besoin, the byte count
        // required, is kept. A count of zero returns an empty list.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out int besoin, out _);
        var noms = new List<string>();
        if (besoin == 0) return noms;
        IntPtr tampon = Marshal.AllocHGlobal(besoin);
        try
        {
            if (!EnumPrinters(flags, null, 4, tampon, besoin, out _, out int nombre))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Record i starts at i times the struct size; the strings it points to lie elsewhere
            // in the same buffer, freed only after the loop.
            int taille = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < nombre; i++)
                noms.Add(Marshal.PtrToStructure<PRINTER_INFO_4>(tampon + i * taille).pPrinterName);
        }
        finally { Marshal.FreeHGlobal(tampon); }
        return noms;
    }

    /// <summary>Envoie <paramref name="donnees"/> en un travail d'impression brut nommé <paramref name="nomDocument"/>.</summary>
    public static void Envoyer(string imprimante, byte[] donnees, string nomDocument)
    {
        if (!OpenPrinter(imprimante, out IntPtr h, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var doc = new DOC_INFO_1 { pDocName = nomDocument, pDatatype = "RAW" };
            // StartDocPrinter returns a job identifier, zero on failure.
            if (StartDocPrinter(h, 1, ref doc) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(h)) throw new Win32Exception(Marshal.GetLastWin32Error());
                bool ecrit = WritePrinter(h, donnees, donnees.Length, out int ecrits);
                // The error code is read at once, before EndPagePrinter can replace the thread's
                // last error.
                int erreur = Marshal.GetLastWin32Error();
                EndPagePrinter(h);
                // A write that reports fewer bytes than were given is also treated as a failure.
                if (!ecrit || ecrits != donnees.Length) throw new Win32Exception(erreur);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
}
