/*
 * Holds a mutable key/value pair that raises PropertyChanged with the property's name each time
 * Key or Value is assigned, so bound views can refresh.
 */
using System.ComponentModel;

namespace BrivaVo.ConnectHub3.Core.Utility {
    public class ObservableKeyValuePair<TKey, TValue> : INotifyPropertyChanged {
        #region コンストラクタ
        public ObservableKeyValuePair(TKey key, TValue value) {
            this.key = key;
            this.value = value;
        }
        #endregion コンストラクタ

        #region プロパティ
        private TKey key;
        private TValue value;

        public TKey Key {
            get { return key; }
            set {
                key = value;
                // Raised on every assignment, even when the new key equals the old one.
                OnPropertyChanged("Key");
            }
        }

        public TValue Value {
            get { return value; }
            set {
                this.value = value;
                OnPropertyChanged("Value");
            }
        }
        #endregion プロパティ

        #region プロパティ変更イベント
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティ変更を通知する。
        /// </summary>
        /// <param name="name">プロパティ名</param>
        public void OnPropertyChanged(string name)
        {
            // With no subscribers the null-conditional call does nothing, so raising before any
            // binding causes no error.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion プロパティ変更イベント
    }
}
