/*
 * Stream copy and StringBuilder suffix helpers.
 */
using System.IO;
using System.Text;

namespace SharpFtpServer.Internal
{
	internal static class Utilities
	{
		/// <summary>
		/// Copies until Read returns 0 and returns the total bytes written, without flushing or
		/// closing either stream.
		/// </summary>
		public static long CopyStream(Stream input, Stream output)
		{
			var buffer = new byte[81920];
			long total = 0;
			int read;
			while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, read);
				total += read;
			}

			return total;
		}

		/// <summary>
		/// Compares characters ordinally from the end backwards without building a string; an empty
		/// value always matches.
		/// </summary>
		public static bool EndsWith(this StringBuilder sb, string value)
		{
			if (sb.Length < value.Length)
				return false;

			// Start at the last character of sb
			var sbIndex = sb.Length - 1;

			// Check that sb has string at end
			var valueIndex = value.Length - 1;
			while (valueIndex >= 0)
			{
				if (sb[sbIndex] != value[valueIndex])
					return false;

				sbIndex--;
				valueIndex--;
			}

			return true;
		}
	}
}
