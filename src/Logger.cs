using System;
using UnityEngine;

public class Logger : MonoBehaviour
{
    public static bool IsLoudDebug;

    private string fatalErrorMessage = string.Empty;

    public static Logger Instance = null;
    void Awake()
    {
        if (Instance != null)
        {
            // We are currently not expecting there to be more than one Instance
            Debug.LogError("There should only be one Logger!");
        }
        else
        {
            // But we will make it available to anyone who needs it as a static property
            Instance = this;
        }
    }

    // Hooking into Unity's logging
    // Reference: http://answers.unity3d.com/questions/125049/how-do-i-capture-unity-debuglog-output-to-a-file.html
    void OnEnable()
    {
        // Subscribed in OnEnable and removed in OnDisable so a disabled Logger stops capturing
        // messages.
        Application.logMessageReceived += LogCallback;
    }


    void OnDisable()
    {
        Application.logMessageReceived -= LogCallback;
    }

    // Errors logged inside Unity get hooked and become the fatal error message
    private void LogCallback(string message, string stackTrace, LogType type)
    {
        // Any Unity error, exception or assert overwrites the fatal message, so the last such log
        // wins.
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            fatalErrorMessage = message;
        }
    }

    public static void Log(string msg)
    {
        // In loud debug mode, log as a warning so it stands out; otherwise as a normal log line
        if (Instance && IsLoudDebug)
        {
            // A warning, not an error, so that LogCallback leaves the fatal error message alone.
            Debug.LogWarning(Time.realtimeSinceStartup + " " + msg); // Log with Time.realtimeSinceStartup, so we know at what step in the install process we are at.
        }
        else
        {
            Debug.Log(Time.realtimeSinceStartup + " " + msg); // Log with Time.realtimeSinceStartup, so we know at what step in the install process we are at.
        }
    }

    public static string FatalErrorMessage
    {
        get
        {
            if (Instance)
            {
                return Instance.fatalErrorMessage;
            }
            return string.Empty;
        }

        // Setting before a Logger exists throws, because Instance is not checked here as it is in
        // the getter.
        set
        {
            Instance.fatalErrorMessage = value;
        }
    }
}
