// Stands in for the Sentry SDK's Scope (the environment, user and breadcrumbs sent with events).
using System.Collections.Generic;

namespace Sentry
{
    public class Scope
    {
        // As the SDK's default MaxBreadcrumbs: the oldest go first.
        private const int MaxBreadcrumbs = 100;
        private readonly List<Breadcrumb> mBreadcrumbs = new List<Breadcrumb>();

        public string Environment { get; set; }
        public User User { get; set; }

        public IReadOnlyCollection<Breadcrumb> Breadcrumbs
        {
            get { return mBreadcrumbs.AsReadOnly(); }
        }

        internal void AddBreadcrumb(Breadcrumb breadcrumb)
        {
            mBreadcrumbs.Add(breadcrumb);
            if (mBreadcrumbs.Count > MaxBreadcrumbs)
            {
                mBreadcrumbs.RemoveAt(0);
            }
        }
    }
}
