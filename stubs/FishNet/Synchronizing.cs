// Stand-in for FishNet's SyncVar<T>, SyncList<T> and their settings: they hold the value and raise
// OnChange as server (asServer true) and then, when the host's client runs, as client (false).
using System.Collections;
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    public enum ReadPermission { Observers }

    public enum WritePermission { ServerOnly }

    public struct SyncTypeSettings
    {
        public WritePermission WritePermission;
        public ReadPermission ReadPermission;

        public SyncTypeSettings(WritePermission writePermission, ReadPermission readPermission)
        {
            WritePermission = writePermission;
            ReadPermission = readPermission;
        }
    }

    public enum SyncListOperation { Add, Insert, Set, RemoveAt, Clear }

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

        readonly SyncTypeSettings settings;
        T value;

        public SyncVar() { }
        public SyncVar(T initialValue) { value = initialValue; }
        public SyncVar(SyncTypeSettings settings) { this.settings = settings; }
        public SyncVar(T initialValue, SyncTypeSettings settings) { value = initialValue; this.settings = settings; }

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
        public object __CloneFor(object owner) => new SyncVar<T>(value, settings);

        public override string ToString() => value?.ToString();
    }

    public class SyncList<T> : IEnumerable<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);

        readonly SyncTypeSettings settings;
        readonly List<T> items = new List<T>();

        public SyncList() { }
        public SyncList(SyncTypeSettings settings) { this.settings = settings; }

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

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            Changed(SyncListOperation.Insert, index, default, item);
        }

        public bool Remove(T item)
        {
            int index = items.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T old = items[index];
            items.RemoveAt(index);
            Changed(SyncListOperation.RemoveAt, index, old, default);
        }

        public void Clear()
        {
            items.Clear();
            Changed(SyncListOperation.Clear, -1, default, default);
        }

        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        void Changed(SyncListOperation op, int index, T oldItem, T newItem)
        {
            if (OnChange != null) SyncSides.Raise(asServer => OnChange?.Invoke(op, index, oldItem, newItem, asServer));
        }

        /// <summary>For Instantiate: a copy of these items for the clone, with no listeners.</summary>
        public object __CloneFor(object owner)
        {
            var copy = new SyncList<T>(settings);
            copy.items.AddRange(items);
            return copy;
        }
    }
}
