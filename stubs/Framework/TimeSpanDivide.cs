// Stand-in for TimeSpan's division by a number (TimeSpan / double), which .NET Core 2.0+ has and
// net48 lacks. It divides as its .NET namesake does: the ticks, rounded to the nearest one.
static class TimeSpanDivideShims
{
    extension(TimeSpan)
    {
        public static TimeSpan operator /(TimeSpan timeSpan, double divisor)
        {
            if (double.IsNaN(divisor)) throw new ArgumentException("The divisor is not a number.", nameof(divisor));
            return TimeSpan.FromTicks((long)Math.Round(timeSpan.Ticks / divisor));
        }
    }
}
