/*
 * Extracts every entry of a zip archive into a folder with DotNetZip, overwriting files already
 * there without prompting.
 */
using System;
using System.Diagnostics;

using Ionic.Zip;

public static partial class ZipExtractor
{
    public static void ExtractZip(string zipToUnpack, string unpackDirectory)
    {
        try
        {
            using (ZipFile zip = ZipFile.Read(zipToUnpack))
            {
                zip.ExtractAll(unpackDirectory, ExtractExistingFileAction.OverwriteSilently);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing or unreadable archive, is only traced; the caller
            // gets no exception or result to detect it.
            Trace.WriteLine(@"exception: UnZipFiles: " + ex.Message);
        }
    }
}
