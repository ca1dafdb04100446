// Stands in for Unity's IMultipartFormSection.
namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }

        byte[] sectionData { get; }

        string fileName { get; }

        string contentType { get; }
    }
}
