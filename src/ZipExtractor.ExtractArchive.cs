using System;

/// <summary>
/// This class extracts firmware archives
/// </summary>
public static partial class ZipExtractor
{
	#region Methods

	/// <summary>
	/// This method extracts all entries of the archive into the destination folder
	/// </summary>
	public static void ExtractArchive(string filename, string destFolder)
	{
		try
		{
			using (var zip = Ionic.Zip.ZipFile.Read(filename))
			{
				// Existing files in destFolder are overwritten without asking.
				zip.ExtractAll(destFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
			}
		}
		catch (Exception e)
		{
			// Errors are only traced, so callers cannot tell that the extraction failed.
			System.Diagnostics.Trace.WriteLine("UnZipFile: Exception: " + e.Message);
		}
	}
	#endregion
}
