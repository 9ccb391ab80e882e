using System;
using System.IO;
using System.Net;

namespace Com.Evritra.Fox.Socket
{
    /// <summary>
    /// One message on a link. On the wire it is a 12-byte header of three big-endian ints, Type,
    /// AppId and the content length, followed by the content bytes.
    /// </summary>
    internal class Message
    {
        public const int HEADER_LENGTH = 12;

        public Message(int type, int appId, byte[] content)
        {
            Type = type;
            AppId = appId;
            Content = content;
        }

        public int Type { get; private set; }

        /// <summary>
        /// FEATURE_FOXSERVICE, the device id or a feature id: who the message is for.
        /// </summary>
        public int AppId { get; private set; }

        /// <summary>
        /// May be null, which goes on the wire as no content and comes back as an empty array.
        /// </summary>
        public byte[] Content { get; private set; }

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Type, true);
                writer.Write(AppId, true);
                writer.Write(Content == null ? 0 : Content.Length, true);
                if (Content != null)
                {
                    writer.Write(Content);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads the content length from a header built by ToBytes.
        /// </summary>
        public static int ContentLength(byte[] header)
        {
            return ReadInt(header, 8);
        }

        public static Message FromBytes(byte[] header, byte[] content)
        {
            return new Message(ReadInt(header, 0), ReadInt(header, 4), content);
        }

        private static int ReadInt(byte[] buffer, int offset)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset));
        }
    }
}
