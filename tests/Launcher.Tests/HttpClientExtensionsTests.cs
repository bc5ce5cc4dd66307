/*
 * Tests the download extension against a one-shot HttpListener on the loopback address, feeding it
 * a seeded random body in flushed 40000-byte writes. Serve picks a free port and answers a single
 * request with the chosen status and either a Content-Length or chunked encoding. It then awaits
 * the server after the download. Each test checks the copied bytes and the progress reports
 * gathered by RecordingProgress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The download job: DownloadAsync against an HTTP server on 127.0.0.1.
	/// </summary>
	public class HttpClientExtensionsTests
	{
		/// <summary>
		/// Records every progress report as it is made.
		/// </summary>
		private class RecordingProgress : IProgress<float>
		{
			/// <summary>
			/// A concurrent queue, since posted reports may arrive on other threads while the test
			/// reads the count.
			/// </summary>
			public ConcurrentQueue<float> Reports { get; } = new ConcurrentQueue<float>();

			public void Report(float value)
			{
				Reports.Enqueue(value);
			}
		}

		[Fact]
		public async Task DownloadAsync_WithContentLength_CopiesBodyAndReportsFractions()
		{
			byte[] body = Body(300000);
			var progress = new RecordingProgress();
			var destination = new MemoryStream();

			await Serve(body, chunked: false, (client, url) => client.DownloadAsync(url, destination, CancellationToken.None, progress));

			Assert.Equal(body, destination.ToArray());
			// the copy's reports are posted; wait for its last one (the whole length) beside the final 1.0
			for (int i = 0; i < 100 && progress.Reports.Count(x => x == 1.0f) < 2; i++)
			{
				await Task.Delay(50);
			}
			// Exactly two reports must equal 1.0, the copy's last one and the final one, so more
			// or fewer fails.
			Assert.Equal(2, progress.Reports.Count(x => x == 1.0f));
			// The lower bound float.Epsilon rejects a zero or negative report, so every report
			// must be a positive fraction.
			Assert.All(progress.Reports, x => Assert.InRange(x, float.Epsilon, 1.0f));
		}

		[Fact]
		public async Task DownloadAsync_WithoutContentLength_CopiesBodyWithoutProgress()
		{
			byte[] body = Body(100000);
			var progress = new RecordingProgress();
			var destination = new MemoryStream();

			await Serve(body, chunked: true, (client, url) => client.DownloadAsync(url, destination, CancellationToken.None, progress));

			Assert.Equal(body, destination.ToArray());
			// Gives any posted reports time to land, so an empty queue means none were made, not
			// that they came late.
			await Task.Delay(200);
			Assert.Empty(progress.Reports);
		}

		[Fact]
		public async Task DownloadAsync_ErrorStatus_ThrowsWithoutWritingTheBody()
		{
			byte[] body = Body(1000);
			var destination = new MemoryStream();

			await Assert.ThrowsAsync<HttpRequestException>(() => Serve(body, chunked: false, (client, url) => client.DownloadAsync(url, destination, CancellationToken.None), HttpStatusCode.NotFound));

			// The destination stays empty, so the 1000-byte body sent with the 404 must not be
			// copied.
			Assert.Empty(destination.ToArray());
		}

		private static byte[] Body(int length)
		{
			var body = new byte[length];
			// Seeding with the length makes the body the same on every run.
			new Random(length).NextBytes(body);
			return body;
		}

		/// <summary>
		/// Serves body once from 127.0.0.1 with status, in several writes, while download runs against it.
		/// </summary>
		private async Task Serve(byte[] body, bool chunked, Func<HttpClient, string, Task> download, HttpStatusCode status = HttpStatusCode.OK)
		{
			// Port 0 lets the OS pick a free port, and the probe stops at once so HttpListener can
			// claim that port in its prefix.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			using (var listener = new HttpListener())
			using (var client = new HttpClient())
			{
				listener.Prefixes.Add($"http://127.0.0.1:{port}/");
				listener.Start();
				Task server = Task.Run(async () =>
				{
					HttpListenerContext context = await listener.GetContextAsync();
					context.Response.StatusCode = (int)status;
					if (chunked)
					{
						context.Response.SendChunked = true;
					}
					else
					{
						context.Response.ContentLength64 = body.Length;
					}
					// For 300000 bytes this makes eight writes, seven of 40000 and a last of
					// 20000, each flushed so the client reads the body in several pieces.
					for (int offset = 0; offset < body.Length; offset += 40000)
					{
						await context.Response.OutputStream.WriteAsync(body, offset, Math.Min(40000, body.Length - offset));
						await context.Response.OutputStream.FlushAsync();
					}
					context.Response.Close();
				});

				await download(client, $"http://127.0.0.1:{port}/Kiosk_1.2.0.0.msi");
				// Awaiting the server surfaces any exception thrown while serving.
				await server;
			}
		}
	}
}
