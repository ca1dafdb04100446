/*
 * Minimizes or maximizes the window that is active for the calling thread through the Win32
 * ShowWindow call in user32.dll.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;


public class MinimizeApp : MonoBehaviour
{
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    public static void Maximize()
    {
        ShowWindow(GetActiveWindow(), 3);
    }

    public void Minimize()
    {
        ShowWindow(GetActiveWindow(), 2);
    }
}
