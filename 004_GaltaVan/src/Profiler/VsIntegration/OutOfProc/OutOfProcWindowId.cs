using System;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Identifies a window created by the profiler process. The profiler hands out the ids;
    /// <see cref="Empty"/> (zero) means that no window has been created yet.
    /// </summary>
    [DataContract]
    public struct OutOfProcWindowId : IEquatable<OutOfProcWindowId>
    {
        /// <summary>
        /// The id of no window.
        /// </summary>
        public static readonly OutOfProcWindowId Empty = default(OutOfProcWindowId);

        public OutOfProcWindowId(int id)
        {
            this.Id = id;
        }

        [DataMember]
        public int Id { get; private set; }

        public bool Equals(OutOfProcWindowId other)
        {
            return this.Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is OutOfProcWindowId other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return this.Id;
        }

        public override string ToString()
        {
            return this.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool operator ==(OutOfProcWindowId left, OutOfProcWindowId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(OutOfProcWindowId left, OutOfProcWindowId right)
        {
            return !left.Equals(right);
        }
    }
}
