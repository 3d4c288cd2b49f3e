// Stand-in for the maker's Alsaren.IUS.Common.Network.Transfer library: the message base, its pool,
// buffer saving, and the plain frame in which messages cross a connection.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Alsaren.IUS.Common.IO;

namespace Alsaren.IUS.Common.Network.Transfer
{
    public abstract class Message : IDisposable
    {
        public string Tag => GetType().Name;

        public void Dispose()
        {
        }
    }

    public static class MessagePool
    {
        public static T GetMessage<T>() where T : Message, new()
        {
            return new T();
        }
    }

    public static class BufferSaver
    {
        /// <summary>
        /// Writes the buffer's bytes at the stream's current position.
        /// </summary>
        public static void Save(IBuffer buffer, Stream stream)
        {
            var data = buffer.ToArray();
            stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// One frame is a 4-byte length, then the token, the message's type name and its writable
    /// properties in declaration order: strings, numbers, buffers as raw bytes, lists and nested
    /// objects.
    /// </summary>
    public static class MessageFrame
    {
        public static void Write(Stream stream, int token, Message message)
        {
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
            {
                writer.Write(0);
                writer.Write(token);
                writer.Write(message.GetType().FullName);
                WriteObject(writer, message);
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write((int)body.Length - 4);
            }

            body.Position = 0;
            body.CopyTo(stream);
        }

        /// <summary>
        /// Reads the next frame, or gives null when the connection has ended.
        /// </summary>
        public static Message Read(Stream stream, out int token)
        {
            token = 0;
            var header = new byte[4];
            if (stream.ReadAtLeast(header, 4, false) < 4)
            {
                return null;
            }

            var body = new byte[BitConverter.ToInt32(header, 0)];
            stream.ReadExactly(body);
            using var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            token = reader.ReadInt32();
            var type = typeof(Message).Assembly.GetType(reader.ReadString(), true);
            var message = (Message)Activator.CreateInstance(type);
            ReadObject(reader, message);
            return message;
        }

        private static void WriteObject(BinaryWriter writer, object value)
        {
            foreach (var property in value.GetType().GetProperties().Where(p => p.CanWrite))
            {
                WriteValue(writer, property.PropertyType, property.GetValue(value));
            }
        }

        private static void ReadObject(BinaryReader reader, object value)
        {
            foreach (var property in value.GetType().GetProperties().Where(p => p.CanWrite))
            {
                property.SetValue(value, ReadValue(reader, property.PropertyType));
            }
        }

        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            if (type == typeof(int))
            {
                writer.Write((int)value);
                return;
            }

            if (type == typeof(long))
            {
                writer.Write((long)value);
                return;
            }

            writer.Write(value != null);
            if (value == null)
            {
                return;
            }

            if (type == typeof(string))
            {
                writer.Write((string)value);
            }
            else if (type == typeof(IBuffer))
            {
                var data = ((IBuffer)value).ToArray();
                writer.Write(data.Length);
                writer.Write(data);
            }
            else if (value is IList list)
            {
                writer.Write(list.Count);
                foreach (var item in list)
                {
                    WriteValue(writer, type.GetGenericArguments()[0], item);
                }
            }
            else
            {
                WriteObject(writer, value);
            }
        }

        private static object ReadValue(BinaryReader reader, Type type)
        {
            if (type == typeof(int))
            {
                return reader.ReadInt32();
            }

            if (type == typeof(long))
            {
                return reader.ReadInt64();
            }

            if (!reader.ReadBoolean())
            {
                return null;
            }

            if (type == typeof(string))
            {
                return reader.ReadString();
            }

            if (type == typeof(IBuffer))
            {
                return new ByteBuffer(reader.ReadBytes(reader.ReadInt32()));
            }

            var value = Activator.CreateInstance(type);
            if (value is IList list)
            {
                var count = reader.ReadInt32();
                for (var i = 0; i < count; i++)
                {
                    list.Add(ReadValue(reader, type.GetGenericArguments()[0]));
                }
            }
            else
            {
                ReadObject(reader, value);
            }

            return value;
        }
    }
}
