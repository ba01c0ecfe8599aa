namespace qga.Service.Utils
{
    /// <summary>
    /// One interface's requested settings, found by its MAC.
    /// </summary>
    public class NetworkSettingInfo
    {
        public string Ip { get; set; }
        public string Mask { get; set; }
        public string Mac { get; set; }
        public string Gataway { get; set; }
    }
}
