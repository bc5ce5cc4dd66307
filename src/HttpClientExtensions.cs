using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
	public static class HttpClientExtensions
	{
		/// <summary>
		/// Reports progress as a fraction from 0 to 1. Without a Content-Length header it copies
		/// with no reports at all.
		/// </summary>
		public static async Task DownloadAsync(this HttpClient client, string requestUri, Stream destination, CancellationToken cancellationToken, IProgress<float> progress = null)
		{
			using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead))
			{
				// an error answer is no update file
				response.EnsureSuccessStatusCode();
				var contentLength = response.Content.Headers.ContentLength;

				using (var download = await response.Content.ReadAsStreamAsync())
				{
					// no progress or no content length, just copy the stream
					if (progress == null || !contentLength.HasValue)
					{
						await download.CopyToAsync(destination);
						return;
					}

					// report progress as a fraction of the content length
					var progressWrapper = new Progress<long>(totalBytes => progress.Report((float)totalBytes / contentLength.Value));
					// 81920-byte reads; e.g. 40960 of 163840 bytes reports 0.25.
					await download.CopyToAsync(destination, 81920, cancellationToken, progressWrapper);
					
					progress.Report(1.0f);
				}
			}
		}
	}
}
