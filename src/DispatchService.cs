using System;
using System.Windows;

namespace LantaDor
{
    public static class DispatchService
    {
        /// <summary>Runs the action on the UI thread, at once when already there or when there is no UI.</summary>
        public static void Invoke(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }
    }
}
