using System;
using System.Collections.Generic;
using Monitoring;
using Policy;
using Xunit;

namespace Tests
{
	public class MessageTests
	{
		private static CommandMessage Sample()
		{
			CommandMessage message = new CommandMessage(LogLevel.Data);
			message.SetName("set-acl");
			message.GetArguments().AddRange(new[] { "vhost1", "", "grüße" });
			message.A(7);
			message.SetId(Guid.NewGuid());
			message.SetBlobs(new List<byte[]> { new byte[] { 1, 2, 3 }, new byte[0] });
			return message;
		}

		[Fact]
		public void MessageSurvivesEncodeAndDecode()
		{
			CommandMessage sent = Sample().B(true);
			sent.d().Add("done");
			sent.SetBlobs(new List<byte[]> { new byte[] { 9 } });
			byte[] data = sent.H();

			CommandMessage.DecodeResult result = CommandMessage.Decode(data, data.Length, 0, null, out int consumed);
			CommandMessage received = new CommandMessage(result);

			Assert.Equal(data.Length, consumed);
			Assert.Equal(LogLevel.Data, received.Type);
			Assert.Equal("set-acl", received.GetName());
			Assert.Equal(new[] { "done" }, received.GetArguments());
			Assert.Equal(sent.GetId(), received.GetId());
			Assert.True(received.B());
			Assert.True(received.IsFinal());
			Assert.Equal(new byte[] { 9 }, received.Blobs()[0]);

			CommandMessage request = new CommandMessage(CommandMessage.Decode(Sample().H(), Sample().H().Length, 0, null, out consumed));
			Assert.Equal(7, request.D());
			Assert.Equal(new[] { "vhost1", "", "grüße" }, request.d());
			Assert.False(request.B());
			Assert.Equal(2, request.Blobs().Count);
		}

		[Fact]
		public void TruncatedOrForeignBufferIsRefused()
		{
			byte[] data = Sample().H();
			Assert.Throws<PacketFormatException>(() => CommandMessage.Decode(data, data.Length - 1, 0, null, out int consumed));
			// A header claiming more than the body holds (a frame cut inside its arguments).
			byte[] cut = (byte[])data.Clone();
			BitConverter.TryWriteBytes(new Span<byte>(cut, 2, 4), 12);
			CommandMessage.DecodeResult result = CommandMessage.Decode(cut, cut.Length, 0, null, out int used);
			Assert.Throws<PacketFormatException>(() => new CommandMessage(result));
			Assert.Throws<PacketParseException>(() => CommandMessage.Decode(new byte[] { 200, 0, 0 }, 3, 0, null, out used));
		}
	}
}
