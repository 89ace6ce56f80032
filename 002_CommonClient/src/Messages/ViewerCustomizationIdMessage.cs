using System;
using System.Text;

namespace Common.Client.Messages
{
    /// <summary>
    /// This msg is send to agents to update agents customization with a unique customization id
    /// Agents receiving this message will reset all customization infos
    /// There is no need to send a message if a guid is empty (viewer should not send it).
    /// </summary>
    public class ViewerCustomizationIdMessage : GenericMessage
    {
        public Guid Id { get; private set; } = Guid.Empty;

        public ViewerCustomizationIdMessage(Guid id)
        {
            Id = id;
        }

        public override MessageType Type { get { return MessageType.ViewerCustomizationId; } }

        public override byte[] GetRawMessage()
        {
            // total content size is content sizes plus :
            // - 4 Bytes to store containing message length
            // - 16 Bytes to store the customization guid
            int length = 6 + 16;

            byte[] rawMessage = new byte[length];

            // compose result array
            rawMessage[1] = Convert.ToByte(MessageType.ViewerCustomizationId);

            // write content length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);

            // Guid.ToByteArray order. new Guid(byte[]) in GetMessage reads it back unchanged.
            Buffer.BlockCopy(this.Id.ToByteArray(), 0, rawMessage, 6, 16);

            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            byte[] customizationGuidBytes = new byte[16];

            // Only bytes 6..21 are read. The length field is not checked.
            Buffer.BlockCopy(message, 6, customizationGuidBytes, 0, 16);
            return new ViewerCustomizationIdMessage(new Guid(customizationGuidBytes));
        }
    }
}
