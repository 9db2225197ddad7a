using System;
using System.Reactive;
using System.Reactive.Linq;

namespace Renvetec.Threading
{
    /// <summary>
    /// Base for objects whose property changes are grouped: setters mark HasChanges inside a
    /// GetLock() block, and Changed is raised once when the outermost block ends.
    /// </summary>
    public abstract class ChangeableBase : IChangeable
    {
        private readonly object _changeLock = new object();
        private readonly object _propertyLock = new object();
        private int _updateCount;
        private bool _hasChanges;

        /// <summary>
        /// Guards the property fields of the subclass; never held while Changed is raised by
        /// EndUpdate.
        /// </summary>
        protected object PropertyLock
        {
            get { return _propertyLock; }
        }

        public bool IsUpdating
        {
            get { lock (_changeLock) return _updateCount > 0; }
        }

        /// <summary>
        /// Setting true outside an update raises Changed at once and leaves the flag clear;
        /// inside an update it waits for the outermost EndUpdate.
        /// </summary>
        public bool HasChanges
        {
            get { lock (_changeLock) return _hasChanges; }
            set
            {
                bool raise;
                lock (_changeLock)
                {
                    raise = value && _updateCount == 0;
                    _hasChanges = value && !raise;
                }
                if (raise)
                    OnChanged();
            }
        }

        public void BeginUpdate()
        {
            lock (_changeLock)
                _updateCount++;
        }

        public void EndUpdate()
        {
            bool raise;
            lock (_changeLock)
            {
                if (_updateCount == 0)
                    return;
                _updateCount--;
                raise = _updateCount == 0 && _hasChanges;
                if (raise)
                    _hasChanges = false;
            }
            if (raise)
                OnChanged();
        }

        /// <summary>
        /// Ends an update without raising Changed; the outermost cancel drops the pending changes.
        /// </summary>
        public void CancelUpdate()
        {
            lock (_changeLock)
            {
                if (_updateCount == 0)
                    return;
                _updateCount--;
                if (_updateCount == 0)
                    _hasChanges = false;
            }
        }

        public ChangeLock GetLock()
        {
            return new ChangeLock(this);
        }

        public event EventHandler Changed;

        public IObservable<EventPattern<object>> OnChange
        {
            get
            {
                return Observable.FromEventPattern(h => Changed += h, h => Changed -= h);
            }
        }

        /// <summary>
        /// Raises Changed now, whether or not an update is open.
        /// </summary>
        protected virtual void OnChanged()
        {
            var changed = Changed;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }
    }
}
