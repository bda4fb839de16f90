namespace Jalvara.Logging
{
    /// <summary>
    /// Steps of 10000 leave room for custom levels in between, for example Warn is 60000. All and
    /// Off bound every level.
    /// </summary>
    public class LogLevels
    {
        public const int All = int.MinValue;
        public const int Verbose = 10000;
        public const int Trace = Verbose * 2;
        public const int Debug = Verbose * 3;
        public const int Info = Verbose * 4;
        public const int Notice = Verbose * 5;
        public const int Warn = Verbose * 6;
        public const int Error = Verbose * 7;
        public const int Severe = Verbose * 8;
        public const int Critical = Verbose * 9;
        public const int Alert = Verbose * 10;
        public const int Fatal = Verbose * 11;
        public const int Emergency = Verbose * 12;
        public const int Off = int.MaxValue;
    }
}
