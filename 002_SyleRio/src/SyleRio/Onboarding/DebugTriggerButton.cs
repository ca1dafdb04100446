/*
 * Debug button that fires a configured onboarding trigger with key/value parameters set in the
 * inspector. Two trigger-and-first-parameter combinations take shortcuts: one loads the training
 * scene, the other clears the dashboard preference. Every other case builds an EventSequence with
 * isBypassCount set and fills a parameter dictionary. It attaches button or close callbacks for a
 * few known triggers and sends the sequence through EventSequenceManager. The status text, hidden
 * on enable, is shown after any click.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace SyleRio.Onboarding
{
    /// <summary>
    /// Key/value pair edited in the inspector; most pairs are sent as string parameters, while two
    /// keys are replaced by values computed from user data.
    /// </summary>
    [System.Serializable]
    public class TriggerParams
    {
        public string Key;
        public string Value;
    }

    [RequireComponent(typeof(Button))]
    public class DebugTriggerButton : MonoBehaviour
    {
        [Header("Trigger/Params")]
        [SerializeField] private Onboarding.SequenceTrigger _trigger;
        [SerializeField] private TriggerParams[] _triggerParams;
        [SerializeField] private GameObject _statusText;

        private void OnEnable()
        {
            if (_statusText != null)
            {
                _statusText.SetActive(false);
            }
        }

        private void Start()
        {
            Button button = GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                TriggerEvent(_trigger, _triggerParams);
            });
        }

        /// <summary>
        /// Only triggerParams[0] is checked for the two shortcut branches, so a matching name pair
        /// later in the array falls through to the general path; HowTo with
        /// [{flag,x},{name,assessment}] sends a normal request.
        /// </summary>
        private void TriggerEvent(Onboarding.SequenceTrigger trigger, TriggerParams[] triggerParams)
        {
            if (trigger == Onboarding.SequenceTrigger.HowTo && triggerParams.Length >= 1 &&
                triggerParams[0].Key == "name" && triggerParams[0].Value == "assessment")
            {
                // Set before LoadScene so both values are already in DataManager when the training
                // scene loads.
                DataManager.Instance.DebugSequence = Onboarding.DebugSequence.HowToAssessment;
                DataManager.Instance.TrainingSceneType = TrainingSceneType.Demo;
                SceneManager.LoadScene("Scenes/TrainingScene");
            }
            else if (trigger == Onboarding.SequenceTrigger.NewFeature && triggerParams.Length >= 1 &&
                triggerParams[0].Key == "name" && triggerParams[0].Value == "dashboard type")
            {
                // Requires an active DashboardMode in the loaded scene, since FindObjectOfType
                // returns null when none is found.
                GameObject.FindObjectOfType<DashboardMode>().ClearPreference();
            }
            else
            {
                EventSequence eventSequence = new EventSequence(trigger);
                eventSequence.IsBypassCount = true;
                // Keys must be unique because Dictionary.Add throws on a repeat; for NewFeature, a
                // triggerParam named userType or dateCompareLess collides with the entries
                // HandleNewFeature adds.
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                if (trigger == Onboarding.SequenceTrigger.NewFeature)
                {
                    HandleNewFeature(eventSequence, parameters);
                }

                if (trigger == Onboarding.SequenceTrigger.LoadEnduser)
                {
                    // When the LoadEnduser sequence closes, this method calls itself with a
                    // LoadPage trigger named enduser dashboard, which sends a second request.
                    eventSequence.OnClose = _ =>
                    {
                        TriggerEvent(SequenceTrigger.LoadPage, new TriggerParams[] { new TriggerParams { Key = "name", Value = "enduser dashboard" } });
                    };
                    eventSequence.PrimaryButton = onboarding => { onboarding.GoToNextStep.Invoke(); };
                }

                for (int i = 0; i < triggerParams.Length; i++)
                {
                    if (triggerParams[i].Key == "isAbleToDoOpenTraining")
                    {
                        // The configured Value of these two keys is ignored; a bool from the
                        // user's data is sent instead, true here when either flag is set.
                        parameters.Add(triggerParams[i].Key, DataManager.Instance.AllUserInfo.Data.AdvancedAdmin ||
                           DataManager.Instance.AllUserInfo.Data.UserPackage.OpenTrainingAccess);
                    }
                    else if (triggerParams[i].Key == "isAdvanced")
                    {
                        parameters.Add(triggerParams[i].Key, DataManager.Instance.AllUserInfo.Data.AdvancedAdmin);
                    }
                    else
                    {
                        if (trigger == SequenceTrigger.UnlockFeature && 
                            triggerParams[i].Key == "name" && triggerParams[i].Value == "leaderboard admin")
                        {
                            // Both buttons save the leaderboard opt-in choice (true for primary,
                            // false for secondary) and advance to the next step whether or not the
                            // save succeeded.
                            eventSequence.PrimaryButton = onboarding =>
                            {
                                DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetIsOptInLeaderboard(true, isSuccess =>
                                {
                                    onboarding.GoToNextStep.Invoke();
                                }));
                            };

                            eventSequence.SecondaryButton = onboarding =>
                            {
                                DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetIsOptInLeaderboard(false, isSuccess =>
                                {
                                    onboarding.GoToNextStep.Invoke();
                                }));
                            };
                        }
                        else if (trigger == SequenceTrigger.HowTo && triggerParams[i].Key == "name" && triggerParams[i].Value == "intro")
                        {
                            eventSequence.PrimaryButton = onboarding =>
                            {
                                DataManager.Instance.TrainingSceneType = TrainingSceneType.Demo;
                                SceneManager.LoadScene("Scenes/TrainingScene");
                            };

                            eventSequence.SecondaryButton = onboarding =>
                            {
                                DataManager.Instance.TrainingSceneType = TrainingSceneType.Training;
                                SceneManager.LoadScene("Scenes/TrainingScene");
                            };
                        }

                        // Reached for every other key, including the name pairs above, so their
                        // string Value is still sent.
                        parameters.Add(triggerParams[i].Key, triggerParams[i].Value);
                    }
                }

                eventSequence.Parameters = parameters;
                EventSequenceManager.TriggerEvent(eventSequence);
                // Closes the debug window once the request has started; the reply is handled later
                // in the manager's callback.
                Singleton<DebugTrigger>.Instance.SetActive(false);
            }

            // Runs after all three branches, so the status shows even when a scene load was just
            // requested.
            if (_statusText != null)
            {
                _statusText.SetActive(true);
            }
        }

        /// <summary>
        /// Adds userType and dateCompareLess to the first NewFeature request. Its OnClose sends a
        /// second NewFeature request with the same userType and date plus one access flag. The
        /// second request has no OnClose, so the chain stops there.
        /// </summary>
        private void HandleNewFeature(EventSequence eventSequence, Dictionary<string, object> parameters)
        {
            // DateTime.MinValue, formatted by the project's API string helper, is sent as
            // dateCompareLess in both requests.
            string lastLoginDate = Extensions.ToStringAPI(System.DateTime.MinValue);
            parameters.Add("dateCompareLess", lastLoginDate);

            // User type
            if (DataManager.Instance.UserAuthData.role == "END_USER")
            {
                // END_USER accounts map to b2c or enduser; every other role maps to suadmin or
                // trainer below.
                string userType = DataManager.Instance.AllUserInfo.Data.IsB2C ? "b2c" : "enduser";
                parameters.Add("userType", userType);
                eventSequence.OnClose = _ => 
                {
                    EventSequence nextSequence = new EventSequence(Onboarding.SequenceTrigger.NewFeature);
                    // openTrainingAccess is read when the close callback runs, while userType and
                    // the date were fixed when this method ran.
                    nextSequence.Parameters = new Dictionary<string, object>
                    {
                        { "userType", userType },
                        { "openTrainingAccess", DataManager.Instance.AllUserInfo.Data.UserPackage.OpenTrainingAccess },
                        { "dateCompareLess", lastLoginDate }
                    };
                    nextSequence.IsBypassCount = true;
                    EventSequenceManager.TriggerEvent(nextSequence);
                };
            }
            else
            {
                string adminType = DataManager.Instance.IsSuperAdmin() ? "suadmin" : "trainer";
                parameters.Add("userType", adminType);
                eventSequence.OnClose = _ =>
                {
                    EventSequence nextSequence = new EventSequence(Onboarding.SequenceTrigger.NewFeature);
                    // isAdvancedAdmin takes the place of openTrainingAccess for admin roles and is
                    // likewise read at close time.
                    nextSequence.Parameters = new Dictionary<string, object>
                    {
                        { "userType", adminType },
                        { "isAdvancedAdmin", DataManager.Instance.AllUserInfo.Data.AdvancedAdmin },
                        { "dateCompareLess", lastLoginDate }
                    };
                    nextSequence.IsBypassCount = true;
                    EventSequenceManager.TriggerEvent(nextSequence);
                };
            }
        }
    }
}
