using System;

namespace GaltaVan.Util
{
    /// <summary>
    /// A point in time read from the system tick count, in milliseconds.
    /// </summary>
    public struct TickCount
    {
        private readonly int ticks;

        private TickCount( int ticks )
        {
            this.ticks = ticks;
        }

        public static TickCount Now
        {
            get { return new TickCount( Environment.TickCount ); }
        }

        /// <summary>
        /// The time between two tick counts. The unchecked difference stays right when the tick
        /// count wraps between them.
        /// </summary>
        public static TimeSpan operator -( TickCount end, TickCount start )
        {
            return TimeSpan.FromMilliseconds( unchecked( (uint)( end.ticks - start.ticks ) ) );
        }
    }
}
