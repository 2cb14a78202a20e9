namespace VPNUtils
{
    /// <summary>
    /// A point in time as Win32 SYSTEMTIME gives it (the signing time of a signed file).
    /// </summary>
    public struct SystemTime
    {
        public ushort Year;
        public ushort Month;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
    }
}
