namespace VPNCommon
{
    /// <summary>
    /// What ClientRunTimeAdapter.StartInteractiveProcess fills in for the started process.
    /// </summary>
    public struct ProcessInfo
    {
        public Util.PROCESS_INFORMATION PInfo;
    }
}
