// Stand-in for FishNet's SyncVar<T>, SyncList<T> and their settings: they hold the value and raise
// OnChange as server (asServer true) and then, when the host's client runs, as client (false).
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    public enum ReadPermission { Observers }

    public enum WritePermission { ServerOnly }

    /// <summary>Says what the real library enforces (server writes, observers read); one process needs none of it.</summary>
    public struct SyncTypeSettings
    {
        public SyncTypeSettings(WritePermission writePermission, ReadPermission readPermission) { }
    }

    public enum SyncListOperation { Add, Set, Clear }

    internal static class SyncSides
    {
        /// <summary>Raises a change on the server side, then on the host's client, as each runs.</summary>
        internal static void Raise(System.Action<bool> raise)
        {
            if (InstanceFinder.IsServerStarted) raise(true);
            if (InstanceFinder.IsClientStarted) raise(false);
        }
    }

    public class SyncVar<T>
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        T value;

        public SyncVar(T initialValue) { value = initialValue; }
        public SyncVar(T initialValue, SyncTypeSettings settings) : this(initialValue) { }

        public event OnChanged OnChange;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T prev = this.value;
                this.value = value;
                if (OnChange != null) SyncSides.Raise(asServer => OnChange?.Invoke(prev, value, asServer));
            }
        }

        /// <summary>For Instantiate: a copy of this value for the clone, with no listeners.</summary>
        public object __CloneFor(object owner) => new SyncVar<T>(value);

        public override string ToString() => value?.ToString();
    }

    public class SyncList<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);

        readonly List<T> items = new List<T>();

        public event SyncListChanged OnChange;

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set
            {
                T old = items[index];
                items[index] = value;
                Changed(SyncListOperation.Set, index, old, value);
            }
        }

        public void Add(T item)
        {
            items.Add(item);
            Changed(SyncListOperation.Add, items.Count - 1, default, item);
        }

        public void Clear()
        {
            items.Clear();
            Changed(SyncListOperation.Clear, -1, default, default);
        }

        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();

        void Changed(SyncListOperation op, int index, T oldItem, T newItem)
        {
            if (OnChange != null) SyncSides.Raise(asServer => OnChange?.Invoke(op, index, oldItem, newItem, asServer));
        }

        /// <summary>For Instantiate: a copy of these items for the clone, with no listeners.</summary>
        public object __CloneFor(object owner)
        {
            var copy = new SyncList<T>();
            copy.items.AddRange(items);
            return copy;
        }
    }
}
