using System;

namespace Google.Hpe.Utils
{
    public static class Require
    {
        /// <summary>
        /// Throws when the condition is false.
        /// </summary>
        public static void True(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Requirement failed.");
            }
        }
    }
}
