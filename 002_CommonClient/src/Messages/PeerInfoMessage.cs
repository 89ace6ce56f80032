/*
 * Turns one peer's public and private IP endpoints, client Guid and shared key into a message, and
 * back. GetRawMessage writes two address lengths (two bytes each, high byte first) at 6–9, then
 * the two ports at 10–17, the Guid at 18–33, and a fixed 64-byte key field at 34–97. The raw
 * address bytes follow back to back. GetMessage reads the lengths first to find where each address
 * starts. An IPv4 address takes 4 bytes and an IPv6 address 16, so either kind fits the layout.
 */
using Common.Client.Helpers;
using System;
using System.Net;
using System.Text;

namespace Common.Client.Messages
{
    public class PeerInfoMessage : GenericMessage
    {
        /// <summary>
        /// Starts as IPAddress.None, and the constructor keeps that value when it is given a null
        /// public address.
        /// </summary>
        public IPAddress PublicIpAddress = IPAddress.None;
        public int PublicPort;
        public IPAddress PrivateIpAddress = IPAddress.None;
        public int PrivatePort;
        public Guid ClientId = Guid.Empty;

        /// <summary>
        /// Shared key to decrypt the frames
        /// </summary>
        public string EncryptionKey = string.Empty;

        public PeerInfoMessage(IPAddress publicIpAddress, int publicPort, IPAddress privateIpAddress, int privatePort, string encryptionKey, Guid? clientId = default)
        {
            if (publicIpAddress != null)
            {
                PublicIpAddress = publicIpAddress;
            }

            PublicPort = publicPort;
            PrivateIpAddress = privateIpAddress;
            PrivatePort = privatePort;
            EncryptionKey = encryptionKey;

            if (clientId.HasValue)
            {
                ClientId = clientId.Value;
            }
        }

        public override MessageType Type => MessageType.PeerInfo;

        public override byte[] GetRawMessage()
        {
            // A null public address is written as a single zero byte. GetMessage reads any public
            // address of one byte or less back as IPAddress.None.
            var publicIpBytes = PublicIpAddress?.GetAddressBytes() ?? new byte[1];
            var publicPortBytes = BitConverter.GetBytes(PublicPort);
            var privateIpBytes = PrivateIpAddress.GetAddressBytes();
            var privatePortBytes = BitConverter.GetBytes(PrivatePort);

            // 98 fixed bytes (header, four length bytes, two ports, Guid, 64-byte key) plus both
            // addresses. Two IPv4 addresses give 106 bytes.
            int rawMessageLength = 4 + 2 + 16 + publicIpBytes.Length + privateIpBytes.Length + 64 + 4 + 4 + 4;
            var rawMessage = new byte[rawMessageLength];
            rawMessage[1] = (byte)MessageType.PeerInfo;
            Buffer.BlockCopy(BitConverter.GetBytes(rawMessageLength), 0, rawMessage, 2, 4);
            // Each length is split into a high and a low byte, so lengths up to 65535 fit.
            rawMessage[6] = (byte)(publicIpBytes.Length / 256);
            rawMessage[7] = (byte)(publicIpBytes.Length % 256);
            rawMessage[8] = (byte)(privateIpBytes.Length / 256);
            rawMessage[9] = (byte)(privateIpBytes.Length % 256);
            Buffer.BlockCopy(publicPortBytes, 0, rawMessage, 10, 4);
            Buffer.BlockCopy(privatePortBytes, 0, rawMessage, 14, 4);
            Buffer.BlockCopy(ClientId.ToByteArray(), 0, rawMessage, 18, 16);
            // The key must encode to at least 64 ASCII bytes; only the first 64 are sent.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(EncryptionKey), 0, rawMessage, 34, 64);
            Buffer.BlockCopy(publicIpBytes, 0, rawMessage, 34 + 64, publicIpBytes.Length);
            Buffer.BlockCopy(privateIpBytes, 0, rawMessage, 34 + 64 + publicIpBytes.Length, privateIpBytes.Length);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var guidBytes = new byte[16];

            var publicPort = BitConverter.ToInt32(message, 10);
            var privatePort = BitConverter.ToInt32(message, 14);

            // Joins the two length bytes high first, so bytes 0x00 0x10 give 16, the size of an
            // IPv6 address.
            var publicIpLen = message[6] * 256 + message[7];
            var privateIpLen = message[8] * 256 + message[9];
            var publicIpBytes = new byte[publicIpLen];
            var privateIpBytes = new byte[privateIpLen];

            Buffer.BlockCopy(message, 18, guidBytes, 0, 16);

            // The key is always read back as exactly 64 characters.
            var encryptionKey = Encoding.ASCII.GetString(message, 34, 64);

            Buffer.BlockCopy(message, 34 + 64, publicIpBytes, 0, publicIpLen);
            // The private address starts right after the public one, so its offset depends on
            // publicIpLen.
            Buffer.BlockCopy(message, 34 + 64 + publicIpLen, privateIpBytes, 0, privateIpLen);

            var clientId = new Guid(guidBytes);

            var publicIp = IPAddress.None;

            // Matches the one-byte form written for a missing public address.
            if (publicIpBytes.Length > 1)
            {
                publicIp = new IPAddress(publicIpBytes);
            }

            var privateIp = new IPAddress(privateIpBytes);

            return new PeerInfoMessage(publicIp, publicPort, privateIp, privatePort, encryptionKey, clientId);
        }

        public override string ToString()
        {
            return string.Format("[clientid: {0}, public endpoint: {1}:{2}, private endpoint: {3}:{4}]", ClientId, PublicIpAddress, PublicPort, PrivateIpAddress, PrivatePort);
        }
    }
}
