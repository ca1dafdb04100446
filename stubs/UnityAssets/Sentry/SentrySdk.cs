// Stands in for the Sentry SDK's SentrySdk (breadcrumbs and scope kept in memory; nothing is sent).
using System;

namespace Sentry
{
    public static class SentrySdk
    {
        private static readonly Scope CurrentScope = new Scope();

        public static void AddBreadcrumb(string message, string category = null)
        {
            lock (CurrentScope)
            {
                CurrentScope.AddBreadcrumb(new Breadcrumb(message, category));
            }
        }

        public static void ConfigureScope(Action<Scope> configureScope)
        {
            lock (CurrentScope)
            {
                configureScope(CurrentScope);
            }
        }
    }
}
