/*
 * Introduces an unattended machine with three UTF-8 strings: computer name, unattended id and
 * machine fingerprint. The 14-byte front holds the header, version 2 at offset 6, a zero byte at 7
 * and three big-endian two-byte lengths at 8–13. The strings follow in that order with no
 * separators. The wire puts the computer name first while the constructor takes the unattended id
 * first, so argument order and byte order differ.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class UnattendedInitializationMessage : GenericMessage
	{
		public string UnattendedId { get; private set; }
		public string ComputerName { get; private set; }
		public string MachineFingerprint { get; private set; }

		public UnattendedInitializationMessage(string unattendedId, string computerName, string machineFingerprint)
		{
			UnattendedId = unattendedId;
			ComputerName = computerName;
			MachineFingerprint = machineFingerprint;
		}

		public override MessageType Type => MessageType.UnattendedInitialization;
		public override byte[] GetRawMessage()
		{
			var bytesComputerName = Encoding.UTF8.GetBytes(ComputerName);
			var bytesUnattendedId = Encoding.UTF8.GetBytes(UnattendedId);
			var bytesMachineFingerprint = Encoding.UTF8.GetBytes(MachineFingerprint);
			// 14 = 6 header + version byte + spare byte + 6 length bytes; strings of 6, 36 and 20
			// bytes give 76.
			var messageLength = 14 + bytesComputerName.Length + bytesUnattendedId.Length + bytesMachineFingerprint.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.UnattendedInitialization;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = 2;
			message[8] = (byte)(bytesComputerName.Length / 256);
			message[9] = (byte)(bytesComputerName.Length % 256);
			message[10] = (byte)(bytesUnattendedId.Length / 256);
			message[11] = (byte)(bytesUnattendedId.Length % 256);
			message[12] = (byte)(bytesMachineFingerprint.Length / 256);
			message[13] = (byte)(bytesMachineFingerprint.Length % 256);

			Buffer.BlockCopy(bytesComputerName, 0, message, 14, bytesComputerName.Length);
			Buffer.BlockCopy(bytesUnattendedId, 0, message, 14 + bytesComputerName.Length, bytesUnattendedId.Length);
			Buffer.BlockCopy(bytesMachineFingerprint, 0, message, 14 + bytesComputerName.Length + bytesUnattendedId.Length, bytesMachineFingerprint.Length);
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var computerNameLength = message[8] * 256 + message[9];
			var computerName = Encoding.UTF8.GetString(message, 14, computerNameLength);
			var unattendedIdLength = message[10] * 256 + message[11];
			// Each string's offset adds the earlier lengths: with a 6-byte computer name, the id
			// starts at 20.
			var unattendedId = Encoding.UTF8.GetString(message, 14 + computerNameLength, unattendedIdLength);
			var machineFingerprintLength = message[12] * 256 + message[13];
			var machineFingerprint = Encoding.UTF8.GetString(message, 14 + computerNameLength + unattendedIdLength, machineFingerprintLength);
			return new UnattendedInitializationMessage(unattendedId, computerName, machineFingerprint);
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			// Returns the version byte without checking the type byte at offset 1.
			return message[6];
		}
	}
}
