/*
 * Abstract base for MAUI content views whose virtual members default to no-ops or neutral values,
 * so derived controls override only what they need. A host builds the control with a resource
 * accessor. It can then pass in delegates for device-twin updates, direct-method registration and
 * closing the window. It can also ask the control for its icon, menu text, window and notification
 * flags, and await its initialization.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrivaVo.Common.Interface;
using Microsoft.Azure.Devices.Client;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;

namespace BrivaVo.CommonUtility
{
    /// <summary>
    /// 全コントロールクラスの基底クラス
    /// </summary>
    public abstract class CommonUtilityControl : ContentView, IDisposable
    {
        /// <summary>
        /// Readonly and public, so subclasses share the accessor from construction; it is not
        /// null-checked.
        /// </summary>
        public readonly ILocalResourceAccessor _localResourceAccessor;
        public CommonUtilityControl(ILocalResourceAccessor localResourceAccessor)
        {
            _localResourceAccessor = localResourceAccessor;
        }
        /// <summary>
        /// Empty by default; subclasses holding resources override it.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// エージェント名と一致した時のみ実行可能。
        /// 他アプリからの直接触れない。子アプリで内容固有のデータ分析が必要な場合に実施。
        /// </summary>
        /// <param name="specifications">DesiredProperties</param>
        public virtual void NotifySubscription(JObject specifications)
        {
        }
        /// <summary>
        /// 多くの場合はDesiredProperties 更新指定として使われる。
        /// </summary>
        public virtual void GetUpdateDeviceTwinMethod(Func<Dictionary<string, object>, Task<bool>> updateDeviceTwinMethod)
        {
        }

        /// <summary>
        /// 多くの場合はDirectMethod 呼び出し指定として使われる。
        /// </summary>
        public virtual void GetDirectMethodRegisterMethod(Func<string, MethodCallback, object?, Task<bool>> dmRegisterMethod)
        {
        }

        /// <summary>
        /// エージェントのツリーメニューアイコン (16x16)。
        /// 追加したプロジェクトのEmbeddedResourceか、直接指定が必要。
        /// </summary>
        public virtual byte[] GetIconImage()
        {
            // Returns an empty array rather than null when no icon is supplied.
            return Array.Empty<byte>();
        }

        /// <summary>
        /// エージェントのツリーメニューの文字列。
        /// </summary>
        public virtual string GetMenuString()
        {
            return string.Empty;
        }

        /// <summary>
        /// ウィンドウを閉じる処理を受け取る。
        /// </summary>
        public virtual void SetCloseAction(Action closeWindow)
        {
        }

        /// <summary>
        /// IoTHubからの受信を待機している状態を示す。
        /// </summary>
        public virtual bool IsExistNotification()
        {
            return false;
        }
        public virtual bool HasWindow()
        {
            // Unlike the other defaults this returns true, so a control without a window must
            // override it.
            return true;
        }
        public virtual Task Initialize()
        {
            // A completed task lets callers await Initialize even when a subclass does nothing.
            return Task.CompletedTask;
        }
    }
}
