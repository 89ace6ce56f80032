/*
 * Sends the sharer's cursor shape and position, as width and height values given as percentages of
 * the screen. The layout is the header, the cursor type byte at 6, the width as a 4-byte float at
 * 7–10 and the height at 11–14.
 */
using System;

namespace Common.Client.Messages
{
    public class SharerMouseMessage : GenericMessage
    {
        // x percentage on the width of the screen
        public float PourcentageWidth;

        // y percentage on the height of the screen
        public float PourcentageHeight;
        public CursorType CursorType;

        public SharerMouseMessage(CursorType cursorType, float pourcentageWidth, float pourcentageHeight)
        {
            CursorType = cursorType;
            PourcentageWidth = pourcentageWidth;
            PourcentageHeight = pourcentageHeight;
        }

        public override MessageType Type => MessageType.SharerMouse;

        public override byte[] GetRawMessage()
        {
            // 4 + 2 + 1 + 4 + 4 + 1 = 16 bytes, of which only bytes 1–14 are written.
            var length = 4 + 2 + 1 + 4 + 4 + 1;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.SharerMouse;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            // The cursor type is stored as one byte.
            rawMessage[6] = (byte)CursorType;
            var widthBytes = BitConverter.GetBytes(PourcentageWidth);
            var heightBytes = BitConverter.GetBytes(PourcentageHeight);
            Buffer.BlockCopy(widthBytes, 0, rawMessage, 6 + 1, widthBytes.Length);
            Buffer.BlockCopy(heightBytes, 0, rawMessage, 6 + 1 + 4, heightBytes.Length);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var cursorType = message[6];
            // Floats are read in the machine's byte order, matching BitConverter.GetBytes on the
            // writing side.
            var width = BitConverter.ToSingle(message, 6 + 1);
            var height = BitConverter.ToSingle(message, 6 + 1 + 4);
            return new SharerMouseMessage((CursorType)cursorType, width, height);
        }
    }
}
