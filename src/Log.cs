/*
 * Writes prefixed messages to the BepInEx log source once Init has supplied it, and to Unity's
 * Debug log before that or if Init was given null.
 */
using BepInEx.Logging;
using UnityEngine;

namespace Peak4KScreenshot
{
    public static class Log
    {
        public const string Prefix = "[Peak4KScreenshot] ";
        /// <summary>
        /// Null until Init; each method checks it on every call, so messages logged before Init
        /// still appear in the Unity log.
        /// </summary>
        private static ManualLogSource _source;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message)
        {
            if (_source != null)
            {
                _source.LogInfo(Prefix + message);
            }
            else
            {
                Debug.Log(Prefix + message);
            }
        }

        public static void Error(string message)
        {
            if (_source != null)
            {
                _source.LogError(Prefix + message);
            }
            else
            {
                Debug.LogError(Prefix + message);
            }
        }

        public static void Warning(string message)
        {
            if (_source != null)
            {
                _source.LogWarning(Prefix + message);
            }
            else
            {
                Debug.LogWarning(Prefix + message);
            }
        }
    }
}
