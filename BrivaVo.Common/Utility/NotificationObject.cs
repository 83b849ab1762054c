using System.ComponentModel;
using System.Linq.Expressions;

namespace BrivaVo.Common.Utility
{
    /// <summary>
    /// INotifyPropertyChanged base class.
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the change of the property the lambda reads. A lambda that is not a member
        /// access (one returning event args, say) raises a change of every property (empty name).
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged((propertyExpression.Body as MemberExpression)?.Member.Name ?? string.Empty);
        }
    }
}
