/*
 * Replaces the story campaign's new-game menu action with a launcher that builds native campaign
 * start options and cuts them down to a fixed set of modifiers. It then opens the native
 * starting-options view over that set and, on confirm, starts the story campaign with the changed
 * options. The static launcher remembers the options object and view model it opened, and Harmony
 * prefixes compare incoming objects against them by reference, so only that screen is intercepted
 * and any other use of the view runs natively. A flag raised only while the game is being started
 * lets a postfix keep the "StoryMode" module out of the disabled list. Any initialization failure
 * sets a permanent disabled state that makes every ownership check fail and leaves the native menu
 * entry in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SandBox;
using SandBox.AdvancedStartOptions;
using SandBox.GauntletUI;
using SandBox.View;
using SandBox.ViewModelCollection.CampaignStartingOptions;
using StoryMode;
using StoryMode.View;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AdvancedStartOptions;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;

namespace DRADATO.CampaignModifiers
{
    internal static class CampaignModifierLauncher
    {
        private const string StoryModeOptionId = "StoryModeNewGame";

        /// <summary>
        /// Options whose id is not in this set are removed before the view is built; comparison is
        /// ordinal, so ids must match exactly, including case.
        /// </summary>
        private static readonly HashSet<string> AllowedOptionIds =
            new HashSet<string>(StringComparer.Ordinal)
        {
            "RisenBanditsMultiplier",
            "HighRebellion",
            "RecruitmentRate",
            "IncreasedGlobalMovementSpeed",
            "PersonalShip"
        };

        /// <summary>
        /// Subset of the allowed ids that must survive filtering; "PersonalShip" is kept when
        /// present but its absence does not stop the screen from opening.
        /// </summary>
        private static readonly string[] RequiredOptionIds =
        {
            "RisenBanditsMultiplier",
            "HighRebellion",
            "RecruitmentRate",
            "IncreasedGlobalMovementSpeed"
        };

        /// <summary>
        /// Resolved once through reflection and may be null; VerifyRuntimeSurface rejects null
        /// before any code reads it.
        /// </summary>
        private static readonly FieldInfo DataSourceField =
            typeof(GauntletCampaignStartingOptionsView).GetField(
                "_dataSource",
                BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Non-null only while the launcher's screen is open; it blocks a second open and
        /// identifies owned options in the confirm prefix.
        /// </summary>
        private static AdvancedStartOptions _activeOptions;
        private static CampaignStartingOptionsVM _activeDataSource;
        /// <summary>
        /// Only ever set to true here, and Reset leaves it set, so a failed load stays disabled for
        /// the rest of the session.
        /// </summary>
        private static bool _disabled;

        /// <summary>
        /// True only for the duration of the StartNewGame call; the module-list postfix does
        /// nothing otherwise.
        /// </summary>
        internal static bool IsStartingStoryCampaign { get; private set; }

        /// <summary>
        /// Throws if the private OnConfirm overload or the _dataSource field is absent; this runs
        /// before Harmony is created, so the load handler disables the launcher without any patches
        /// in place.
        /// </summary>
        internal static void VerifyRuntimeSurface()
        {
            if (typeof(GauntletCampaignStartingOptionsView).GetMethod(
                    "OnConfirm",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(AdvancedStartOptions) },
                    null) == null)
            {
                throw new MissingMethodException(
                    typeof(GauntletCampaignStartingOptionsView).FullName,
                    "OnConfirm(AdvancedStartOptions)");
            }

            if (DataSourceField == null)
            {
                throw new MissingFieldException(
                    typeof(GauntletCampaignStartingOptionsView).FullName,
                    "_dataSource");
            }
        }

        internal static void InstallMenuOverride()
        {
            if (_disabled)
            {
                return;
            }

            InitialStateOption storyMode =
                TaleWorlds.MountAndBlade.Module.CurrentModule.GetInitialStateOptionWithId(StoryModeOptionId);
            if (storyMode == null)
            {
                throw new InvalidOperationException(
                    "The Story Mode New Campaign menu option was not found.");
            }

            // Copies every property of the native entry except the action, so label, position,
            // enabled state and hint are unchanged and only the click now opens the modifier
            // screen.
            var replacement = new InitialStateOption(
                storyMode.Id,
                storyMode.Name,
                storyMode.OrderIndex,
                OpenModifierScreen,
                storyMode.IsDisabledAndReason,
                storyMode.EnabledHint,
                storyMode.IsHidden);

            TaleWorlds.MountAndBlade.Module.CurrentModule.OverrideInitialStateOption(
                StoryModeOptionId,
                replacement);
        }

        /// <summary>
        /// Reference equality: an options object built elsewhere, even one with identical values,
        /// is not owned and passes through to native code.
        /// </summary>
        internal static bool OwnsOptions(AdvancedStartOptions options)
        {
            return !_disabled && ReferenceEquals(_activeOptions, options);
        }

        internal static bool OwnsDataSource(CampaignStartingOptionsVM dataSource)
        {
            return !_disabled && ReferenceEquals(_activeDataSource, dataSource);
        }

        /// <summary>
        /// Runs in place of the native OnConfirm for owned options and ends in a started campaign
        /// or a shown error.
        /// </summary>
        internal static void ConfirmAndStart(
            GauntletCampaignStartingOptionsView view,
            AdvancedStartOptions options)
        {
            if (!OwnsOptions(options))
            {
                throw new InvalidOperationException(
                    "The Campaign modifier screen no longer owns this selection.");
            }

            try
            {
                // Changed options are read before the view is torn down, so they are captured even
                // if removal or finalization invalidates the view.
                AdvancedStartOptionsData changedOptions = options.GetChangedOptions();
                ScreenManager.RemoveGlobalLayer(view, true);

                if (DataSourceField.GetValue(view) is ViewModel dataSource)
                {
                    dataSource.OnFinalize();
                }

                // State is cleared before starting the game so the ownership checks no longer
                // match anything while the new game loads.
                OnOptionsClosed();
                StartStoryCampaign(changedOptions);
            }
            catch (Exception exception)
            {
                // Failures at any step clear both the ownership state and the start flag, so the
                // menu entry can be used again.
                OnOptionsClosed();
                IsStartingStoryCampaign = false;
                ShowError("Campaign could not be started", exception);
            }
        }

        /// <summary>
        /// Makes every later ownership check and open request fail, and logs the cause to the debug
        /// output.
        /// </summary>
        internal static void Disable(Exception exception)
        {
            _disabled = true;
            OnOptionsClosed();
            IsStartingStoryCampaign = false;
            Debug.Print("[DRADATO] Campaign Modifiers disabled: " + exception);
        }

        /// <summary>
        /// Clears transient state only; the disabled flag is kept.
        /// </summary>
        internal static void Reset()
        {
            OnOptionsClosed();
            IsStartingStoryCampaign = false;
        }

        private static void OpenModifierScreen()
        {
            if (_disabled)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "[DRADATO] Campaign Modifiers is disabled because initialization failed.",
                    Colors.Red));
                return;
            }

            // A repeated click while the screen is already open is ignored.
            if (_activeOptions != null)
            {
                return;
            }

            try
            {
                AdvancedStartOptions options =
                    AdvancedStartOptionsManager.CreateCampaignStartOptions();

                // Filtering must come first: validation checks what remains after removal.
                FilterToSupportedModifiers(options);
                ValidateRequiredOptions(options);

                // If the creator returns another view type, the cast throws and the catch below
                // reports it.
                GauntletCampaignStartingOptionsView view =
                    (GauntletCampaignStartingOptionsView)
                    SandBoxViewCreator.CreateCampaignAdvancedStartOptions(
                        options,
                        OnOptionsConfirmed,
                        OnOptionsClosed);

                // Both fields are assigned only after configuration succeeds, so a failure leaves
                // nothing marked as owned and the patched methods keep running natively until
                // then.
                _activeDataSource = ConfigureModifierOnlyView(view);
                _activeOptions = options;
                ScreenManager.AddGlobalLayer(view, true);
            }
            catch (Exception exception)
            {
                OnOptionsClosed();
                ShowError("Modifier selection could not be opened", exception);
            }
        }

        private static void FilterToSupportedModifiers(AdvancedStartOptions options)
        {
            // Ids are copied into a list first, so removals happen outside the enumeration of
            // GetAllOptions.
            List<string> optionIds =
                options.GetAllOptions().Select(option => option.StringId).ToList();

            foreach (string optionId in optionIds)
            {
                if (!AllowedOptionIds.Contains(optionId))
                {
                    options.RemoveOption(optionId);
                }
            }
        }

        private static void ValidateRequiredOptions(AdvancedStartOptions options)
        {
            foreach (string optionId in RequiredOptionIds)
            {
                if (options.GetOption(optionId) == null)
                {
                    throw new InvalidOperationException(
                        "Required native modifier is missing: " + optionId);
                }
            }
        }

        /// <summary>
        /// Reads the view's private view model, calls ExecuteSelectAdvancedStart and then
        /// ExecuteConfirm on it, and removes and finalizes the "general" category when present. It
        /// then refreshes the remaining categories' states and values and returns the view model so
        /// the cancel prefix can recognise it.
        /// </summary>
        private static CampaignStartingOptionsVM ConfigureModifierOnlyView(
            GauntletCampaignStartingOptionsView view)
        {
            if (!(DataSourceField.GetValue(view) is CampaignStartingOptionsVM dataSource))
            {
                throw new InvalidOperationException(
                    "The native Advanced Start data source was not available.");
            }

            dataSource.ExecuteSelectAdvancedStart();
            dataSource.ExecuteConfirm();

            StartingOptionCategoryVM generalCategory =
                dataSource.Categories.FirstOrDefault(category =>
                    string.Equals(category.CategoryId, "general", StringComparison.Ordinal));

            if (generalCategory != null)
            {
                dataSource.Categories.Remove(generalCategory);
                generalCategory.OnFinalize();
            }

            foreach (StartingOptionCategoryVM category in dataSource.Categories)
            {
                category.UpdateOptionStates();
            }

            dataSource.RefreshValues();
            return dataSource;
        }

        /// <summary>
        /// Confirm callback handed to the view creator; if a different options object arrives, it
        /// becomes the owned one, so a later OwnsOptions check matches it.
        /// </summary>
        private static void OnOptionsConfirmed(AdvancedStartOptions options)
        {
            if (!ReferenceEquals(_activeOptions, options))
            {
                _activeOptions = options;
            }
        }

        /// <summary>
        /// Close callback for the view and the cleanup used on every exit path; the disabled flag
        /// is untouched.
        /// </summary>
        private static void OnOptionsClosed()
        {
            _activeOptions = null;
            _activeDataSource = null;
        }

        private static void StartStoryCampaign(AdvancedStartOptionsData changedOptions)
        {
            IsStartingStoryCampaign = true;
            try
            {
                // The game manager receives a factory that builds the story-mode campaign in
                // campaign game mode with the captured changed options.
                MBGameManager.StartNewGame(new SandBoxGameManager(() =>
                    new CampaignStoryMode(CampaignGameMode.Campaign, changedOptions)));
            }
            finally
            {
                IsStartingStoryCampaign = false;
            }
        }

        /// <summary>
        /// The debug log gets the full exception, while the on-screen message shows only its
        /// Message text.
        /// </summary>
        private static void ShowError(string context, Exception exception)
        {
            Debug.Print("[DRADATO] Campaign Modifiers: " + context + ": " + exception);
            InformationManager.DisplayMessage(new InformationMessage(
                "[DRADATO] " + context + ": " + exception.Message,
                Colors.Red));
        }
    }

    /// <summary>
    /// Prefix for the native OnConfirm: returning false skips the native method for owned options,
    /// and unowned options return true and proceed normally.
    /// </summary>
    internal static class CampaignStartingOptionsConfirmPatch
    {
        internal static bool Prefix(
            GauntletCampaignStartingOptionsView __instance,
            AdvancedStartOptions options)
        {
            if (!CampaignModifierLauncher.OwnsOptions(options))
            {
                return true;
            }

            CampaignModifierLauncher.ConfirmAndStart(__instance, options);
            return false;
        }
    }

    /// <summary>
    /// For the owned view model, cancel is replaced by ExecuteClose; any other instance runs the
    /// native ExecuteCancel.
    /// </summary>
    internal static class CampaignStartingOptionsCancelPatch
    {
        internal static bool Prefix(CampaignStartingOptionsVM __instance)
        {
            if (!CampaignModifierLauncher.OwnsDataSource(__instance))
            {
                return true;
            }

            __instance.ExecuteClose();
            return false;
        }
    }

    /// <summary>
    /// Postfix on the story view module's OnBeforeGameStart that removes every "StoryMode" entry,
    /// compared case-insensitively, from the disabled-modules list while a launcher start is in
    /// progress; a null list is ignored.
    /// </summary>
    internal static class StoryModeActivationPatch
    {
        internal static void Postfix(
            MBGameManager mbGameManager,
            List<string> disabledModules)
        {
            if (!CampaignModifierLauncher.IsStartingStoryCampaign ||
                disabledModules == null)
            {
                return;
            }

            disabledModules.RemoveAll(moduleId =>
                string.Equals(moduleId, "StoryMode", StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class SubModule : MBSubModuleBase
    {
        private const string HarmonyId = "com.dradato.campaignmodifiers";

        private Harmony _harmony;
        /// <summary>
        /// The load outcome message is stored and shown later in
        /// OnBeforeInitialModuleScreenSetAsRoot.
        /// </summary>
        private Action _pendingMessage;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            try
            {
                CampaignModifierLauncher.VerifyRuntimeSurface();

                _harmony = new Harmony(HarmonyId);

                // Priority.First places this prefix ahead of other prefixes on OnConfirm, so it
                // can skip the native method for owned options first.
                var confirmPrefix = new HarmonyMethod(
                    typeof(CampaignStartingOptionsConfirmPatch),
                    nameof(CampaignStartingOptionsConfirmPatch.Prefix))
                {
                    priority = Priority.First
                };

                _harmony.Patch(
                    AccessTools.Method(
                        typeof(GauntletCampaignStartingOptionsView),
                        "OnConfirm",
                        new[] { typeof(AdvancedStartOptions) }),
                    prefix: confirmPrefix);

                _harmony.Patch(
                    AccessTools.Method(
                        typeof(CampaignStartingOptionsVM),
                        "ExecuteCancel"),
                    prefix: new HarmonyMethod(
                        typeof(CampaignStartingOptionsCancelPatch),
                        nameof(CampaignStartingOptionsCancelPatch.Prefix)));

                // Priority.Last runs this postfix after others on the same method, so "StoryMode"
                // entries they add to the list are still removed.
                var postfix = new HarmonyMethod(
                    typeof(StoryModeActivationPatch),
                    nameof(StoryModeActivationPatch.Postfix))
                {
                    priority = Priority.Last
                };

                _harmony.Patch(
                    AccessTools.Method(
                        typeof(StoryModeViewSubModule),
                        "OnBeforeGameStart",
                        new[] { typeof(MBGameManager), typeof(List<string>) }),
                    postfix: postfix);

                _pendingMessage = () => InformationManager.DisplayMessage(
                    new InformationMessage(
                        "[DRADATO] Campaign Modifiers v0.1.1 loaded.",
                        Colors.Green));
            }
            catch (Exception exception)
            {
                // Removes any patches already applied under this id before disabling, so a partial
                // setup does not stay active.
                _harmony?.UnpatchAll(HarmonyId);
                CampaignModifierLauncher.Disable(exception);
                _pendingMessage = () => InformationManager.DisplayMessage(
                    new InformationMessage(
                        "[DRADATO] Campaign Modifiers failed to initialize: " +
                            exception.Message,
                        Colors.Red));
            }
        }

        /// <summary>
        /// Installs the menu override; a failure disables the launcher and reports it, and the
        /// native entry stays as it was.
        /// </summary>
        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();

            try
            {
                CampaignModifierLauncher.InstallMenuOverride();
            }
            catch (Exception exception)
            {
                CampaignModifierLauncher.Disable(exception);
                InformationManager.DisplayMessage(
                    new InformationMessage(
                        "[DRADATO] Campaign Modifiers could not replace New Campaign: " +
                            exception.Message,
                        Colors.Red));
            }

            // The pending load message is shown once and then dropped.
            _pendingMessage?.Invoke();
            _pendingMessage = null;
        }

        protected override void OnSubModuleUnloaded()
        {
            try
            {
                // State is reset before unpatching; errors are shown as a message instead of being
                // rethrown, and the base unload still runs.
                CampaignModifierLauncher.Reset();
                _harmony?.UnpatchAll(HarmonyId);
            }
            catch (Exception exception)
            {
                InformationManager.DisplayMessage(
                    new InformationMessage(
                        "[DRADATO] Campaign Modifiers unload error: " + exception.Message,
                        Colors.Red));
            }

            base.OnSubModuleUnloaded();
        }
    }
}
