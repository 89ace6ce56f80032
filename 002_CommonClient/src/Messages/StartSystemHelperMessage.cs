/*
 * Carries a request or a response for starting a helper: two flags, a room id, a requester GUID, a
 * session id, a port and a secret string. The frame has a fixed 36-byte front holding the header,
 * the flags, two big-endian string lengths, the GUID and two ints. The room id follows, then the
 * secret, so GetMessage can locate the secret only after it reads the room id length. The short
 * constructors leave Secret empty and Port at zero, which encode as a zero-length string and a
 * zero int.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class StartSystemHelperMessage : GenericMessage
	{
		public bool IsResponse { get; private set; }
		public bool IsAccepted { get; private set; }
		public string Secret { get; private set; } = string.Empty;
		public Guid RequesterId { get; private set; } = Guid.Empty;
		public string RoomId { get; private set; } = string.Empty;
		public int SessionId { get; private set; }
		public int Port { get; private set; }

		public StartSystemHelperMessage(bool isResponse, bool isAccepted, string secret, int sessionId, string roomId, Guid requesterId, int port)
		{
			IsResponse = isResponse;
			IsAccepted = isAccepted;
			Secret = secret;
			SessionId = sessionId;
			RoomId = roomId;
			RequesterId = requesterId;
			Port = port;
		}

		public StartSystemHelperMessage() { }
		public StartSystemHelperMessage(string roomId, int sessionId, Guid? requesterId = null) {
			RoomId = roomId;
			SessionId = sessionId;
			// A missing requester becomes Guid.Empty, so GetRawMessage always has 16 bytes to
			// copy.
			RequesterId = requesterId == null ? Guid.Empty : (Guid)requesterId;
		}

		public override MessageType Type => MessageType.StartSystemHelper;
		public override byte[] GetRawMessage()
		{
			var bytesRoomId = Encoding.UTF8.GetBytes(RoomId);
			var bytesSecret = Encoding.UTF8.GetBytes(Secret);
			// 36 = 6 header + 2 flag bytes + 4 length bytes + 16 GUID + 4 session id + 4 port; a
			// 5-byte room id and an 8-byte secret give 49.
			var messageLength = 36 + bytesRoomId.Length + bytesSecret.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.StartSystemHelper;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = IsResponse ? (byte)1 : (byte)0;
			message[7] = IsAccepted ? (byte)1 : (byte)0;
			message[8] = (byte)(bytesRoomId.Length / 256);
			message[9] = (byte)(bytesRoomId.Length % 256);
			message[10] = (byte)(bytesSecret.Length / 256);
			message[11] = (byte)(bytesSecret.Length % 256);

			Buffer.BlockCopy(RequesterId.ToByteArray(), 0, message, 12, 16);
			Buffer.BlockCopy(BitConverter.GetBytes(SessionId), 0, message, 28, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(Port), 0, message, 32, 4);

			Buffer.BlockCopy(bytesRoomId, 0, message, 36, bytesRoomId.Length);
			Buffer.BlockCopy(bytesSecret, 0, message, 36 + bytesRoomId.Length, bytesSecret.Length);
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var isResponse = message[6] == 1;
			var isAccepted = message[7] == 1;
			var roomIdLength = message[8] * 256 + message[9];
			var secretLength = message[10] * 256 + message[11];

			var bytesRequesterId = new byte[16];
			Buffer.BlockCopy(message, 12, bytesRequesterId, 0, 16);
			var requesterId = new Guid(bytesRequesterId);
			var sessionId = BitConverter.ToInt32(message, 28);
			var port = BitConverter.ToInt32(message, 32);

			var roomId = Encoding.UTF8.GetString(message, 36, roomIdLength);
			// The secret starts right after the room id: with roomIdLength 5 it is read from
			// offset 41.
			var secret = Encoding.UTF8.GetString(message, 36 + roomIdLength, secretLength);
			return new StartSystemHelperMessage(isResponse, isAccepted, secret, sessionId, roomId, requesterId, port);
		}

		public override string ToString()
		{
			return $"[IsResponse: {IsResponse}, IsAccepted: {IsAccepted}, Secret: {Secret}, RequesterId: {RequesterId}, RoomId: {RoomId}, SessionId: {SessionId}, Port: {Port} ]";
		}
	}
}
