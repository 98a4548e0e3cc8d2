// Stands in for .NET 5+ calls that net48 lacks: Environment.ProcessPath, string.Join(char, ...),
// string.Split(char, StringSplitOptions) with StringSplitOptions.TrimEntries,
// BitConverter.TryWriteBytes(Span<byte>, int / ushort) and Stream.Write(byte[]).
using System.Reflection;

namespace System;

public static class NetCalls
{
    extension(Environment)
    {
        /// <summary>The running program's own file. Not Process.MainModule, which under Mono is
        /// the runtime itself.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string)
    {
        public static string Join(char separator, IEnumerable<string> values) =>
            string.Join(separator.ToString(), values);
    }

    extension(string text)
    {
        /// <summary>Trims before dropping empties, so a blank entry goes with RemoveEmptyEntries.</summary>
        public string[] Split(char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = text.Split(separator);
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }
    }

    extension(BitConverter)
    {
        public static bool TryWriteBytes(Span<byte> destination, int value) =>
            BitConverter.GetBytes(value).AsSpan().TryCopyTo(destination);

        public static bool TryWriteBytes(Span<byte> destination, ushort value) =>
            BitConverter.GetBytes(value).AsSpan().TryCopyTo(destination);
    }

    extension(Stream stream)
    {
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }
}
