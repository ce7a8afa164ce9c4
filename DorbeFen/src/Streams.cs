using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DorbeFen {

	/// <summary>
	/// Extension methods for <see cref="System.IO.Stream"/> and derived classes
	/// </summary>
	public static class Streams {

		/// <summary>
		/// Reads all the bytes from the stream until its end, and returns what was read.
		/// </summary>
		/// <param name="stream">Stream to read bytes from.</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Returns a byte[] containing every byte read from the stream.</returns>
		public static async Task<byte[]> ReadAllBytesAsync(this Stream stream, CancellationToken cancellationToken) {
			using MemoryStream destination = new();
			// A buffer of 64 KiB is used per copy; the copy runs until the source stream reports
			// its end, so a stream that never ends never completes.
			await stream.CopyToAsync(destination, 65536, cancellationToken);
			return destination.ToArray();
		}

		/// <summary>
		/// Reads bytes from the stream until exactly 4 bytes have been read, and returns
		/// an <see cref="int"/> by interpreting those bytes in little-endian order.
		/// </summary>
		/// <param name="stream">Stream to read bytes from.</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Returns 4 bytes form the stream, as an <see cref="int"/></returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="stream"/> does not 
		/// contain 4 bytes.</exception>
		public static async Task<int> ReadIntAsync(this Stream stream, CancellationToken cancellationToken) {
			byte[] bytes = await stream.ReadExactBytesAsync(4, cancellationToken);
			// BitConverter uses the machine's byte order, so the value is little-endian only on
			// little-endian hosts such as x86 and x64.
			return BitConverter.ToInt32(bytes, 0);
		}

		/// <summary>
		/// Reads bytes from the stream until exactly <paramref name="count"/> have been read, and returns
		/// what was read.
		/// </summary>
		/// <param name="stream">Stream to read bytes from.</param>
		/// <param name="count">Total count of bytes to read.</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Returns a byte[] always of size <paramref name="count"/></returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="stream"/> does not 
		/// contain the required number of bytes to fill <paramref name="count"/>.</exception>
		public static async Task<byte[]> ReadExactBytesAsync(this Stream stream, int count, CancellationToken cancellationToken) {
			// A count of zero returns an empty array without reading; a negative count throws when
			// the array is allocated.
			byte[] result = new byte[count];
			int offset = 0;
			while (offset < count) {
				// ReadAsync may return fewer bytes than asked for, so the loop keeps reading into
				// the remaining slice until count bytes are filled.
				int read = await stream.ReadAsync(result, offset, count - offset, cancellationToken);
				// A read of zero bytes means the stream ended; throwing here keeps the caller from
				// getting a partly filled array.
				if (read == 0) throw new InvalidOperationException("The pipe was closed after " + offset + " of " + count + " bytes");
				offset += read;
			}
			return result;
		}

		/// <summary>
		/// Reads bytes from the stream until exactly the first 4 bytes are read, and returns
		/// and <see cref="int"/> by interpreting those bytes in little-endian order.  Uses that
		/// as the number of bytes to read from the stream, and returns those bytes to the caller.  
		/// Essentially, for a stream containing "03-00-00-00-11-22-33" this method would return 
		/// the bytes: 0x11, 0x22, 0x33
		/// </summary>
		/// <param name="stream">Stream to read bytes from.</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>Returns a byte[] of the size given by the prefix value.</returns>
		/// <exception cref="InvalidOperationException">Thrown when <paramref name="stream"/> does not 
		/// contain 4 bytes at the front, or if it does not contain the total number of bytes
		/// indicated by the prefix value.</exception>
		public static async Task<byte[]> ReadWithLengthPrefixAsync(this Stream stream, CancellationToken cancellationToken) {
			int count = await stream.ReadIntAsync(cancellationToken);
			// The prefix is not bounds-checked, so a negative value fails and a large one
			// allocates that many bytes before reading.
			return await stream.ReadExactBytesAsync(count, cancellationToken);
		}
	}
}
