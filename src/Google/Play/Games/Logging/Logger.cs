using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes one line a call to standard error, with the level and the enclosing type's name.
    /// </summary>
    public sealed class Logger
    {
        readonly string _typeName;

        Logger(string typeName)
        {
            _typeName = typeName;
        }

        /// <summary>
        /// Creates a logger named after the type whose code calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType() => new(new StackFrame(1).GetMethod().DeclaringType.Name);

        public void Info(params string[] messages) => Write("INFO", messages);

        public void Warn(params string[] messages) => Write("WARN", messages);

        public void Error(params string[] messages) => Write("ERROR", messages);

        void Write(string level, string[] messages) =>
            Console.Error.WriteLine($"{level} {_typeName}: {string.Concat(messages)}");
    }
}
