// Stands in for the Sentry SDK's User (who the events are about).
using System.Collections.Generic;

namespace Sentry
{
    public class User
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public IDictionary<string, string> Other { get; set; }
    }
}
