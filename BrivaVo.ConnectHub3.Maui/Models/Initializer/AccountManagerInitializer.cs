/*
 * Supplies the account manager with the container's concrete SQLite accessor singleton as its
 * local resource store.
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

public class AccountManagerInitializer : IAccountManagerInitializer
{
    public ILocalResourceAccessor GetLocalResourceAccessorInstance()
    {
        return DIContainer.SQLiteAccessorInstance();
    }
}
