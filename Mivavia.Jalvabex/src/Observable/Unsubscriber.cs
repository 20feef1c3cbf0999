/*
 * Removes one observer from an observable's list when disposed; because it holds the same list
 * instance, the removal takes effect in the live subscriber set.
 */
using System;
using System.Collections.Generic;

namespace Mivavia.Jalvabex.Observable
{
    public class Unsubscriber<T> : IDisposable
    {
        private List<IObserver<T>> _observers;
        private IObserver<T> _observer;

        internal Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
        {
            this._observers = observers;
            this._observer = observer;
        }

        public void Dispose()
        {
            // Disposing twice, or after the observer was already removed, does nothing.
            if (_observers.Contains(_observer))
            {
                _observers.Remove(_observer);
            }
        }
    }
}
