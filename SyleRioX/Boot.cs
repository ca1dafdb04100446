using System;
using System.Collections;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SyleRioX
{
    /// <summary>
    /// What the startup scene and the login scene hold, created with the real classes and given the
    /// serialized values a scene would give them. Scenes are not written, so this is where they are
    /// built; the tests build the app the same way.
    /// </summary>
    public static class Boot
    {
        public class Credentials
        {
            public string Email;
            public string Password;
        }

        /// <summary>
        /// The fixed outside hosts of the code (*.example) go to the web service of config-local.json
        /// unless SYLERIO_OUTSIDE_HOSTS_URL says otherwise.
        /// </summary>
        public static void PointSettingsAtThisMachine()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SYLERIO_OUTSIDE_HOSTS_URL")))
            {
                string config = Path.Combine(Application.streamingAssetsPath, "config-local.json");
                Environment.SetEnvironmentVariable("SYLERIO_OUTSIDE_HOSTS_URL", JsonUtility.FromJson<ConfigData>(File.ReadAllText(config)).WebserviceURL);
            }
        }

        /// <summary>
        /// Creates the startup scene's objects; DataManager.Start then loads its data and LoginScene,
        /// whose screen is built here when it loads.
        /// </summary>
        public static DataManager Start(Credentials credentials)
        {
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "LoginScene")
                {
                    CreateLoginScreen(credentials);
                }
                else if (Singleton<DataManager>.Instance?.AllUserInfo?.Data != null)
                {
                    UserInfo user = Singleton<DataManager>.Instance.AllUserInfo.Data;
                    Debug.Log("Logged in as " + user.sFirstName + " " + user.sLastName + ": " + scene.name);
                }
            };

            GameObject managers = new GameObject("DataManager");
            managers.SetActive(false);
            managers.AddComponent<RemoteConfig>();
            DataManager dataManager = managers.AddComponent<DataManager>();
            dataManager.UseConfigType = DataManager.ConfigType.Local;
            dataManager.CDNWrapper = managers.AddComponent<DownloadCDNProtectedFile>();
            dataManager.UIAudio = ScriptableObject.CreateInstance<UIAudioProfile>();
            dataManager.TrainingAudioDigital = CreateTrainingAudio();
            dataManager.TrainingAudioClassic = CreateTrainingAudio();
            GameObject blocker = new GameObject("SceneLoadClickBlocker");
            blocker.SetActive(false);
            blocker.transform.SetParent(managers.transform);
            dataManager.SceneLoadClickBlockerPrefab = blocker;
            managers.AddComponent<DataEditManager>();
            managers.AddComponent<InactivityCheck>();

            new GameObject("PointerCursor").AddComponent<PointerCursor>();
            new GameObject("CursorLoader").AddComponent<CursorLoader>();
            GameObject audio = new GameObject("PersistentAudioHelper");
            audio.SetActive(false);
            audio.AddComponent<PersistentAudioHelper>().Source = audio.AddComponent<AudioSource>();
            audio.SetActive(true);

            managers.SetActive(true);
            return dataManager;
        }

        private static TrainingAudioProfile CreateTrainingAudio()
        {
            TrainingAudioProfile profile = ScriptableObject.CreateInstance<TrainingAudioProfile>();
            profile.selectTarget = new AudioClip[0];
            return profile;
        }

        /// <summary>
        /// LoginScene's screen: the LoginManager with its inputs, button and error text. With
        /// credentials it types them and presses the button, as the user does.
        /// </summary>
        public static LoginManager CreateLoginScreen(Credentials credentials)
        {
            GameObject screen = new GameObject("LoginManager", typeof(RectTransform));
            screen.SetActive(false);
            LoginManager login = screen.AddComponent<LoginManager>();
            TMP_InputField email = Child<TMP_InputField>(screen, "Email");
            TMP_InputField password = Child<TMP_InputField>(screen, "Password");
            Button button = Child<Button>(screen, "LoginButton");
            TMP_Text error = Child<TextMeshProUGUI>(screen, "Error");
            SetField(login, "_emailInput", email);
            SetField(login, "_passwordInput", password);
            SetField(login, "_loginButton", button);
            SetField(login, "_errorText", error);
            if (credentials != null)
            {
                screen.AddComponent<ConsoleUser>().Init(credentials, email, password, button, error);
            }
            screen.SetActive(true);
            return login;
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child.AddComponent<T>();
        }

        /// <summary>
        /// Sets a serialized field, as the scene file does.
        /// </summary>
        public static void SetField(object target, string name, object value)
        {
            Type type = target.GetType();
            FieldInfo field = null;
            while (field == null && type != null)
            {
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                type = type.BaseType;
            }
            if (field == null)
            {
                throw new MissingFieldException(target.GetType().Name, name);
            }
            field.SetValue(target, value);
        }

        /// <summary>
        /// The person at the console: types the e-mail and password into the login screen (asking
        /// for them when none were given) and presses the button.
        /// </summary>
        private class ConsoleUser : MonoBehaviour
        {
            private Credentials _credentials;
            private TMP_InputField _email;
            private TMP_InputField _password;
            private Button _button;
            private TMP_Text _error;

            public void Init(Credentials credentials, TMP_InputField email, TMP_InputField password, Button button, TMP_Text error)
            {
                _credentials = credentials;
                _email = email;
                _password = password;
                _button = button;
                _error = error;
            }

            private IEnumerator Start()
            {
                yield return null;
                if (string.IsNullOrEmpty(_credentials.Email))
                {
                    Console.Write("E-mail: ");
                    _credentials.Email = Console.ReadLine();
                }
                if (string.IsNullOrEmpty(_credentials.Password))
                {
                    Console.Write("Password: ");
                    _credentials.Password = Console.ReadLine();
                }
                _email.text = _credentials.Email ?? "";
                _password.text = _credentials.Password ?? "";
                _button.onClick.Invoke();
                yield return new WaitUntil(() => _button.interactable || !string.IsNullOrEmpty(_error.text));
                if (!string.IsNullOrEmpty(_error.text))
                {
                    Debug.LogError(_error.text);
                    Application.Quit();
                }
            }
        }
    }
}
