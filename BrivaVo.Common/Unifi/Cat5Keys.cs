namespace BrivaVo.Unifi
{
    /// <summary>
    /// Keys of the diagnostician (CAT5) service requests.
    /// </summary>
    public enum CAT5_COMMAND_KEYS
    {
        UPLOAD = 1,
    }

    public enum UPLOAD_KEY
    {
        INFOS = 1,
    }
}
