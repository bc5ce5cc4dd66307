/*
 * Copies one stream into another in fixed-size chunks, checking the cancellation token on each
 * read and write and reporting the running byte total after every write.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
	public static class StreamExtensions
	{
		public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, CancellationToken cancellationToken, IProgress<long> progress = null)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (!source.CanRead)
				throw new ArgumentException("Has to be readable", "source");
			if (destination == null)
				throw new ArgumentNullException("destination");
			if (!destination.CanWrite)
				throw new ArgumentException("Has to be writable", "destination");
			if (bufferSize < 0)
				throw new ArgumentOutOfRangeException("bufferSize");

			var buffer = new byte[bufferSize];
			long totalBytesRead = 0;
			int bytesRead;
			// A zero-byte read means end of stream and ends the loop.
			while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
			{
				await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
				totalBytesRead += bytesRead;
				// Reports the cumulative count, e.g. 81920 then 163840, not each chunk's size.
				progress?.Report(totalBytesRead);
			}
		}
	}
}
