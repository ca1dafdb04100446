// Stands in for Unity's WWWForm.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Text fields, sent URL-encoded (application/x-www-form-urlencoded) in the order added.
    /// </summary>
    public class WWWForm
    {
        private readonly List<string> fieldNames = new List<string>();
        private readonly List<string> fieldValues = new List<string>();

        /// <summary>
        /// Unlike Unity's WWWForm, only string fields exist here: there is no int or Encoding
        /// overload and no AddBinaryData.
        /// </summary>
        public void AddField(string fieldName, string value)
        {
            fieldNames.Add(fieldName);
            fieldValues.Add(value ?? "");
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                result["Content-Type"] = "application/x-www-form-urlencoded";
                return result;
            }
        }

        public byte[] data
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append('&');
                    }
                    sb.Append(Networking.UnityWebRequest.EscapeURL(fieldNames[i])).Append('=').Append(Networking.UnityWebRequest.EscapeURL(fieldValues[i]));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }
    }
}
