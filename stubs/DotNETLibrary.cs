// Stand-in for Arendi.DotNETLibrary, which no registry serves: only the members that
// Weltavia.OTA.Library calls, written from those calls.
using System;
using System.Buffers.Binary;

namespace Arendi.DotNETLibrary.Log
{
    /// <summary>
    /// Logger.
    /// </summary>
    public interface ILog
    {
        void Debug(string message);
        void DebugFormat(string format, params object[] args);
        void Info(string message);
        void Info(string message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// Hands out loggers that write one line per entry to standard error.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new ConsoleLog(type.FullName);
        }

        private class ConsoleLog : ILog
        {
            private readonly string name;

            public ConsoleLog(string name)
            {
                this.name = name;
            }

            public void Debug(string message) { Write("DEBUG", message, null); }
            public void DebugFormat(string format, params object[] args) { Write("DEBUG", string.Format(format, args), null); }
            public void Info(string message) { Write("INFO", message, null); }
            public void Info(string message, Exception exception) { Write("INFO", message, exception); }
            public void InfoFormat(string format, params object[] args) { Write("INFO", string.Format(format, args), null); }
            public void Warn(string message) { Write("WARN", message, null); }
            public void Warn(string message, Exception exception) { Write("WARN", message, exception); }
            public void Error(string message) { Write("ERROR", message, null); }
            public void Error(string message, Exception exception) { Write("ERROR", message, exception); }

            private void Write(string level, string message, Exception exception)
            {
                Console.Error.WriteLine(exception == null
                    ? string.Format("{0} {1}: {2}", level, name, message)
                    : string.Format("{0} {1}: {2} ({3})", level, name, message, exception.Message));
            }
        }
    }
}

namespace Arendi.DotNETLibrary.Utility
{
    /// <summary>
    /// Reads and writes little-endian values in byte buffers.
    /// </summary>
    public static class BufferAccess
    {
        public static ushort ReadUInt16LittleEndian(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset));
        }

        public static uint ReadUInt32LittleEndian(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
        }

        public static void WriteUInt32LittleEndian(uint value, byte[] buffer, int offset)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), value);
        }
    }

    /// <summary>
    /// Formats bytes as text.
    /// </summary>
    public static class BinaryString
    {
        /// <summary>
        /// Gives the bytes as hex, for example "01-A2".
        /// </summary>
        public static string ToString(byte[] data)
        {
            return BitConverter.ToString(data);
        }
    }
}
