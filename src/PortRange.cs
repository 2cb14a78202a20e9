using System;

namespace TunnelClient
{
    /// <summary>
    /// Class to store port ranges
    /// </summary>
    public class PortRange
    {

        //Member variable to store port ranges.
        private UInt16 lowPort;
        /// <summary>
        /// Both bounds are inclusive. The constructors and setters do not enforce low &lt;= high.
        /// </summary>
        private UInt16 highPort;

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public PortRange()
        {
            lowPort = 0;
            // The default covers the full 16-bit port space, 0-65535.
            highPort = ushort.MaxValue;
        }

        /// <summary>
        /// Constructor to set port ranges.
        /// </summary>
        /// <param name="low">Minimum port number</param>
        /// <param name="high">Maximum port number</param>
        public PortRange(UInt16 low, UInt16 high)
        {
            lowPort = low;
            highPort = high;
        }

        /// <summary>
        /// Property to Get or Set Lower Port.
        /// </summary>
        public UInt16 LowPort
        {
            get { return lowPort; }
            set { lowPort = value; }
        }

        /// <summary>
        /// Property to Get/Set Higher Port.
        /// </summary>
        public UInt16 HighPort
        {
            get { return highPort; }
            set { highPort = value; }
        }

        /// <summary>
        /// Comparison operator
        /// </summary>
        /// <param name="left">PortRange type</param>
        /// <param name="right">PortRange type</param>
        /// <returns>true if equal, otherwise false.</returns>
        public static bool operator ==(PortRange left, PortRange right)
        {
            // A null on either side makes == return false, so two null references are also unequal
            // here.
            if (((object)right) == null || ((object)left) == null)
                return false;

            // Ranges are equal when both bounds match; it is value equality, not reference
            // equality.
            return ((left.lowPort == right.lowPort) && (left.highPort == right.highPort));
        }

        /// <summary>
        /// Non-equality operator
        /// </summary>
        /// <param name="left">PortRange type</param>
        /// <param name="right">PortRange type</param>
        /// <returns>true if not equal, otherwise false</returns>
        public static bool operator !=(PortRange left, PortRange right)
        {
            // Defined as the negation of ==, so a null operand makes != return true.
            return !(left == right);
        }

        /// <summary>
        /// Convert Port range to string.
        /// </summary>
        /// <returns>Returns port range as string.</returns>
        public override string ToString()
        {
            // Formatted as "low-high", for example "80-443".
            return (lowPort.ToString() + "-" + highPort.ToString());
        }

        /// <summary>
        /// Overload to compare two objects.
        /// </summary>
        /// <param name="obj">Object type.</param>
        /// <returns>true if equal, otherwise false</returns>
        public override bool Equals(object obj)
        {
            // Accepts only PortRange instances, so comparing against null or another type returns
            // false.
            return obj is PortRange && this == (PortRange)obj;
        }

        /// <summary>
        /// Overloaded function to Get the hash code.
        /// </summary>
        /// <returns>Returns hash code.</returns>
        public override int GetHashCode()
        {
            // Equal ranges give equal hashes. Swapped bounds such as 80-443 and 443-80 hash the
            // same, but they are not equal.
            return lowPort.GetHashCode() ^ highPort.GetHashCode();
        }

        /// <summary>
        /// Function to check containment
        /// </summary>
        /// <param name="other">PortRange type</param>
        /// <returns>true if contained, otherwise false</returns>
        public bool Contains(PortRange other)
        {
            // Inclusive on both ends: 0-65535 contains 80-443, and a range contains itself. A null
            // argument throws.
            return ((lowPort <= other.lowPort) && (highPort >= other.highPort));
        }

        /// <summary>
        /// Checks if port is within the port range.
        /// </summary>
        /// <param name="port">Port number</param>
        /// <returns>true if port is within the range, otherwise false</returns>
        public bool Contains(int port)
        {
            // The port is an int, so values outside 0-65535 are accepted and simply fall outside
            // the range. For example, 100-200 contains 100 and 200 but not 201.
            return ((lowPort <= port) && (highPort >= port));
        }

    }
}
