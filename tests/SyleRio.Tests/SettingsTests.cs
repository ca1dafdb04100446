using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Settings jobs J136–J145: render mode, anaglyph preset, training theme, sound, language,
    /// version label, the insider shortcuts, the window and the graphics quality.
    /// </summary>
    public class SettingsTests : AppTest
    {
        private const string User = "user@example.com";
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        private static readonly string[] ShaderNames = { "Hidden/Anaglyph/VELVOLIO Anaglyph", "Hidden/Anaglyph/Dubois", "Hidden/Anaglyph/Half Colour" };

        private readonly string _workingDirectory;

        public SettingsTests()
        {
            // betatester.txt lives in the working directory: each test has its own.
            _workingDirectory = Environment.CurrentDirectory;
            // The folder sits under PersistentDataPath, so each test starts without a
            // betatester.txt.
            Directory.CreateDirectory(Path.Combine(PersistentDataPath, "cwd"));
            Environment.CurrentDirectory = Path.Combine(PersistentDataPath, "cwd");
            // Clears the beta flags, language and audio level that a previous test may have left
            // set.
            ResetStatics();
        }

        public override void Dispose()
        {
            base.Dispose();
            // Restored after base disposal so later tests do not resolve relative paths against
            // this test's folder.
            Environment.CurrentDirectory = _workingDirectory;
            ResetStatics();
        }

        [Fact]
        public void J136_TheRenderModeIsGatedByThePackageSavedAndSwitchesTheCamerasAndThePreset()
        {
            lock (Server.Store.Lock) Server.Store.FindUserByEmail(User).AnaglyphPreset = "Dubois";
            DataManager data = Login(User);
            EndUserDashBoardManager menu = RenderMenu();
            FrameLoop.Run(1);
            Assert.True(menu.toggleRender2D.isOn);

            // Without the package the anaglyph choice falls back to 2D.
            menu.toggleRenderAnaglyph.isOn = true;
            Assert.True(menu.toggleRender2D.isOn && !menu.toggleRenderAnaglyph.isOn);
            Assert.Equal("2D", File.ReadAllText(RenderModeFile));

            lock (Server.Store.Lock) Server.Store.FindUserByEmail(User).Package.Anaglyph3dAccess = true;
            // The package is changed on the server, so the session logs in again to pick it up.
            data = Relogin();
            menu = RenderMenu();
            FrameLoop.Run(1);
            menu.toggleRenderAnaglyph.isOn = true;
            Assert.True(menu.toggleRenderAnaglyph.isOn && !menu.toggleRender2D.isOn);
            Assert.Equal("Anaglyph", File.ReadAllText(RenderModeFile));
            Assert.Equal("Anaglyph", data.ConfigData.RenderingMode);
            // A fresh menu reads the saved mode back and switches its toggle on.
            menu = RenderMenu();
            FrameLoop.Run(1);
            Assert.True(menu.toggleRenderAnaglyph.isOn);

            SwitchRenderCamera cameras = Cameras();
            AnaglyphEffect effect = Camera2D(cameras).GetComponent<AnaglyphEffect>();
            cameras.SwitchCameraMode(RenderingMode.Anaglyph);
            FrameLoop.Run(2);
            Assert.True(effect.enabled && Camera2D(cameras).gameObject.activeSelf);
            Assert.Equal("Hidden/Anaglyph/Dubois", effect.fxShader.name);
            Assert.False(SceneBuilder.Get<GameObject>(cameras, "_cameraStereoscopic").activeSelf);

            cameras.SwitchCameraMode(RenderingMode.Active3D);
            Assert.Equal("Active 3D", data.ConfigData.RenderingMode);
            // Active 3D turns off the 2D camera and its anaglyph effect and switches to the
            // stereoscopic rig.
            Assert.False(effect.enabled || Camera2D(cameras).gameObject.activeSelf);
            Assert.True(SceneBuilder.Get<GameObject>(cameras, "_cameraStereoscopic").activeSelf);
            Assert.Equal(RenderMode.WorldSpace, SceneBuilder.Get<Canvas>(cameras, "_exerciseCanvas").renderMode);
            CameraUIManager ui = SceneBuilder.Get<CameraUIManager>(cameras, "_cameraUIManager");
            // In Active 3D the secondary UI canvas is rendered by the stereoscopic secondary
            // camera.
            Assert.Same(SceneBuilder.Get<Camera>(cameras, "_stereoscopicSecondaryCamera"), SceneBuilder.Get<CameraUI>(ui, "_secondaryCameraUI").Canvas.worldCamera);
            Assert.True(SceneBuilder.Get<CameraUI>(ui, "_secondaryCameraUI").gameObject.activeSelf);

            cameras.SwitchCameraMode(RenderingMode.VR);
            Assert.True(SceneBuilder.Get<GameObject>(cameras, "_vrCamera").activeSelf);
            Assert.Equal("VR", data.ConfigData.RenderingMode);
            AssertNoExceptionIn("EndUserDashBoardManager", "SwitchRenderCamera");
        }

        [Fact]
        public void J136_ActiveThreeDIsGatedTooAndOnlyAKnownSavedModeIsRestored()
        {
            lock (Server.Store.Lock) Server.Store.FindUserByEmail(User).Package.Anaglyph3dAccess = true;
            DataManager data = Login(User);
            // Anaglyph access alone does not unlock Active 3D. A saved "Active 3D" falls back to
            // 2D, and the file is rewritten.
            File.WriteAllText(RenderModeFile, "Active 3D");
            EndUserDashBoardManager menu = RenderMenu();
            FrameLoop.Run(1);
            Assert.True(menu.toggleRender2D.isOn && !menu.toggleRenderRender3D.isOn);
            Assert.Equal("2D", File.ReadAllText(RenderModeFile));

            menu.toggleRenderRender3D.isOn = true;
            Assert.True(menu.toggleRender2D.isOn && !menu.toggleRenderRender3D.isOn);

            // A file the app did not write is ignored and the configured mode saved over it.
            File.WriteAllText(RenderModeFile, "3D glasses");
            // When the file holds something unknown, the configured mode wins and is written back
            // to the file.
            data.ConfigData.RenderingMode = "Anaglyph";
            menu = RenderMenu();
            FrameLoop.Run(1);
            Assert.True(menu.toggleRenderAnaglyph.isOn);
            Assert.Equal("Anaglyph", File.ReadAllText(RenderModeFile));
        }

        [Fact]
        public void J137_TheAnaglyphPresetIsTunedAndSavedToTheProfile()
        {
            DataManager data = Login(User);
            SwitchRenderCamera cameras = Cameras();
            AnaglyphTweaker tweaker = Tweaker(cameras, false);
            FrameLoop.Run(2);
            Dropdown presets = SceneBuilder.Get<Dropdown>(tweaker, "_presetDropdown");
            Assert.Equal(new[] { "VELVOLIO Anaglyph", "Dubois", "Half Colour" }, presets.options.Select(o => o.text));
            Assert.Equal(0, presets.value);
            // The slider runs 0 to 255 and shows the target material's red: 0.5 × 255 = 127.5.
            Assert.Equal(127.5f, SceneBuilder.Get<Slider>(tweaker, "_redSlider").value, 3);
            // The slider runs 0 to 100 and shows the rim colour's HSV value: 0.8 × 100 = 80.
            Assert.Equal(80f, SceneBuilder.Get<Slider>(tweaker, "_wallsSlider").value, 3);

            // Without the None option the index follows ShaderNames, so 2 is Half Colour.
            presets.value = 2;
            // 51 / 255 = 0.2, which becomes the target material's red.
            SceneBuilder.Get<Slider>(tweaker, "_redSlider").value = 51f;
            // 40 / 100 = 0.4, which becomes the rim colour's HSV value.
            SceneBuilder.Get<Slider>(tweaker, "_wallsSlider").value = 40f;
            FrameLoop.Run(2);
            Assert.Equal("Hidden/Anaglyph/Half Colour", Camera2D(cameras).GetComponent<AnaglyphEffect>().fxShader.name);
            Assert.Equal(0.2f, cameras.TargetMaterial.color.r, 3);
            Color.RGBToHSV(cameras.WallMaterial.GetColor("_RimColour"), out _, out _, out float v);
            Assert.Equal(0.4f, v, 3);

            SceneBuilder.Get<Button>(tweaker, "_applyBtn").onClick.Invoke();
            RunUntilIdle();
            lock (Server.Store.Lock) Assert.Equal("Half Colour", Server.Store.FindUserByEmail(User).AnaglyphPreset);
            Assert.Equal("Half Colour", data.AllUserInfo.Data.AnaglyphPreset);
            // A destroyed Unity object compares equal to null, so this shows Apply closed the
            // tweaker.
            Assert.True(tweaker == null);
            Assert.Equal("EndUserDashBoardScene", SceneManager.GetActiveScene().name);
            AssertNoExceptionIn("AnaglyphTweaker", "SwitchRenderCamera");
        }

        [Fact]
        public void J137_WithTheNoneOptionEachPresetStillAppliesItsOwnShaderAndNoneTurnsTheEffectOff()
        {
            lock (Server.Store.Lock) Server.Store.FindUserByEmail(User).AnaglyphPreset = "Dubois";
            Login(User);
            SwitchRenderCamera cameras = Cameras();
            AnaglyphTweaker tweaker = Tweaker(cameras, true);
            FrameLoop.Run(3);
            Dropdown presets = SceneBuilder.Get<Dropdown>(tweaker, "_presetDropdown");
            AnaglyphEffect effect = Camera2D(cameras).GetComponent<AnaglyphEffect>();
            Assert.Equal(new[] { "None", "VELVOLIO Anaglyph", "Dubois", "Half Colour" }, presets.options.Select(o => o.text));
            // The None option shifts every index by one, so the saved Dubois is at 2 and Half
            // Colour at 3.
            Assert.Equal(2, presets.value);
            Assert.Equal("Hidden/Anaglyph/Dubois", effect.fxShader.name);

            presets.value = 3;
            Assert.Equal("Hidden/Anaglyph/Half Colour", effect.fxShader.name);
            // Restoring the default with the None option turns the effect off instead of picking a
            // shader.
            SceneBuilder.Get<Button>(tweaker, "_restoreDefault").onClick.Invoke();
            Assert.False(effect.enabled);
            AssertNoExceptionIn("AnaglyphTweaker", "SwitchRenderCamera");
        }

        [Fact]
        public void J137_CancelAsksFirstAndASaveRefusedByTheServerKeepsTheScreenWithTheError()
        {
            DataManager data = Login(User);
            AnaglyphTweaker tweaker = Tweaker(Cameras(), false);
            FrameLoop.Run(2);
            // Cancel only asks for confirmation; the tweaker closes once the confirm is submitted.
            SceneBuilder.Get<Button>(tweaker, "_cancelBtn").onClick.Invoke();
            PopupConfirm confirm = SceneBuilder.Get<PopupConfirm>(tweaker, "_popupConfirm");
            Assert.True(confirm.gameObject.activeSelf);
            Assert.StartsWith("Are you sure you want to cancel?", confirm.MessageText.text);

            SceneBuilder.Get<Dropdown>(tweaker, "_presetDropdown").value = 1;
            // With the server stopped the save fails. The local preset must stay unchanged and the
            // screen must stay open.
            Server.Stop();
            SceneBuilder.Get<Button>(tweaker, "_applyBtn").onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("There was an error while saving your settings.", NotificationsManager.Notifications.Last().Message);
            Assert.Equal("", data.AllUserInfo.Data.AnaglyphPreset ?? "");
            Assert.True(tweaker != null);

            confirm.SubmitButton.onClick.Invoke();
            FrameLoop.Run(2);
            Assert.True(tweaker == null);
            Assert.Equal("EndUserDashBoardScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void J138_TheFirstTimeSetupKeepsTheDefaultPresetOrGoesToTheSettings()
        {
            DataManager data = Login(User);
            PopupAnaglyphSetup popup = SceneBuilder.Screen<PopupAnaglyphSetup>(null, Popups());
            List<string> called = new List<string>();
            popup.NotRightNowCallback = () => called.Add("not now");
            popup.ChangeSettingsCallback = () => called.Add("settings");
            popup.ShowPopup();

            // "Not right now" still saves the first preset to the profile before calling back.
            SceneBuilder.Get<Button>(popup, "_notRightNowButton").onClick.Invoke();
            RunUntilIdle();
            lock (Server.Store.Lock) Assert.Equal("VELVOLIO Anaglyph", Server.Store.FindUserByEmail(User).AnaglyphPreset);
            Assert.Equal("VELVOLIO Anaglyph", data.AllUserInfo.Data.AnaglyphPreset);
            Assert.Equal(new[] { "not now" }, called);

            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal(new[] { "not now", "settings" }, called);

            // Shown again, "not right now" still means not right now.
            popup.HidePopup();
            popup.ShowPopup();
            SceneBuilder.Get<Button>(popup, "_notRightNowButton").onClick.Invoke();
            RunUntilIdle();
            Assert.Equal(new[] { "not now", "settings", "not now" }, called);
        }

        [Fact]
        public void J139_TheHeaderThemeIsSavedAndAnExerciseThemeIsChosenWithItsDownloadedPreviews()
        {
            AddTheme();
            DataManager data = Login(User);
            TargetSettingManager header = HeaderThemes();
            // The group switches the Default row on as it starts, which saves "default"; that
            // answer comes back before the user picks a theme.
            RunUntilIdle();
            Transform rows = SceneBuilder.Get<Transform>(header, "_subMenuContent");
            Assert.Equal(new[] { "Default", "Classic", "Forest" }, Rows(rows).Select(r => SceneBuilder.Get<TMP_Text>(r, "_label").text));
            Assert.True(SceneBuilder.Get<Toggle>(Rows(rows)[0], "_toggle").isOn);

            SceneBuilder.Get<Toggle>(Rows(rows)[2], "_toggle").isOn = true;
            RunUntilIdle();
            lock (Server.Store.Lock) Assert.Equal("theme-forest", Server.Store.FindUserByEmail(User).UserTargetSetting);
            Assert.Equal("theme-forest", data.AllUserInfo.Data.UserTargetSetting);
            // The row's image arrives after a download, so the check waits for it.
            Assert.True(FrameLoop.RunUntil(() => SceneBuilder.Get<Image>(Rows(rows)[2], "_image").sprite != null, 10));

            string chosen = null;
            TargetSettingSelector themes = ThemeSelector();
            themes.Init(() => chosen = themes.SelectedTheme?.Instance ?? "default");
            RunUntilIdle();
            ThemeOption forest = SceneBuilder.Get<Transform>(themes, "_themesContainer").GetChild(2).GetComponent<ThemeOption>();
            Assert.True(FrameLoop.RunUntil(() => SceneBuilder.Get<Image>(forest, "Icon").sprite != null, 10));
            SceneBuilder.Get<Button>(forest, "Button").onClick.Invoke();
            PopupTargetSetting popup = SceneBuilder.Get<PopupTargetSetting>(themes, "_themesPopup");
            RunUntilIdle();
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal("Forest Theme", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            Image background = SceneBuilder.Get<Image>(popup, "_backgroundPreview");
            // The preview turns white once its image has downloaded.
            Assert.True(FrameLoop.RunUntil(() => background.color == Color.white, 10));
            Assert.NotNull(background.sprite);
            Assert.True(SceneBuilder.Get<Image>(popup, "_targetPreview").gameObject.activeSelf);

            // Turning the background off keeps the target skin, and both flags reach the selector
            // on submit.
            SceneBuilder.Get<ToggleSwitch>(popup, "_backgroundSwitch").SetValue(false);
            popup.SubmitButton.onClick.Invoke();
            Assert.Equal("theme-forest", chosen);
            Assert.True(themes.IsShowTargetSkin && !themes.IsShowBackground);
            Assert.False(popup.gameObject.activeSelf);
            AssertNoExceptionIn("TargetSettingManager", "HeaderTargetSettingItem", "TargetSettingSelector", "ThemeOption", "PopupTargetSetting");
        }

        [Fact]
        public void J139_ThemeRulesNoOptionsHideTheMenuAThemeWithNothingShownFallsBackToDefaultAndAnUnknownThemeIsRefused()
        {
            // With no theme options the header's theme toggle is hidden.
            lock (Server.Store.Lock) Server.Store.TargetSettings.Clear();
            Login(User);
            TargetSettingManager header = HeaderThemes();
            FrameLoop.Run(1);
            Assert.False(SceneBuilder.Get<Toggle>(header, "_toggle").gameObject.activeSelf);

            lock (Server.Store.Lock) AddTheme();
            DataManager.AllUserInfo.Data.ExerciseTargetSettingOptions = new List<TargetSetting> { Server.Store.TargetSettings[0] };
            string chosen = null;
            TargetSettingSelector themes = ThemeSelector();
            themes.Init(() => chosen = themes.SelectedTheme?.Instance ?? "default");
            // A theme showing only its target skin is kept as chosen.
            themes.SelectTheme(new ThemeSetting { Instance = "theme-forest", IsShowTargetSkin = true });
            Assert.Equal("theme-forest", chosen);
            // A theme showing neither skin nor background counts as Default.
            themes.SelectTheme(new ThemeSetting { Instance = "theme-forest" });
            Assert.Equal("default", chosen);
            // An instance missing from the options leaves no theme selected.
            themes.SelectTheme(new ThemeSetting { Instance = "theme-gone", IsShowBackground = true });
            Assert.Null(themes.SelectedTheme);

            bool? saved = null;
            // The server refuses an instance it does not know, and the stored setting stays empty.
            DataManager.RunCoroutine(DataEditManager.Instance.SetTargetSetting("theme-gone", ok => saved = ok));
            RunUntilIdle();
            Assert.False(saved);
            lock (Server.Store.Lock) Assert.Equal("", Server.Store.FindUserByEmail(User).UserTargetSetting);
        }

        [Fact]
        public void J140_TheSoundLevelIsSavedAndAppliedAndTheUISoundsPlay()
        {
            DataManager data = Login(User);
            PersistentAudioHelper.SetAppAudioLevel(1);
            Assert.Equal("1", File.ReadAllText(Path.Combine(Application.persistentDataPath, "AudioLevel.txt")));
            // At level 1 the listener is silent outside exercises and at full volume during one.
            Assert.Equal(0f, AudioListener.volume);
            Assert.Same(data.TrainingAudioClassic, data.TrainingAudio);
            PersistentAudioHelper.OnExerciseStart();
            Assert.Equal(1f, AudioListener.volume);
            PersistentAudioHelper.OnExerciseStop();
            Assert.Equal(0f, AudioListener.volume);

            PersistentAudioHelper.SetAppAudioLevel(0);
            // Level 0 stays silent even during an exercise and switches the training sounds to the
            // digital set.
            PersistentAudioHelper.OnExerciseStart();
            Assert.Equal(0f, AudioListener.volume);
            Assert.Same(data.TrainingAudioDigital, data.TrainingAudio);

            AudioClip click = Clip("click");
            new GameObject("Sounds").AddComponent<PersistentAudioPlayer>().Play(click);
            AudioSource source = PersistentAudioHelper.Instance.Source;
            Assert.Same(click, source.clip);
            Assert.True(source.isPlaying);
            // At level 0 UI sounds still play, at a third of full volume.
            Assert.Equal(0.333f, source.volume, 3);
            data.UIAudio.hover = Clip("hover");
            new GameObject("Button").AddComponent<ButtonAudio>().OnPointerEnter(null);
            Assert.Same(data.UIAudio.hover, source.clip);
        }

        [Fact]
        public void J140_TheSavedLevelIsReadAtStartAndABadFileIsDropped()
        {
            Login(User);
            string file = Path.Combine(Application.persistentDataPath, "AudioLevel.txt");
            // Surrounding whitespace is tolerated, and a level that parses leaves the file as it
            // was.
            File.WriteAllText(file, " 1\n");
            UnityEngine.Object.Destroy(PersistentAudioHelper.Instance.gameObject);
            // Destroy takes effect at the end of the frame, so one frame runs before a new helper
            // is made; otherwise the old instance would still be there.
            FrameLoop.Run(1);
            NewAudioHelper();
            Assert.Equal(1, PersistentAudioHelper.AudioLevel);
            Assert.Equal(" 1\n", File.ReadAllText(file));

            // Text that is not a level makes the helper delete the file.
            File.WriteAllText(file, "loud");
            UnityEngine.Object.Destroy(PersistentAudioHelper.Instance.gameObject);
            FrameLoop.Run(1);
            NewAudioHelper();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void J141_TheAppLanguageChangesTheTextsShown()
        {
            MultiLanguageText title = new MultiLanguageText { en = "Classic", fr = "Classique", ja = "クラシック" };
            AppLanguage.SetLanguage("fr");
            Assert.Equal("Classique", title.GetCurrentLangText());
            // The language code is matched without regard to case.
            AppLanguage.SetLanguage("JA");
            Assert.Equal("クラシック", title.GetCurrentLangText());
            // An unsupported code leaves the app in English.
            AppLanguage.SetLanguage("de");
            Assert.Equal(LanguageCode.EN, AppLanguage.Language);
            Assert.Equal("Classic", title.GetCurrentLangText());
        }

        [Fact]
        public void J142_TheVersionLabelShowsBetaForABetaTester()
        {
            // The file is made before login so the version label is built with the beta suffix.
            File.Create(ShortcutSwitchBeta.GetBetatesterFile()).Dispose();
            Login(User);
            AppVersion version = SceneBuilder.Screen<AppVersion>();
            FrameLoop.Run(2);
            Assert.Matches(@"^v\d+\.\d+\.\d+-BETA$", version.VersionText.text);
        }

        [Fact]
        public void J143_TheInsiderKeysToggleTheBetaFileAndUnlockTheDeveloperShortcuts()
        {
            DataManager data = Login(User);
            new GameObject("Shortcuts").AddComponent<ShortcutSwitchBeta>();
            SyleRio.Onboarding.DebugTrigger debug = SceneBuilder.Screen<SyleRio.Onboarding.DebugTrigger>();
            FrameLoop.Run(1);
            // This key chord toggles betatester.txt: the first press creates it, the one at the
            // end deletes it.
            PressTogether(KeyCode.LeftAlt, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.I);
            Assert.True(File.Exists("betatester.txt"));
            Assert.StartsWith("You are now on the insider channel.", NotificationsManager.Notifications.Last().Message);
            // The beta status was read and kept before the file existed, so F6 does nothing yet
            // and the time scale stays at 1.
            PressTogether(KeyCode.F6);
            Assert.Equal(1f, Time.timeScale);

            // After a restart the shortcuts work.
            ResetStatics();
            // With the cache cleared the file is seen; F6 switches the time scale to 10 and
            // pressing it again brings it back to 1.
            PressTogether(KeyCode.F6);
            Assert.Equal(10f, Time.timeScale);
            PressTogether(KeyCode.F6);
            Assert.Equal(1f, Time.timeScale);
            PressTogether(KeyCode.F7);
            Assert.True(debug.IsActive && SceneBuilder.Get<GameObject>(debug, "_container").activeSelf);

            // F8 opens the training scene with the warm-up exercise and its tip.
            PressTogether(KeyCode.F8);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 10));
            Assert.Equal(TrainingSceneType.WarmUp, data.TrainingSceneType);
            Assert.Equal("Keep your eyes on the centre of the screen and let the targets move around it.", data.ExerciseTip.Description.en);

            PressTogether(KeyCode.LeftAlt, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.I);
            Assert.False(File.Exists("betatester.txt"));
            Assert.StartsWith("You are now on the public channel.", NotificationsManager.Notifications.Last().Message);
        }

        [Fact]
        public void J143_WithoutTheBetaFileOrOnTheLoginScreenTheShortcutsDoNothing()
        {
            DataManager data = Login(User);
            new GameObject("Shortcuts").AddComponent<ShortcutSwitchBeta>();
            FrameLoop.Run(1);
            PressTogether(KeyCode.F6);
            PressTogether(KeyCode.F8);
            RunUntilIdle();
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal("EndUserDashBoardScene", SceneManager.GetActiveScene().name);

            File.Create("betatester.txt").Dispose();
            // The file was created after the status was cached, so the cache is cleared for the
            // file to count on the login screen.
            ResetStatics();
            new GameObject("LogoutHelper").AddComponent<LogoutHelper>().Logout();
            FrameLoop.Run(2);
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
            // On the login screen F8 is ignored even with the beta file present.
            PressTogether(KeyCode.F8);
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void J144_MinimizeAndMaximizeCallTheWindowManager()
        {
            Login(User);
            // There is no window here: the calls reach the user32 stand-in, which does nothing.
            MinimizeApp window = new GameObject("Minimize").AddComponent<MinimizeApp>();
            window.Minimize();
            MinimizeApp.Maximize();
            Assert.True(window.isActiveAndEnabled);
        }

        [Fact]
        public void J145_TheGraphicsQualityFollowsTheFrameRate()
        {
            GraphicsManager graphics = new GameObject("Graphics").AddComponent<GraphicsManager>();
            FrameLoop.Run(1);
            Assert.Equal((8, 1), (QualitySettings.antiAliasing, QualitySettings.vSyncCount));

            // 60 fps holds the top level through the start offset and the first check.
            FrameLoop.Run(60 * 10);
            Assert.Equal(3, graphics.QualityLevel);

            // 30 fps drops one level a check, down to level 0 with vSync off.
            FrameLoop.DeltaTime = 1f / 30f;
            // 150 frames at 1/30 s are 5 s, which means one check. The level drops from 3 to 2 and
            // antiAliasing from 8 to 4.
            FrameLoop.Run(30 * 5);
            Assert.Equal((2, 4), (graphics.QualityLevel, QualitySettings.antiAliasing));
            // 450 frames are 15 s, three checks: 2 to 1 to 0, and the third finds level 0 already
            // the floor.
            FrameLoop.Run(30 * 5 * 3);
            Assert.Equal((0, 0, 0), (graphics.QualityLevel, QualitySettings.antiAliasing, QualitySettings.vSyncCount));

            // 45 fps sits in the dead band; 60 fps climbs back.
            FrameLoop.DeltaTime = 1f / 45f;
            // 225 frames at 1/45 s are 5 s. At 45 fps the level neither drops nor climbs.
            FrameLoop.Run(45 * 5);
            Assert.Equal(0, graphics.QualityLevel);
            FrameLoop.DeltaTime = 1f / 60f;
            // 300 frames at 1/60 s are 5 s, one check. The level climbs one step to 1, with
            // antiAliasing 2 and vSync back on.
            FrameLoop.Run(60 * 5);
            Assert.Equal((1, 2, 1), (graphics.QualityLevel, QualitySettings.antiAliasing, QualitySettings.vSyncCount));
        }

        private string RenderModeFile => Path.Combine(Application.persistentDataPath, "RenderMode.txt");

        private static void ResetStatics()
        {
            // Setting the cached beta flags to null makes the next check read betatester.txt
            // again, as after a restart.
            foreach (string name in new[] { "_isBetatester", "_isBetatesterOrEditor" })
            {
                typeof(ShortcutSwitchBeta).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            AppLanguage.Language = LanguageCode.EN;
            // Level 2 and volume 1 are the starting state the sound tests expect.
            PersistentAudioHelper.AudioLevel = 2;
            AudioListener.volume = 1f;
        }

        /// <summary>
        /// Logs out through the app and waits until the start's login screen has logged in again.
        /// </summary>
        private DataManager Relogin()
        {
            new GameObject("LogoutHelper").AddComponent<LogoutHelper>().Logout();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "LoginScene", 5));
            // Waits for the dashboard with no API call still running, so the next step sees the
            // new session's data.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name.Contains("DashBoard") && APIUtils.RunningAPICalls == 0, 30));
            return DataManager;
        }

        private static EndUserDashBoardManager RenderMenu()
        {
            return SceneBuilder.Screen<EndUserDashBoardManager>(m =>
            {
                m.toggleRender2D.onValueChanged.AddListener(m.SetRenderMode2D);
                m.toggleRenderAnaglyph.onValueChanged.AddListener(m.SetRenderModeAnaglyph);
                m.toggleRenderRender3D.onValueChanged.AddListener(m.SetRenderMode3D);
                m.toggleRenderVR.onValueChanged.AddListener(m.SetRenderModeVR);
            });
        }

        /// <summary>
        /// The training scene's camera rig: the 2D camera (tagged MainCamera) holds the anaglyph
        /// effect; the shaders, target material and wall material are the scene's.
        /// </summary>
        private static SwitchRenderCamera Cameras()
        {
            return SceneBuilder.Screen<SwitchRenderCamera>(s =>
            {
                Camera2D(s).gameObject.AddComponent<AnaglyphEffect>();
                Camera2D(s).gameObject.tag = "MainCamera";
                // Kept in the order of the preset names, so a preset's index picks its shader.
                s.AnaglyphShaders = ShaderNames.Select(Shader.Find).ToList();
                // The grey 0.5 is what the red slider starts from, 127.5.
                s.TargetMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.5f, 0.5f, 0.5f) };
                s.WallMaterial = new Material(Shader.Find("Standard"));
                // The HSV value 0.8 is what the walls slider starts from, 80.
                s.WallMaterial.SetColor("_RimColour", Color.HSVToRGB(0.5f, 0.5f, 0.8f));
            });
        }

        private static Camera Camera2D(SwitchRenderCamera cameras) => SceneBuilder.Get<Camera>(cameras, "_main2DCamera");

        private static AnaglyphTweaker Tweaker(SwitchRenderCamera cameras, bool addNone)
        {
            return SceneBuilder.Screen<AnaglyphTweaker>(t =>
            {
                SceneBuilder.Set(t, "switchRenderCamera", cameras);
                SceneBuilder.Set(t, "_addNoneOption", addNone);
                // Full scale is 255, so a slider value divided by 255 gives a 0–1 colour channel.
                SceneBuilder.Get<Slider>(t, "_redSlider").maxValue = 255f;
                SceneBuilder.Get<Slider>(t, "_redSlider").onValueChanged.AddListener(t.OnRedChanged);
                // Full scale is 100, so a slider value divided by 100 gives the 0–1 HSV value.
                SceneBuilder.Get<Slider>(t, "_wallsSlider").maxValue = 100f;
                SceneBuilder.Get<Slider>(t, "_wallsSlider").onValueChanged.AddListener(t.OnWallChanged);
            });
        }

        private static Transform Popups()
        {
            return new GameObject("Popups", typeof(RectTransform)).transform;
        }

        /// <summary>
        /// A second theme with an icon, a background and their previews on the storage's public part.
        /// </summary>
        private void AddTheme()
        {
            string media = "https://storage.example/public/Themes/";
            Server.Store.TargetSettings.Add(new TargetSetting
            {
                Instance = "theme-forest",
                sTitle = new MultiLanguageText { en = "Forest", fr = "Forêt", ja = "" },
                sIcon = media + "forest-target.png",
                MediaURL = new TargetSettingMedia { Icon = media + "forest-icon.png", BackgroundPreview = media + "forest-preview.png" },
                BackgroundURL = new TargetSettingBackground { Url = "Themes/forest.png", Blur = "Themes/forest-blur.png", Opacity = 0.5f },
            });
            foreach (string file in new[] { "forest-target.png", "forest-icon.png", "forest-preview.png" })
            {
                Server.Store.Files.Add(new StoredFile { Path = "public/Themes/" + file, ContentType = "image/png", Base64 = Png });
            }
        }

        /// <summary>
        /// The header's theme menu: its toggle, and the submenu whose first row is the Default row
        /// and the template of the others, each row's toggle in the menu's group.
        /// </summary>
        private static TargetSettingManager HeaderThemes()
        {
            return SceneBuilder.Screen<TargetSettingManager>(m =>
            {
                HeaderTargetSettingItem row = SceneBuilder.Screen<HeaderTargetSettingItem>(null, SceneBuilder.Get<Transform>(m, "_subMenuContent"));
                // The shared group keeps only one row on, including rows cloned from this one.
                SceneBuilder.Get<Toggle>(row, "_toggle").group = SceneBuilder.Get<ToggleGroup>(m, "_toggleGroup");
            });
        }

        private static HeaderTargetSettingItem[] Rows(Transform content)
        {
            return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponent<HeaderTargetSettingItem>()).ToArray();
        }

        private static TargetSettingSelector ThemeSelector()
        {
            Transform popups = Popups();
            return SceneBuilder.Screen<TargetSettingSelector>(t =>
            {
                SceneBuilder.Screen<ThemeOption>(null, SceneBuilder.Get<Transform>(t, "_themesContainer"));
                SceneBuilder.Set(t, "_isShowDefaultTarget", true);
                SceneBuilder.Set(t, "_themesPopup", SceneBuilder.Screen<PopupTargetSetting>(null, popups));
            });
        }

        private static AudioClip Clip(string name)
        {
            return (AudioClip)typeof(AudioClip).GetMethod("FromData", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name, new byte[0] });
        }

        private static void NewAudioHelper()
        {
            GameObject audio = new GameObject("PersistentAudioHelper");
            // Awake waits until the object is activated, so the Source is in place before the
            // helper starts and reads the saved level.
            audio.SetActive(false);
            audio.AddComponent<PersistentAudioHelper>().Source = audio.AddComponent<AudioSource>();
            audio.SetActive(true);
            FrameLoop.Run(1);
        }

        /// <summary>
        /// Holds the keys down together for one frame, then lets the frame after release them.
        /// </summary>
        private static void PressTogether(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
            {
                Input.PressKey(key);
            }
            FrameLoop.Run(2);
        }

        private void AssertNoExceptionIn(params string[] classNames)
        {
            Assert.Empty(LoggedExceptions(classNames));
        }
    }
}
