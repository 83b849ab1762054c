namespace BrivaVo.ConnectHub3.Core.Cloud
{
    /// <summary>
    /// The signed-in company account, read from the id token.
    /// </summary>
    public class CompanyContext
    {
        public string CompanyIdentifier { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public bool IsSignin { get; set; } = false;
    }
}
