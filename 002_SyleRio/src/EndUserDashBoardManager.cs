using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.IO;

public class EndUserDashBoardManager : MonoBehaviour
{
    DataManager dataManager;
    public Toggle toggleRender2D, toggleRenderAnaglyph, toggleRenderRender3D, toggleRenderVR;
    private string saveRenderModePath;

    // Start is called before the first frame update
    void Start()
    {
        dataManager = Singleton<DataManager>.Instance;
        saveRenderModePath = Application.persistentDataPath + "/RenderMode.txt";

        if (File.Exists(saveRenderModePath))
        {
            string renderMode = File.ReadAllText(saveRenderModePath);

            if (renderMode == "2D" || renderMode == "Anaglyph" || renderMode == "Active 3D")
            {
                SetRenderMode(renderMode, false);
                return;
            }
        }
        SetRenderMode(dataManager.ConfigData.RenderingMode, true);
    }

    public void CloseApp()
    {
        #if !UNITY_EDITOR
        Application.Quit();
        #endif
    }

    public void SetRenderMode2D(bool toggle)
    {
        if (toggle)
        {
            SetRenderMode("2D");
        }
    }
    public void SetRenderModeAnaglyph(bool toggle)
    {
        if (toggle)
        {
            SetRenderMode("Anaglyph");
        }
    }
    public void SetRenderMode3D(bool toggle)
    {
        if (toggle)
        {
            SetRenderMode("Active 3D");
        }
    }

    public void SetRenderModeVR(bool toggle)
    {
        if (toggle)
        {
            SetRenderMode("VR");
        }
    }

    public void SetRenderMode(string mode, bool save = true)
    {
        if ((mode == "Anaglyph" && !dataManager.AllUserInfo.Data.UserPackage.Anaglyph3dAccess)
            || (mode == "Active 3D" && !dataManager.AllUserInfo.Data.UserPackage.Active3dAccess))
            mode = "2D";

        dataManager.ConfigData.RenderingMode = mode;
        toggleRender2D.isOn = mode == "2D";
        toggleRenderAnaglyph.isOn = mode == "Anaglyph";
        toggleRenderRender3D.isOn = mode == "Active 3D";
        toggleRenderVR.isOn = mode == "VR";

        if (save)
        {
            File.WriteAllText(saveRenderModePath, mode.Trim());
        }
    }
}
