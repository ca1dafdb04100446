/*
 * Checks the app's start-up and its remote file manifest. One test boots the app and reads back
 * the values its data files load; the other finds manifest entries by URL and compares two
 * manifests by what they hold.
 */
using System.Collections.Generic;
using Recognissimo.Utils.Network;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SyleRio.Tests
{
    public class StartTests : EngineTest
    {
        [Fact]
        public void J1_StartLoadsTheDataFilesAndOpensTheLoginScene()
        {
            // Boot.Start is given null. The data manager it returns is read only after the login
            // scene is active, when its config, selected exercise and dashboard styling are
            // expected to be loaded.
            DataManager dataManager = SyleRioX.Boot.Start(null);

            // The login scene comes up over later frames, so frames run until it is the active
            // scene, with 10 as the RunUntil limit.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "LoginScene", 10));
            Assert.Equal("http://127.0.0.1:5080", dataManager.ConfigData.WebserviceURL);
            Assert.Equal("/api/", dataManager.ConfigData.BaseRequest);
            Assert.Equal("Core", dataManager.CurrentSelectedData.sTitle);
            Assert.Equal(4, dataManager.CurrentSelectedData.iTargets);
            Assert.Equal(90f, dataManager.DashboardStylingData.GradientAngle);
            Assert.NotNull(Object.FindObjectOfType<LoginManager>());
        }

        [Fact]
        public void J147_ManifestFindsAFileByItsUrlAndComparesByContent()
        {
            RemoteFilesManifest manifest = new RemoteFilesManifest
            {
                content = new List<RemoteFile> { new RemoteFile { url = "https://a/model.zip" }, new RemoteFile { url = "https://a/lang.zip" } }
            };

            Assert.True(manifest.TryFindByUrl("https://a/lang.zip", out RemoteFile found));
            Assert.Equal("https://a/lang.zip", found.url);
            Assert.False(manifest.TryFindByUrl("https://a/other.zip", out _));
            // A manifest built without a content list is expected to find nothing rather than
            // fail.
            Assert.False(new RemoteFilesManifest().TryFindByUrl("https://a/lang.zip", out _));

            // The copy puts the same RemoteFile objects into a new list, so Equals holds. Removing
            // one entry makes the contents differ.
            RemoteFilesManifest same = new RemoteFilesManifest { content = new List<RemoteFile>(manifest.content) };
            Assert.True(manifest.Equals(same));
            same.content.RemoveAt(1);
            Assert.False(manifest.Equals(same));
        }
    }
}
