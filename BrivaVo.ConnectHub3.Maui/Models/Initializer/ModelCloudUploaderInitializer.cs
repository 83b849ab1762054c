/*
 * Gives the model cloud uploader the account manager held by the DI container.
 */
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

public class ModelCloudUploaderInitializer : IModelCloudUploaderInitializer
{
  public IAccountManager GetAccountManagerInstance() => DIContainer.AccountManagerInstance();
}
