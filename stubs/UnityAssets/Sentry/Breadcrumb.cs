// Stands in for the Sentry SDK's Breadcrumb (a trail entry sent with events).
using System;

namespace Sentry
{
    public class Breadcrumb
    {
        public Breadcrumb(string message, string category)
        {
            Message = message;
            Category = category;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public string Message { get; private set; }
        public string Category { get; private set; }
        public DateTimeOffset Timestamp { get; private set; }
    }
}
