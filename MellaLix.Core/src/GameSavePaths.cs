/*
 * Decides where save files live and builds paths inside that folder. GetSaveDirectory passes
 * Unity's current platform, persistent data path and editor/batch state into ResolveSaveDirectory,
 * which is public and accepts optional environment and folder lookups so the resolution can run
 * with substituted values. Editor and batch runs get an EditorDev subfolder of the persistent data
 * path; Windows, Linux and macOS players get a per-user folder ending in StudioFolder then
 * GameFolder; mobile platforms and any failed lookup fall back to the persistent data path.
 * GetSaveFilePath only joins paths, so EnsureDirectoryExists must run before writing.
 */
using System;
using System.IO;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Writable save location: dev folder in Editor/batch; neutral AppData\ZalvoFen\MellaLix on device.</summary>
    public static class GameSavePaths
    {
        public const string StudioFolder = "ZalvoFen";
        public const string GameFolder = "MellaLix";

        public static string GetSaveDirectory()
        {
            return ResolveSaveDirectory(Application.platform, Application.persistentDataPath, Application.isEditor || Application.isBatchMode);
        }

        public static string GetSaveFilePath(string fileName)
        {
            return Path.Combine(GetSaveDirectory(), fileName);
        }

        /// <summary>
        /// Takes a file path, not a directory, and creates its parent folder along with any missing
        /// intermediate folders; a blank path, or one with no directory part, is ignored.
        /// </summary>
        public static void EnsureDirectoryExists(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>Platform-specific shared data folder (not /Saved).</summary>
        public static string ResolveSaveDirectory(
            RuntimePlatform platform,
            string unityPersistentDataPath,
            bool isEditorOrBatch = false,
            Func<string, string> getEnv = null,
            Func<Environment.SpecialFolder, string> getFolder = null)
        {
            if (isEditorOrBatch)
            {
                // Checked before the platform, so the editor/batch flag wins even for
                // WindowsEditor and the other editor platforms tested below; a null data path
                // yields just the relative "EditorDev".
                return Path.Combine(unityPersistentDataPath ?? string.Empty, "EditorDev");
            }

            getEnv ??= Environment.GetEnvironmentVariable;
            getFolder ??= Environment.GetFolderPath;

            if (platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer)
            {
                return unityPersistentDataPath ?? string.Empty;
            }

            if (platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor)
            {
                // Tries the APPDATA variable, then the ApplicationData special folder, then
                // LOCALAPPDATA, and the first non-blank value wins.
                var appData = getEnv("APPDATA");
                if (string.IsNullOrWhiteSpace(appData))
                {
                    appData = getFolder(Environment.SpecialFolder.ApplicationData);
                }
                if (string.IsNullOrWhiteSpace(appData))
                {
                    appData = getEnv("LOCALAPPDATA");
                }
                if (!string.IsNullOrWhiteSpace(appData))
                {
                    return Path.Combine(appData, StudioFolder, GameFolder);
                }

                return unityPersistentDataPath ?? string.Empty;
            }

            if (platform == RuntimePlatform.LinuxPlayer || platform == RuntimePlatform.LinuxEditor)
            {
                // Uses XDG_DATA_HOME when set, otherwise HOME (or the user-profile folder) joined
                // with .local/share.
                var xdg = getEnv("XDG_DATA_HOME");
                if (!string.IsNullOrWhiteSpace(xdg))
                {
                    return Path.Combine(xdg, StudioFolder, GameFolder);
                }

                var home = getEnv("HOME");
                if (string.IsNullOrWhiteSpace(home))
                {
                    home = getFolder(Environment.SpecialFolder.UserProfile);
                }
                if (!string.IsNullOrWhiteSpace(home))
                {
                    return Path.Combine(home, ".local", "share", StudioFolder, GameFolder);
                }

                return unityPersistentDataPath ?? string.Empty;
            }

            if (platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor)
            {
                // HOME is the only lookup on macOS; if it is blank, control falls through to the
                // final persistent-data-path return.
                var home = getEnv("HOME");
                if (!string.IsNullOrWhiteSpace(home))
                {
                    return Path.Combine(home, "Library", "Application Support", StudioFolder, GameFolder);
                }
            }

            return unityPersistentDataPath ?? string.Empty;
        }
    }
}
