/*
 * Pairs a reply code with a composite format text. CreateCopyWith fills the placeholders on a
 * fresh copy, so one template stays reusable. For example, code 331 with text "{0} ok" and data
 * "x" prints "331 x ok".
 */
using System.Collections.Generic;

namespace SharpFtpServer.Internal
{
	internal sealed class Response
	{
		private readonly string text;
		private readonly List<object> data = new List<object>();

		public Response(int code, string text, bool shouldQuit = false)
		{
			Code = code;
			this.text = text;
			ShouldQuit = shouldQuit;
		}

		public int Code { get; }
		public bool ShouldQuit { get; }

		public Response CreateCopyWith(params object[] dataToSet)
		{
			var result = new Response(Code, text, ShouldQuit);

			result.data.AddRange(dataToSet);

			return result;
		}

		public override string ToString()
			=> Code + " " + string.Format(text, data.ToArray());
	}
}
