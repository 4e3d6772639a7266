/*
 * Wraps an action as IDisposable and runs it at most once, even when Dispose is called
 * concurrently. The lock guards only the flag, so the action runs outside it. NewDummy gives a
 * disposable that does nothing.
 */
using System;

namespace IDA.Utils
{
    public class GenericDisposable : IDisposable
    {
        #region Public Methods
        public GenericDisposable(Action disposeAction)
        {
            if (disposeAction == null) throw new ArgumentNullException(nameof(disposeAction));
            this.disposeAction = disposeAction;
        }

        public void Dispose()
        {
            // Only the first caller sets the flag and goes on to run the action; every later call
            // returns here.
            lock (lockObject)
            {
                if (disposed) return;
                disposed = true;
            }

            // If the action throws, the exception reaches the caller, but the object still counts
            // as disposed.
            try
            {
                disposeAction();
            }
            finally
            {
                // Releases the action and anything it captured, even if the action threw.
                disposeAction = null;
            }
        }

        /// <summary>
        /// Useful where an IDisposable is required but there is nothing to release.
        /// </summary>
        public static IDisposable NewDummy()
        {
            return new GenericDisposable(() => { });
        }  
        #endregion

        #region Private fields
        private Action disposeAction;
        private readonly object lockObject = new object();
        private bool disposed = false;
        #endregion
    }
}
