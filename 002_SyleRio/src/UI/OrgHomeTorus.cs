using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The users-by-activity ring on the org home page. The segments, in the activity codes' order
/// (no sessions, active, recently active, recently inactive, inactive), follow one another round
/// the ring, each as long as its share of the users; each has its count, and the centre shows the
/// total.
/// </summary>
public class OrgHomeTorus : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Image[] _segments = new Image[5];
    [SerializeField] private TMP_Text[] _counts = new TMP_Text[5];
    [SerializeField] private TMP_Text _total;

    public void SetTorusData(int active, int inactive, int recentlyActive, int recentlyInactive, int usersWithNoSessions)
    {
        int[] values = new int[] { usersWithNoSessions, active, recentlyActive, recentlyInactive, inactive };
        int total = 0;
        foreach (int value in values)
        {
            total += value;
        }

        if (_total != null)
        {
            _total.text = total.ToString();
        }

        // Each segment starts where the one before ends; the angle turns clockwise, so the z
        // rotation is negative. With no users every segment is empty.
        float start = 0f;
        for (int i = 0; i < values.Length; i++)
        {
            float share = (total > 0) ? (float)values[i] / total : 0f;

            if (i < _segments.Length && _segments[i] != null)
            {
                _segments[i].fillAmount = share;
                _segments[i].transform.localEulerAngles = new Vector3(0f, 0f, -360f * start);
            }

            if (i < _counts.Length && _counts[i] != null)
            {
                _counts[i].text = values[i].ToString();
            }

            start += share;
        }
    }
}
