// Stands in for Unity's UnityWebRequestAsyncOperation.
namespace UnityEngine.Networking
{
    /// <summary>
    /// Done when the request's HTTP call has finished; a coroutine yielding it resumes on the next
    /// frame after that.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone
        {
            get { return request.isDone; }
        }
    }
}
