using System.IO.Compression;
using System.Text;

namespace belbeDor.Utility
{
	public static class ZipUtility
	{
		/// <summary>
		/// Zip içindeki ilk dosyanın UTF-8 metni.
		/// </summary>
		public static async Task<string> UnzipToStringAsync(byte[] zip)
		{
			using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
			using var reader = new StreamReader(archive.Entries[0].Open(), Encoding.UTF8);
			return await reader.ReadToEndAsync();
		}

		/// <summary>
		/// İçeriği fileName adıyla tutan bir zip.
		/// </summary>
		public static async Task<byte[]> AddZipAsync(byte[] content, string fileName)
		{
			using var zip = new MemoryStream();
			using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			using (var entry = archive.CreateEntry(fileName).Open())
			{
				await entry.WriteAsync(content);
			}
			return zip.ToArray();
		}
	}
}
