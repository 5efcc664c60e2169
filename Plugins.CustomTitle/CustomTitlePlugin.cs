/*
 * Moves or creates the custom title rules file when the plugin is built, and keeps the jump list
 * retriever's enabled flag in step with app settings. The constructor first migrates a rules file
 * left in the data directory to the local rules path. It then writes the default rules there if no
 * file exists, applies the current setting and subscribes for later changes. Dispose ends that
 * subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver customTitleRetreiver;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly IDisposable settingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.customTitleRetreiver = customTitleRetreiver;

            var settings = appSettings.GetSnapshot();


            // Runs before the default-file step, so a migrated file is already in place and that
            // step writes nothing.
            CopyDefaultDocumentsRuleIfNeeded(Path.Combine(settings.DataDir(), "customtitlerules.txt"),
                customTitleRetreiver.GetLocalRulesFilePath());
            CopyDefaultDocumentsRuleIfNeeded(customTitleRetreiver.GetLocalRulesFilePath());
            SetJumplistIsEnabled(settings);

            settingsSubscription = appSettings.SafeSubscribe(SetJumplistIsEnabled);
        }

        private void SetJumplistIsEnabled(IGlobalAppSettingsSnapshot settings)
        {
            // A missing or null setting counts as disabled.
            var isJumpListEnabled = settings.Get<bool?>("IsJumpListEnabled") ?? false;

            jumpListRecentFileRetriever.SetIsEnabled(isJumpListEnabled);
        }

        private void CopyDefaultDocumentsRuleIfNeeded(string oldPath, string newPath)
        {
            try
            {
                // No old file means there is nothing to migrate.
                if (!File.Exists(oldPath))
                    return;

                // the old rules file is the default rules file, so just get rid of it
                if (File.ReadAllText(oldPath) == Resource.DefaultText)
                {
                    File.Delete(oldPath);
                    return;
                }

                // if there's an existing new rules file with changed contents, keep both files as they are
                if (File.Exists(newPath))
                {
                    // A new file that differs from the default holds edits and wins. Otherwise the
                    // old file, which is known to differ from the default, replaces it.
                    if (File.ReadAllText(newPath) != Resource.DefaultText)
                        return;

                    File.Delete(newPath);
                    File.Move(oldPath, newPath);
                    return;
                }

                // Move fails if the target directory is missing, so it is created first.
                EnsureDirectoryExists(newPath);
                File.Move(oldPath, newPath);
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so file problems don't stop plugin
                // construction.
                ApplicationLog.WriteError(e);
            }
        }

        private void CopyDefaultDocumentsRuleIfNeeded(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    return;

                EnsureDirectoryExists(filePath);

                File.WriteAllText(filePath, Resource.DefaultText);

                ApplicationLog.WriteInfo("created local custom title rules at {RulesPath}", filePath);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and CreateDirectory also creates any
            // missing parent directories.
            if (directory != null && Directory.Exists(directory) == false) Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            settingsSubscription.Dispose();
            customTitleRetreiver.Dispose();
        }
    }
}
