/*
 * Declares the account contract that cloud code depends on. It covers sign-in state, the
 * subscription plan, token and company context lookups, interactive or silent sign-in, sign-up,
 * sign-out and password reset, plus subscriber lists for sign-in, plan and sign-out changes. The
 * two initializer interfaces let other components obtain a local resource accessor and the account
 * manager instance.
 */
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Core.Cloud
{
	public interface IAccountManager
	{
		bool IsSignIn { get; set; }
		JObject SubscriptionPlan { get; set; }
		Task<string> AccessToken();
		Task<CompanyContext> CompanyContext();
		void AddSignInChangedNotification(Action<bool> notifyAction);
		void RemoveSignInChangedNotification(Action<bool> notifyAction);
		void AddSubscriptionPlanChangedNotification(Action<JObject> notifyAction);
		void RemoveSubscriptionPlanChangedNotification(Action<JObject> notifyAction);
		void AddSignOutNotification(Action<bool> notifyAction);
		Task<bool> SignIn(bool interactive);
		Task<bool> SignUp();
		Task<bool> SignOut();
		Task<bool> ResetPassword();
		void SetSendGridAPIKey(string key);
		string GetSendGridAPIKey();
		bool SetSigninInfo(string id, string pass, bool isEncrypted = false);
	}

	public interface IAccountManagerInitializer
	{
		BrivaVo.Common.Interface.ILocalResourceAccessor GetLocalResourceAccessorInstance();
	}

    public interface IModelCloudUploaderInitializer
    {
        IAccountManager GetAccountManagerInstance();
    }
}
