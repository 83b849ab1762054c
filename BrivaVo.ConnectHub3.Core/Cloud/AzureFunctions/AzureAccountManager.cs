/*
 * Manages the signed-in state of a cloud account through a B2C authentication service, and keeps
 * one ID/password pair in a local table through a resource accessor, with the password
 * RSA-encrypted when stored. The constructor starts Initialize without awaiting it. Initialize
 * creates the table and loads the first stored record into CurrentSigninInfo. Each public account
 * operation first waits up to 30 seconds for that load, then calls the service and assigns
 * IsSignIn from the result. The IsSignIn setter raises the registered change notifications and, on
 * sign-out, publishes the free plan and clears SubscriptionPlan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.Common.Interface;
using static BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions.AzureAccountManager;
using System.Security.Cryptography;
using System.Security;
using static BrivaVo.Common.Utility.LocalResourceAccessor;

namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions {

    public class AzureAccountManager : IAccountManager {
        /// <summary>
        /// Receives this manager instance when it is constructed.
        /// </summary>
        private readonly B2CAuthenticationService service;
        /// <summary>
        /// One RSA manager shared by every SigninInfo built here, so stored passwords are encrypted
        /// and decrypted with the same instance.
        /// </summary>
        private readonly RSACryptoServiceManager rsa;

        /// <summary>
        /// The Add methods remove a handler before adding it, so registering the same handler twice
        /// still invokes it only once.
        /// </summary>
        private Action<bool> NotifySignInChanged;
        private Action<bool> NotifySignOut;
        private Action<JObject> NotifySubscriptionPlanChanged;

        internal SigninInfo CurrentSigninInfo { get; set; }
        /// <summary>
        /// Notifications fire only when the value actually changes. Going from true to false raises
        /// three calls in this order: NotifySignInChanged(false),
        /// NotifySubscriptionPlanChanged(FreePlan), then NotifySignOut(false).
        /// </summary>
        public bool IsSignIn {
            get { return _isSignIn; }
            set {
                if (value != _isSignIn) {
                    _isSignIn = value;
                    NotifySignInChanged?.Invoke(_isSignIn);
                    if (!_isSignIn) {
                        NotifySubscriptionPlanChanged?.Invoke(FreePlan);
                        NotifySignOut?.Invoke(_isSignIn);
                    }
                }
                // Runs on every false assignment, even when the value was already false, and goes
                // through the SubscriptionPlan setter, so subscribers are notified again, this
                // time with an empty object.
                if (!_isSignIn) {
                    SubscriptionPlan = new JObject();
                }
            }
        }
        bool _isSignIn = false;
        /// <summary>
        /// Raises NotifySubscriptionPlanChanged on every assignment, even when the same object is
        /// assigned again.
        /// </summary>
        public JObject SubscriptionPlan {
            get { return _subscriptionPlan; }
            set {
                _subscriptionPlan = value;
                NotifySubscriptionPlanChanged?.Invoke(_subscriptionPlan);
            }
        }
        JObject _subscriptionPlan = new JObject();
        string sendGridAPIKey = string.Empty;

        readonly string TABLE_SIGNIN_INFO = "SigninInfo";
        readonly string COLUMN_ID = "ID";
        readonly string COLUMN_PASSWORD = "Password";

        private readonly IAccountManagerInitializer _initializer;
        private readonly ILocalResourceAccessor _accessor;

        public AzureAccountManager(IAccountManagerInitializer initializer) {
            service = new B2CAuthenticationService(this);
            rsa = new RSACryptoServiceManager();
            _initializer = initializer;
            // _accessor must be assigned before Initialize starts, because Initialize reads and
            // creates the table through it.
            _accessor = _initializer.GetLocalResourceAccessorInstance();


            // Not awaited. If Initialize throws, CurrentSigninInfo stays null and WaitInitialize
            // later replaces it with empty credentials once its 30 seconds run out.
            _ = Initialize();
        }

        private async Task Initialize() {

            await InitializeSigninInfoTable();

            // Only the first stored record is used; SetSigninInfo keeps the table to a single row.
            var info = (await ReadSigninInfoRecord()).FirstOrDefault();

            if (info != null) {
                // The stored password is encrypted, so passing true makes SigninInfo decrypt it
                // during construction.
                CurrentSigninInfo = new SigninInfo(rsa, info.ID, info.Password, true);
            }
            else {
                CurrentSigninInfo = new SigninInfo(rsa, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Polls every 100 ms and checks the deadline after each delay, so it gives up after about
        /// 30.1 seconds at most. On timeout it installs empty credentials and returns false. The
        /// callers here ignore the return value and go ahead with the service call anyway.
        /// </summary>
        private async Task<bool> WaitInitialize() {
            var timeoutSec = 30;
            var signinStart = DateTimeOffset.Now;
            while (CurrentSigninInfo == null) {
                await Task.Delay(100);
                if (signinStart.AddSeconds(timeoutSec) < DateTimeOffset.Now) {

                    CurrentSigninInfo = new SigninInfo(rsa, string.Empty, string.Empty);
                    return false;
                }
            }
            return true;
        }

        public async Task<string> AccessToken() {
            await WaitInitialize();
            return await service.AccessToken();
        }

        public async Task<CompanyContext> CompanyContext() {
            await WaitInitialize();
            // The context carries the current sign-in flag, so IsSignIn is brought in line with
            // it.
            var context = await service.AcquireCompanyContextSilently();
            IsSignIn = context.IsSignin;
            return context;
        }

        public async Task<bool> SignIn(bool interactive = false) {
            try {
                await WaitInitialize();

                // Silent sign-in is the default; interactive sign-in runs only when asked for.
                var signinResult = interactive == false ? await service.SignInSilentlyAsync() : await service.SignInInteractivelyAsync();
                IsSignIn = signinResult.IsSignin;
                Log.logger.Info($"Result of signin process : {IsSignIn}");
                return IsSignIn;
            }
            catch (MsalServiceException) {
                return false;
            }
            catch (MsalClientException) {
                return false;
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        public async Task<bool> SignUp() {
            await WaitInitialize();
            try {
                await WaitInitialize();
                // Windows uses the asynchronous sign-up flow; other systems use SignUpForMac,
                // which returns the flag directly. Exceptions that are not MSAL exceptions
                // propagate to the caller.
                if (OperatingSystem.IsWindows()) {
                    IsSignIn = (await service.SignUpAsync()).IsSignin;
                }
                else {
                    IsSignIn = service.SignUpForMac();
                }
                return IsSignIn;
            }
            catch (MsalServiceException) {
                return false;
            }
            catch (MsalClientException) {
                return false;
            }
        }

        public async Task<bool> SignOut() {
            await WaitInitialize();

            // Returns true when the service reports the account as no longer signed in. Exceptions
            // are not caught here.
            IsSignIn = (await service.SignOutAsync()).IsSignin;
            return !IsSignIn;
        }

        public async Task<bool> ResetPassword() {
            try {
                await WaitInitialize();
                // The return value is the sign-in state after the reset flow, chosen by platform
                // as in SignUp.
                if (OperatingSystem.IsWindows()) {
                    IsSignIn = (await service.ResetPasswordAsync()).IsSignin;
                }
                else {
                    IsSignIn = service.ResetPasswordAsyncForMac();
                }
                return IsSignIn;
            }
            catch (MsalServiceException) {
                return false;
            }
            catch (MsalClientException) {
                return false;
            }
        }

        public void SetSendGridAPIKey(string key) {
            // The key is held only in memory and is not written to the table.
            sendGridAPIKey = key;
        }

        public string GetSendGridAPIKey() {
            return sendGridAPIKey;
        }

        public void AddSignInChangedNotification(Action<bool> notifyAction) {
            NotifySignInChanged -= notifyAction;
            NotifySignInChanged += notifyAction;
            return;
        }

        public void RemoveSignInChangedNotification(Action<bool> notifyAction) {
            NotifySignInChanged -= notifyAction;
            return;
        }

        public void AddSubscriptionPlanChangedNotification(Action<JObject> notifyAction) {
            NotifySubscriptionPlanChanged -= notifyAction;
            NotifySubscriptionPlanChanged += notifyAction;
            return;
        }

        public void RemoveSubscriptionPlanChangedNotification(Action<JObject> notifyAction) {
            NotifySubscriptionPlanChanged -= notifyAction;
            return;
        }

        public void AddSignOutNotification(Action<bool> notifyAction) {
            NotifySignOut -= notifyAction;
            NotifySignOut += notifyAction;
            return;
        }

        /// <summary>
        /// Deletes every stored record before inserting the new one. If encryption fails,
        /// GetEncryptPassword returns an empty string and that is what gets stored.
        /// </summary>
        internal async Task SetSigninInfo(SigninInfo info) {

            //  1 account information only
            var infoRecords = await ReadSigninInfoRecord();
            foreach (var record in infoRecords) {
                await DeleteSigninInfoRecord(record.ID);
            }

            await CreateSigninInfoRecord(new SigninInfoTableRecord {
                ID = info.ID,
                Password = info.GetEncryptPassword()
            });
        }

        /// <summary>
        /// One static instance is passed to every subscriber on sign-out, so a change a handler
        /// makes to it is seen by later handlers and later sign-outs.
        /// </summary>
        static JObject FreePlan = new JObject {
            ["plan"] = "default",
            ["n_max_shared_user"] = 0,
            ["n_max_vw6_backup_setting"] = 0,
            ["n_max_vw6_backup_job"] = 0,
            ["b_display_report"] = false,
            ["b_media_inventory_management"] = false,
        };

        private async Task InitializeSigninInfoTable() {

            var resourceList =new ResourceList();
            var passwordList =new ResourceList();

            // The ID column goes in the first list and the Password column in the second; both are
            // TEXT with empty default data.
            resourceList.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = string.Empty });
            passwordList.Data.Add(new ResourceList.Resource { Title = COLUMN_PASSWORD, DataType = "TEXT", Data = string.Empty });


            await _accessor.Initialize(TABLE_SIGNIN_INFO, resourceList, passwordList);

        }


        /// <summary>
        /// Matches the row by ID and rewrites only its Password column.
        /// </summary>
        private async Task UpdateSigninInfoRecord(SigninInfoTableRecord record) {

            var targetList =new ResourceList();
            targetList.Data.Add(new ResourceList.Resource { Title = COLUMN_PASSWORD, DataType = "TEXT", Data = record.Password});

            var keyList =new ResourceList();
            keyList.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = record.ID });


            await _accessor.UpdateData(TABLE_SIGNIN_INFO, keyList, targetList);

        }

        private async Task CreateSigninInfoRecord(SigninInfoTableRecord record) {

            var resourceList =new ResourceList();
            resourceList.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = record.ID });
            resourceList.Data.Add(new ResourceList.Resource { Title = COLUMN_PASSWORD, DataType = "TEXT", Data = record.Password });


            await _accessor.CreateData(TABLE_SIGNIN_INFO, resourceList);

        }

        private async Task DeleteSigninInfoRecord(string id) {

            var resourceList = new ResourceList();
            resourceList.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = id });

            await _accessor.DeleteData(TABLE_SIGNIN_INFO, resourceList);
        }

        /// <summary>
        /// With a null id the filter list is empty and ReadData receives no ID filter. Rows that
        /// lack either column are skipped, so a partly written row never reaches Initialize.
        /// </summary>
        private async Task<List<SigninInfoTableRecord>> ReadSigninInfoRecord(string id = null) {


            var resourceList =new ResourceList();
            if (id != null) {
                resourceList.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = id });
            }
            var result =await _accessor.ReadData(TABLE_SIGNIN_INFO, resourceList);

            var infoList = new List<SigninInfoTableRecord>();
            foreach (var item in result) {
                var storedId = item.Data.Find(x => x.Title == COLUMN_ID)?.Data?.ToString();
                var storedPassword = item.Data.Find(x => x.Title == COLUMN_PASSWORD)?.Data?.ToString();

                if (storedId != null && storedPassword != null) {

                    infoList.Add(new SigninInfoTableRecord { ID = storedId, Password = storedPassword});
                }
            }

            return infoList;
        }

        public bool SetSigninInfo(string id, string password, bool isEncrypted = false) {

            // Replaces the in-memory credentials only; the table is written solely by the internal
            // SetSigninInfo. Always returns true.
            CurrentSigninInfo = new SigninInfo(rsa, id, password, isEncrypted);
            return true;
        }


        /// <summary>
        /// Row shape as stored, so Password here holds the encrypted text.
        /// </summary>
        class SigninInfoTableRecord {
            public string ID { get; set; } = string.Empty;

            public string Password { get; set; } = string.Empty;
        }

        /// <summary>
        /// After construction, Password holds plaintext when decryption succeeds.
        /// </summary>
        internal class SigninInfo {
            readonly RSACryptoServiceManager _rsa;

            [JsonProperty("id")]
            public string ID { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }

            public SigninInfo(RSACryptoServiceManager rsa, string id, string password, bool isEncrypted = false) {
                _rsa = rsa;
                ID = id;
                Password = password;

                if (isEncrypted) {
                    // If decryption fails, Password keeps the encrypted text it was given.
                    _ = DecryptPassword();
                }
            }

            /// <summary>
            /// Returns an empty string instead of throwing when encryption fails.
            /// </summary>
            public string GetEncryptPassword() {
                try {
                    return _rsa.Encrypt(Password);
                }
                catch {
                    return string.Empty;
                }
            }

            private bool DecryptPassword() {

                try {
                    Password = _rsa.Decrypt(Password);
                    return true;
                }
                catch {
                    return false;
                }
            }
        }
    }
}
