namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions
{
    /// <summary>
    ///     Use B2C to complete user registration, authentication, and user management, 
    ///     make it available via web API.
    ///     See: https://docs.microsoft.com/en-us/azure/active-directory-b2c/
    ///     
    ///     Settings and access control information to connect to Azure AD B2C.
    /// </summary>
    internal static class B2CConstants
    {
        public static string Tenant = "b2c-tenant.example";
        public static string AzureADB2CHostname = "b2c-login.example";
        public static string ClientID = "00000000-0000-0000-0000-000000000000";
        public static string PolicySignIn = "B2C_1_SIGNIN_CONNECT_HUB3_APP_ROPC";
        public static string PolicySignUp = "B2C_1_SIGNUP_CONNECT_HUB_APP";
        public static string PolicyResetPassword = "B2C_1_PASSWORD_RESET_CONNECT_APP";
        public static string RedirectURI = "msal00000000-0000-0000-0000-000000000000://auth";
        public static string[] Scopes = new string[] { "https://b2c-tenant.example/connecthub/api/access_d2c", "openid", "offline_access" };

        /// <summary>
        /// Static fields initialise in textual order, so AuthorityBase must stay below Tenant and
        /// AzureADB2CHostname, and the three authorities below the policy names. The trailing slash
        /// lets a policy name be appended directly.
        /// </summary>
        public static string AuthorityBase = Utility.CloudAddress.Resolve($"https://{AzureADB2CHostname}/tfp/{Tenant}/");
        public static string AuthoritySignIn = AuthorityBase + PolicySignIn;
        public static string AuthoritySignUp = AuthorityBase + PolicySignUp;
        public static string AuthorityResetPassword = AuthorityBase + PolicyResetPassword;
    }
}
