// Stand-in for the Axis.Core.Contracts assembly: argument and state checks.
using System;
using System.Globalization;

namespace Axis.Core.Contracts
{
    /// <summary>
    /// Checks on arguments; a failed check throws ArgumentException or ArgumentNullException.
    /// </summary>
    public static class Parameter
    {
        public static void RequiresNotNull(object value, string name = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name ?? "value");
            }
        }

        public static void Requires(bool condition, string name = null)
        {
            if (!condition)
            {
                throw new ArgumentException("Parameter requirement failed.", name);
            }
        }
    }

    /// <summary>
    /// Checks on state; a failed check throws InvalidOperationException.
    /// </summary>
    public static class Asserter
    {
        public static void Requires(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message ?? "Requirement failed.");
            }
        }

        public static InvalidOperationException FailException(string format, params object[] args)
        {
            var message = args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            return new InvalidOperationException(message);
        }
    }
}
