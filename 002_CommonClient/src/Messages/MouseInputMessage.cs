/*
 * Carries one mouse event as a fixed 15-byte frame. It holds an action byte at offset 6 and two
 * floats, the width value at 7 and the height value at 11, which GetMessage reads back from the
 * same offsets.
 */
using System;

namespace Common.Client.Messages
{
    public class MouseInputMessage : GenericMessage
    {
        public byte Action { get; private set; }
        public float ViewerPourcentageWidth { get; private set; }
        public float ViewerPourcentageHeight { get; private set; }

        /// <summary>
        /// Parameters come width first, then height, matching the wire order even though the
        /// assignments below run height first.
        /// </summary>
        public MouseInputMessage(byte action, float viewerPourcentageWidth, float viewerPourcentageHeight)
        {
            Action = action;
            ViewerPourcentageHeight = viewerPourcentageHeight;
            ViewerPourcentageWidth = viewerPourcentageWidth;
        }

        public override MessageType Type { get { return MessageType.MouseInput; } }

        public override byte[] GetRawMessage()
        {
            // 6 header + 1 action + 4 + 4 = 15 bytes. The floats are written with BitConverter in
            // the machine's byte order.
            var length = CommonHeaderLength + 1 + 4 + 4;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.MouseInput;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Action
            message[6] = Action;

            // X position
            Buffer.BlockCopy(BitConverter.GetBytes(ViewerPourcentageWidth), 0, message, 7, 4);

            // Y position
            Buffer.BlockCopy(BitConverter.GetBytes(ViewerPourcentageHeight), 0, message, 11, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var positionX = BitConverter.ToSingle(message, 7);
            var positionY = BitConverter.ToSingle(message, 11);
            return new MouseInputMessage(message[6], positionX, positionY);
        }
    }
}
