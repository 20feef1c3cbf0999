/*
 * Broadcasts Data.Build values to subscribed observers by forwarding OnNext, OnCompleted and
 * OnError to each of them in subscription order.
 */
using System;
using System.Collections.Generic;
using Mivavia.Logging;

namespace Mivavia.Jalvabex.Observable
{
    public class Build : IObservable<Data.Build>
    {
        /// <summary>
        /// Each Unsubscriber gets this same list and removes entries from it directly.
        /// </summary>
        private List<IObserver<Data.Build>> observers = new List<IObserver<Data.Build>>();

        public void OnNext(Data.Build data)
        {
            // If an observer throws, the loop ends and later observers miss that value.
            foreach (var observer in observers)
            {
                observer.OnNext(data);
            }
        }

        public void OnCompleted()
        {
            foreach (var observer in observers)
            {
                observer.OnCompleted();
            }
        }

        public void OnError(Exception exception)
        {
            foreach (var observer in observers)
            {
                observer.OnError(exception);
            }
        }

        public IDisposable Subscribe(IObserver<Data.Build> observer)
        {
            // An observer that is already present is not added again, but it still gets a new
            // Unsubscriber that removes its single entry.
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }

            return new Unsubscriber<Data.Build>(observers, observer);
        }
    }
}
