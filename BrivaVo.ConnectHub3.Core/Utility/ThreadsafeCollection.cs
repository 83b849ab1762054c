/*
 * Wraps a List<T> behind a ReaderWriterLockSlim: reads share a read lock, and each mutation runs a
 * read-write-read sequence under an upgradeable lock. Mutators pass the list operation and a
 * notification step to ReadAndWriteAction; the operation runs under the write lock, then the
 * notification under a read lock. Add and Insert store the affected index in Register, and
 * RemoveAt and Remove store it in UnRegister, so observers read that index inside their change
 * handler.
 */
using BrivaVo.Common.Utility;
using System.Collections;
using System.Collections.Specialized;

namespace BrivaVo.ConnectHub3.Core.Utility {
    /// <summary>
    /// Thread Safe Collection(ReaderWriterLockSlim)
    /// </summary>
    public class ThreadsafeCollection<T> : NotificationObject, IList<T>, ICollection, IReadOnlyList<T> {
        /// <summary>
        /// Created in each constructor and never exposed, so every access to the items goes through
        /// the lock below.
        /// </summary>
        private readonly IList<T> _list;
        public object SyncRoot { get; } = new object();
        /// <summary>
        /// Created with the default no-recursion policy, which is why ReadAction checks
        /// IsReadLockHeld before entering.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Stays -1 until the first Add or Insert; afterwards it holds the last index written, even
        /// after that item is removed.
        /// </summary>
        private int m_registernum = -1;
        private int m_unregisternum = -1;

        /// <summary>
        /// Initializes the collection.
        /// </summary>

        public ThreadsafeCollection() { _list = new List<T>(); }
        /// <summary>
        /// Initializes the collection.
        /// </summary>
        /// <param name="source">IEnumerable<T> instance to add on creation</param>
        public ThreadsafeCollection(IEnumerable<T> source) {
            if (source == null) { throw new ArgumentNullException("source"); }
            // Copies the items, so later changes to source do not reach this collection.
            _list = new List<T>(source);
        }

        /// <summary>
        /// 末尾に挿入されたIndexを取得する
        /// </summary>
        public int Register {
            get { return m_registernum; }
        }

        /// <summary>
        /// 削除Indexを取得する
        /// </summary>
        public int UnRegister {
            get { return m_unregisternum; }
        }

        /// <summary>
        /// Determines the index of a specific item in the IList<T>.
        /// </summary>
        public int IndexOf(T item) {
            return ReadAction(() => _list.IndexOf(item));
        }

        /// <summary>
        /// Inserts an item to the IList<T> at the specified index.
        /// </summary>
        public void Insert(int index, T item) {
            ReadAndWriteAction(() => _list.Insert(index, item), () => {
                // Set only after the insert succeeds; an out-of-range index throws from the write
                // step and skips this notification.
                m_registernum = index;
                // Index済み登録更新通知
                this.RaisePropertyChanged(() => this.Register);
            });
        }

        /// <summary>
        /// Removes the IList<T> item at the specified index.
        /// </summary>
        public void RemoveAt(int index) {
            // Reading _list[index] first throws for an out-of-range index before the write lock is
            // requested.
            ReadAndWriteAction<T> (
                () => _list[index],
                (removeitem) => {
                    _list.RemoveAt(index);
                },
                (removeItem) => {
                    m_unregisternum = index;
                    // Index済み削除更新通知
                    this.RaisePropertyChanged(() => this.UnRegister);
                });
        }

        /// <summary>
        /// Gets or sets the item at the specified index.
        /// </summary>
        public T this[int index] {
            get { return ReadAction(() => _list[index]); }
            set {
                ReadAndWriteAction<T>(
                    () => _list[index],
                    (oldItem) => {
                        _list[index] = value;
                    },
                    (oldItem) => {
                        RaisePropertyChanged(() => new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace));
                    });
            }
        }

        /// <summary>
        /// Add
        /// </summary>
        public void Add(T item) {
            // The index is computed after the add: a list of 3 items becomes 4 long, so Register
            // becomes 3.
            ReadAndWriteAction(() => _list.Add(item), () => {
                // 末尾に挿入されたIndex通知
                m_registernum = _list.Count - 1;
                this.RaisePropertyChanged(() => this.Register);
            });
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear() {
            ReadAndWriteAction<int>(() => _list.Count,
                (count) => {
                    // Count is captured under the upgradeable lock, so no other writer can change
                    // it before this check; an empty list is left alone and raises nothing.
                    if (count == 0) return;
                    _list.Clear();
                },
                (count) => {
                    // Count通知
                    if (count == 0) return;
                    this.RaisePropertyChanged(() => Count);
                });
        }

        /// <summary>
        /// Determine whether Contains item
        /// </summary>
        public bool Contains(T item) {
            return ReadAction(() => _list.Contains(item));
        }

        public void CopyTo(T[] array, int arrayIndex) {
            ReadAction(() => _list.CopyTo(array, arrayIndex));
        }

        /// <summary>
        /// Remove item
        /// </summary>
        public bool Remove(T item) {
            bool result = false;
            // IndexOf runs before removal so the reported index is where the item was; for [a, b,
            // a], removing a reports 0, since only the first match is removed.
            ReadAndWriteAction<int>(() => _list.IndexOf(item),
                (index) => { result = _list.Remove(item); },
                (index) => {
                    // A missing item gives IndexOf -1 and Remove false; nothing is reported then,
                    // and UnRegister keeps its old value.
                    if (!result) return;
                    // アイテム、数の差分
                    m_unregisternum = index;
                    this.RaisePropertyChanged(() => this.UnRegister);
                });
            return result;
        }

        /// <summary>
        /// Gets the number of items.
        /// </summary>
        public int Count {
            get { return ReadAction(() => _list.Count); }
        }

        /// <summary>
        /// Gets whether the collection is read-only
        /// </summary>
        public bool IsReadOnly { get { return _list.IsReadOnly; } }

        /// <summary>
        /// Gets an enumerator and avoid deadlock
        /// </summary>
        public IEnumerator<T> GetEnumerator() {
            // Enumerates a copy taken under the read lock, so the lock is not held during
            // iteration and the loop body may modify the collection; the copy does not show those
            // changes.
            return ReadAction(() => ((IEnumerable<T>)_list.ToArray()).GetEnumerator()) ?? Enumerable.Empty<T>().GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void CopyTo(Array array, int index) {
            ReadAction(() => ((ICollection)_list).CopyTo(array, index));
        }

        public bool IsSynchronized { get { return true; } }

        private void ReadAction(Action readAction) {
            if (readAction == null) { throw new ArgumentNullException("readAction"); }

            // Entering a read lock again on the same thread would throw LockRecursionException, so
            // a read nested in another read, such as a change handler querying Count, runs
            // directly under the lock already held.
            if (!_lock.IsReadLockHeld) {
                _lock.EnterReadLock();
                try {
                    readAction();
                }
                finally { _lock.ExitReadLock(); }
            }
            else readAction();
        }

        private TResult ReadAction<TResult>(Func<TResult> readAction) {
            if (readAction == null) { throw new ArgumentNullException("readAction"); }

            if (!_lock.IsReadLockHeld) {
                _lock.EnterReadLock();
                try { return readAction(); }
                finally { _lock.ExitReadLock(); }
            }
            else return readAction();
        }

        private void ReadAndWriteAction(Action writeAction, Action readAction) {
            #region コピー元
            //https://docs.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.exitupgradeablereadlock?view=netframework-4.8#system-threading-readerwriterlockslim-exitupgradeablereadlock
            #endregion コピー元

            if (writeAction == null) { throw new ArgumentNullException("writeAction"); }
            if (readAction == null) { throw new ArgumentNullException("readAction"); }

            // Only one thread may hold the upgradeable lock at a time, so whole mutations are
            // serialized, while plain readers continue until the write lock is requested.
            _lock.EnterUpgradeableReadLock();
            try {
                _lock.EnterWriteLock();
                try { writeAction(); }
                finally { _lock.ExitWriteLock(); }
                // Taking the read lock before leaving the upgradeable one keeps other writers out
                // while the notification step reads; a handler that calls a mutator throws
                // LockRecursionException.
                _lock.EnterReadLock();
                try { readAction(); }
                finally { _lock.ExitReadLock(); }
            }
            finally { _lock.ExitUpgradeableReadLock(); }
        }

        private void ReadAndWriteAction<TResult>(Func<TResult> readBeforeWriteAction, Action<TResult> writeAction,
            Action<TResult> readAfterWAction) {
            #region コピー元
            //https://docs.microsoft.com/en-us/dotnet/api/system.threading.readerwriterlockslim.exitupgradeablereadlock?view=netframework-4.8#system-threading-readerwriterlockslim-exitupgradeablereadlock
            #endregion コピー元

            if (readBeforeWriteAction == null) { throw new ArgumentNullException("readBeforeWriteAction"); }
            if (writeAction == null) { throw new ArgumentNullException("writeAction"); }
            if (readAfterWAction == null) { throw new ArgumentNullException("readAfterWAction"); }

            _lock.EnterUpgradeableReadLock();
            try {
                // The value read here is passed to both later steps and cannot be changed by
                // another writer in between, because the upgradeable lock is held across all
                // three.
                TResult readResult = readBeforeWriteAction();
                _lock.EnterWriteLock();
                try { writeAction(readResult); }
                finally { _lock.ExitWriteLock(); }
                _lock.EnterReadLock();
                try { readAfterWAction(readResult); }
                finally { _lock.ExitReadLock(); }
            }
            finally { _lock.ExitUpgradeableReadLock(); }
        }
    }
}
