using System;
using System.Runtime.InteropServices;

namespace Evriza.Drop;

/// <summary>
/// Bladwijzers met toegang (security-scoped bookmarks) voor de appsandbox: zo blijft een gekozen map ook
/// na een nieuwe start bereikbaar. Als tekst (base64) bewaard; buiten macOS zijn er geen.
/// </summary>
public static class MacBladwijzer
{
    private const long MetToegang = 1 << 11;        // NSURLBookmarkCreationWithSecurityScope
    private const long OpenMetToegang = 1 << 10;    // NSURLBookmarkResolutionWithSecurityScope

    /// <summary>Een bladwijzer van de map als base64, of null.</summary>
    public static string? Maak(string pad)
    {
        if (!Uitvoer.IsMac) return null;
        try
        {
            IntPtr data = MacSysteem.Zend(MacSysteem.Url(pad), "bookmarkDataWithOptions:includingResourceValuesForKeys:relativeToURL:error:",
                (IntPtr)MetToegang, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (data == IntPtr.Zero) return null;
            return MacSysteem.Tekst(MacSysteem.Zend(data, "base64EncodedStringWithOptions:", IntPtr.Zero));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Lost de bladwijzer op en begint de toegang tot de map. Geeft het pad, of null/"" als de bladwijzer
    /// verouderd is of de toegang geweigerd wordt.
    /// </summary>
    public static string? Open(string bladwijzer)
    {
        if (!Uitvoer.IsMac || string.IsNullOrEmpty(bladwijzer)) return null;
        IntPtr verouderd = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt64(verouderd, 0);
            IntPtr data = MacSysteem.Zend(MacSysteem.Zend(MacSysteem.Klasse("NSData"), "alloc"),
                "initWithBase64EncodedString:options:", MacSysteem.NSTekst(bladwijzer), IntPtr.Zero);
            if (data == IntPtr.Zero) return null;
            IntPtr url = MacSysteem.Zend(MacSysteem.Klasse("NSURL"), "URLByResolvingBookmarkData:options:relativeToURL:bookmarkDataIsStale:error:",
                data, (IntPtr)OpenMetToegang, IntPtr.Zero, verouderd, IntPtr.Zero);
            MacSysteem.Zend(data, "release");
            if (url == IntPtr.Zero || Marshal.ReadByte(verouderd) != 0) return "";
            if (!MacSysteem.Ja(MacSysteem.Zend(url, "startAccessingSecurityScopedResource"))) return "";
            return MacSysteem.Tekst(MacSysteem.Zend(url, "path"));
        }
        catch (Exception) { return null; }
        finally { Marshal.FreeHGlobal(verouderd); }
    }
}
