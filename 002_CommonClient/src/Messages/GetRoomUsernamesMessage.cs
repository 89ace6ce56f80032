/*
 * Carries a reason byte and an optional list of usernames joined with '|' into one UTF-8 string.
 * GetRawMessage writes header, reason, a two-byte big-endian byte count and the joined text, and
 * GetMessage reads the same offsets and splits the text back into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Client.Messages
{
    public class GetRoomUsernamesMessage : GenericMessage
    {
        /// <summary>
        /// Names that contain this character split into several entries after decoding.
        /// </summary>
        static readonly char Delimiter = '|';

        public GetRoomUsernamesReason Reason { get; private set; }

        public List<string> RoomUsernames { get; private set; }

        public GetRoomUsernamesMessage(GetRoomUsernamesReason reason,  List<string> roomUsernames = null)
        {
            Reason = reason;
            RoomUsernames = roomUsernames;
        }

        public override MessageType Type
        {
            get { return MessageType.GetRoomUsernames; }
        }

        public override byte[] GetRawMessage()
        {
            // A null list is sent as a single 0 byte of length 1. An empty list instead joins to
            // zero bytes and decodes as a list holding one empty string.
            var roomUsernameBytes = new[] {(byte) 0}; //default null
            if (RoomUsernames != null)
            {   
                roomUsernameBytes = System.Text.Encoding.UTF8.GetBytes(String.Join(Delimiter.ToString(), RoomUsernames));
            }
            var roomUsernamesLength = roomUsernameBytes.Length;
            // For example, ["ab","c"] joins to "ab|c", which is 4 bytes, so the frame is 6+1+2+4 =
            // 13 bytes; the joined text must stay within 65535 bytes for the two length bytes.
            var length = 6 + 1 + 2 + roomUsernamesLength; //6 HEADER / 1 REASON / 2 ROOMNAMESLENGTH / X ROOMNAMES
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.GetRoomUsernames;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Reason
            message[6] = (byte)Reason;

            // RoomUsernames Length
            message[7] = (byte)(roomUsernamesLength / 256);
            message[8] = (byte)(roomUsernamesLength % 256);

            // RoomUsernames
            Buffer.BlockCopy(roomUsernameBytes, 0, message, 9, roomUsernamesLength);


            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var reason = (GetRoomUsernamesReason)message[6];
            var roomUsernamesLength = (message[7] * 256) + message[8];

            var roomUsernames = System.Text.Encoding.UTF8.GetString(message, 9, roomUsernamesLength);
            // A single NUL byte stands for no list
            var roomUsernameList = roomUsernames == "\0" ? null : roomUsernames.Split(new char[] { Delimiter }).ToList();

            return new GetRoomUsernamesMessage(reason, roomUsernameList);
        }
    }
}
