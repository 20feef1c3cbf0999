/*
 * Broadcasts Data.Push values to subscribed observers, forwarding OnNext, OnCompleted and OnError
 * to each of them in subscription order.
 */
using System;
using System.Collections.Generic;
using Mivavia.Logging;

namespace Mivavia.Jalvabex.Observable
{
    public class Push : IObservable<Data.Push>
    {
        /// <summary>
        /// Each Unsubscriber shares this list and removes entries from it directly.
        /// </summary>
        private List<IObserver<Data.Push>> observers = new List<IObserver<Data.Push>>();

        public void OnNext(Data.Push data)
        {
            // An observer that throws ends the loop, so the observers after it do not receive that
            // value.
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

        public IDisposable Subscribe(IObserver<Data.Push> observer)
        {
            // A duplicate subscription is ignored, although it still returns a new Unsubscriber
            // for the same observer.
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }

            return new Unsubscriber<Data.Push>(observers, observer);
        }
    }
}
