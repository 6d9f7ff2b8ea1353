using System;
using System.Linq;
using System.Text;
using DalleVex.Om.PpcLib.Pipes;

namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// Frames the commands of one module over the pipes that all modules share: a command is
	/// [module address][control][payload...], a reply is [reply id][payload...] and no bytes
	/// means no reply.
	/// </summary>
	internal class Volks : IVolks
	{
		private const byte EchoCommand = 0x01;
		private const byte VersionCommand = 0x02;
		private const byte SignatureCommand = 0x03;
		private const int ReplyBufferSize = 64;
		private static readonly byte[] EchoPattern = { 0x55, 0xAA };
		private readonly IPipesLayer _pipes;

		public Volks(IPipesLayer pipes, int moduleNum)
		{
			_pipes = pipes;
			ModuleNum = moduleNum;
		}

		#region Properties

		public byte ModuleAddr => (byte)ModuleNum;

		public byte I2CAddr => ModuleAddr;

		public int ModuleNum { get; }

		/// <summary>
		/// A module is present when it echoes the pattern back.
		/// </summary>
		public bool IsHardwarePresent
		{
			get
			{
				SendVbCmd(EchoCommand, EchoPattern);
				return ReceiveEchoReply().Skip(1).SequenceEqual(EchoPattern);
			}
		}

		#endregion

		public Version QueryModuleVersionDetails()
		{
			SendVbCmd(VersionCommand);
			var reply = ReceiveVbReply("Version", VersionCommand);
			return new Version(reply[1], reply[2], reply[3], reply[4]);
		}

		public string QueryModuleSignature()
		{
			SendVbCmd(SignatureCommand);
			var reply = ReceiveVbReply("Signature", SignatureCommand);
			return Encoding.ASCII.GetString(reply, 1, reply.Length - 1);
		}

		public unsafe void SendVbCmd(byte control, params byte[] payload)
		{
			var cmd = new byte[payload.Length + 2];
			cmd[0] = ModuleAddr;
			cmd[1] = control;
			payload.CopyTo(cmd, 2);
			fixed (byte* buf = cmd)
				_pipes.WriteData(buf, (uint)cmd.Length);
		}

		public void SendVbCmd32(byte control, int payload)
		{
			SendVbCmd(control, BitConverter.GetBytes(payload));
		}

		/// <summary>
		/// Returns the reply with its id at index 0; no reply, or another id, throws.
		/// </summary>
		public byte[] ReceiveVbReply(string context, byte expectedReplyId)
		{
			var reply = ReadReply();
			if (reply.Length == 0)
				throw new Exception($"{context}: no reply from module {ModuleNum}");

			if (reply[0] != expectedReplyId)
				throw new Exception($"{context}: module {ModuleNum} replied 0x{reply[0]:X2}, expected 0x{expectedReplyId:X2}");

			return reply;
		}

		/// <summary>
		/// Returns the reply as read, empty when the module did not answer.
		/// </summary>
		public byte[] ReceiveEchoReply()
		{
			return ReadReply();
		}

		/// <summary>
		/// Drops the replies still waiting, such as the acknowledgements of an asynchronous save.
		/// </summary>
		public void Flush()
		{
			while (ReadReply().Length > 0)
			{
			}
		}

		private unsafe byte[] ReadReply()
		{
			var buffer = new byte[ReplyBufferSize];
			uint count;
			fixed (byte* buf = buffer)
				count = _pipes.ReadData(buf, (uint)buffer.Length);
			return buffer.Take((int)count).ToArray();
		}
	}
}
