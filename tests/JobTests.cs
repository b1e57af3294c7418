// Drives the module as the game does, through the example's GameSession on the stand-in: one test a
// job of shared/jobs.md, then the branches they rest on. On-screen messages are read from standard
// output. Harmony patches and the game's state are process-wide, so tests run one at a time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DRADATO.CampaignModifiers.Example;
using HarmonyLib;
using SandBox;
using SandBox.AdvancedStartOptions;
using SandBox.GauntletUI;
using SandBox.View;
using SandBox.ViewModelCollection.CampaignStartingOptions;
using StoryMode;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AdvancedStartOptions;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRADATO.CampaignModifiers.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own session and captured output, while static state such as the ScreenManager layers,
    /// Campaign.Current and MBGameManager.Current carries over between tests.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// The Harmony owner id the tests expect the module to patch under.
        /// </summary>
        private const string HarmonyId = "com.dradato.campaignmodifiers";

        /// <summary>
        /// Taken before the constructor redirects the console, so Dispose can put the real output
        /// back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _screen = new StringWriter();
        private readonly GameSession _game;

        public JobTests()
        {
            // Redirected before the session exists, so messages printed while submodules load are
            // captured too.
            Console.SetOut(_screen);
            _game = new GameSession();
        }

        public void Dispose()
        {
            // Closes every starting-options view left open, because ScreenManager is static and a
            // leftover layer would break the next test's layer counts; ToList copies the layers
            // first, because closing a view removes it from the list being walked.
            foreach (GauntletCampaignStartingOptionsView view in
                ScreenManager.GlobalLayers.OfType<GauntletCampaignStartingOptionsView>().ToList())
            {
                view.DataSource.ExecuteClose();
            }

            _game.Dispose();
            // Restored last, so anything printed while unloading is still captured.
            Console.SetOut(_console);
        }

        [Fact]
        public void LoadPatchesThreeMethodsAndShowsTheLoadedMessageOnce()
        {
            // The constructor already ran this hook once, so this second run checks that it
            // neither patches again nor repeats the message: three methods and one message in all.
            _game.Module.SetInitialModuleScreenAsRoot();

            Assert.Equal(3, new Harmony(HarmonyId).GetPatchedMethods().Count());
            Assert.Single(Regex.Matches(_screen.ToString(), "Campaign Modifiers v0.1.1 loaded."));
        }

        [Fact]
        public void MenuEntryKeepsTheGamesEntryButOpensTheModifierScreen()
        {
            // The entry keeps the name, order, hint and checks given in GameSession's constructor,
            // yet running it opens a single starting-options view instead of printing the
            // session's line.
            InitialStateOption entry = _game.Module.GetInitialStateOptionWithId(GameSession.NewCampaignId);
            Assert.Equal(("New Campaign", 1, "Start a new story campaign."),
                (entry.Name, entry.OrderIndex, entry.EnabledHint));
            Assert.Equal((false, null), entry.IsDisabledAndReason());
            Assert.False(entry.IsHidden());

            entry.DoAction();

            Assert.IsType<GauntletCampaignStartingOptionsView>(Assert.Single(ScreenManager.GlobalLayers));
            Assert.DoesNotContain("The game's own New Campaign ran.", _screen.ToString());
        }

        [Fact]
        public void ClickOpensOnlyTheFiveModifiersOnTheAdvancedPageOnce()
        {
            // The second click must add no second layer. The stub offers seven options, two of
            // them in general; the screen opens straight on its options page without the general
            // category, which leaves the five checked here, sorted so that category order does not
            // matter.
            _game.ClickNewCampaign();
            _game.ClickNewCampaign();

            Assert.Single(ScreenManager.GlobalLayers);
            Assert.True(_game.Screen.IsOnOptionsPage);
            Assert.DoesNotContain(_game.Screen.Categories, category => category.CategoryId == "general");
            Assert.Equal(
                new[] { "HighRebellion", "IncreasedGlobalMovementSpeed", "PersonalShip", "RecruitmentRate", "RisenBanditsMultiplier" },
                _game.ShownOptions.Select(option => option.StringId).OrderBy(id => id));
        }

        [Fact]
        public void ConfirmStartsTheStoryCampaignWithTheChangedOptions()
        {
            // Campaign.Current is static and may hold a campaign from an earlier test, so NotSame
            // shows that confirming built a new one.
            Campaign before = Campaign.Current;
            _game.ClickNewCampaign();
            // HighRebellion defaults to 0, so setting it to 1 makes it the only changed option,
            // and so the only entry expected in the start data.
            _game.ShownOptions.Single(option => option.StringId == "HighRebellion").Value = 1f;

            _game.Screen.ExecuteConfirm();

            Assert.Empty(ScreenManager.GlobalLayers);
            var campaign = Assert.IsType<CampaignStoryMode>(Campaign.Current);
            Assert.NotSame(before, campaign);
            Assert.Equal(CampaignGameMode.Campaign, campaign.GameMode);
            Assert.Equal(new Dictionary<string, float> { ["HighRebellion"] = 1f }, campaign.StartOptionsData.Values);
            Assert.IsType<SandBoxGameManager>(MBGameManager.Current);
            // StoryModeViewSubModule adds StoryMode for any SandBoxGameManager, so this checks its
            // absence even though the manager is one.
            Assert.DoesNotContain("StoryMode", MBGameManager.Current.DisabledModules);

            // A sandbox start that is not the module's own keeps the story mode out, as natively.
            MBGameManager.StartNewGame(new SandBoxGameManager(() => new Campaign(CampaignGameMode.Campaign)));
            Assert.Contains("StoryMode", MBGameManager.Current.DisabledModules);
        }

        [Fact]
        public void FailedStartShowsTheErrorAndTheEntryOpensAgain()
        {
            // Loaded last, so its throwing hook runs after the story-mode and module hooks when
            // the game starts; the error must then appear as a message, and the next click must
            // still leave exactly one layer.
            _game.Module.LoadSubModule(new FailingStartSubModule());
            _game.ClickNewCampaign();

            _game.Screen.ExecuteConfirm();

            Assert.Contains("[DRADATO] Campaign could not be started: The game could not start.", _screen.ToString());
            _game.ClickNewCampaign();
            Assert.Single(ScreenManager.GlobalLayers);
        }

        [Fact]
        public void CancelClosesTheScreenAndTheEntryOpensAFreshOne()
        {
            _game.ClickNewCampaign();
            CampaignStartingOptionsVM cancelled = _game.Screen;

            // From the module's screen a cancel closes it outright, whereas the stub's view model
            // on its options page would only go back to its first page.
            cancelled.ExecuteCancel();

            Assert.Empty(ScreenManager.GlobalLayers);
            _game.ClickNewCampaign();
            Assert.NotSame(cancelled, _game.Screen);
            Assert.True(_game.Screen.IsOnOptionsPage);
        }

        [Fact]
        public void ScreensAndStartsTheModuleDidNotOpenRunNatively()
        {
            // The native view, added after the module's, runs the stub's view model: selecting
            // advanced and confirming fill its options page, and cancel goes back with advanced
            // still picked. The first confirm after that fills the page again, and the second
            // hands the same options object to onConfirm and removes the native view, leaving the
            // module's view as Screen.
            _game.ClickNewCampaign();
            AdvancedStartOptions options = AdvancedStartOptionsManager.CreateCampaignStartOptions();
            AdvancedStartOptions confirmed = null;
            var view = (GauntletCampaignStartingOptionsView)SandBoxViewCreator.CreateCampaignAdvancedStartOptions(
                options, chosen => confirmed = chosen, () => { });
            ScreenManager.AddGlobalLayer(view, true);
            view.DataSource.ExecuteSelectAdvancedStart();
            view.DataSource.ExecuteConfirm();

            view.DataSource.ExecuteCancel();
            Assert.False(view.DataSource.IsOnOptionsPage);
            view.DataSource.ExecuteConfirm();
            view.DataSource.ExecuteConfirm();
            Assert.Same(options, confirmed);
            Assert.Same(_game.Screen, Assert.Single(ScreenManager.GlobalLayers.OfType<GauntletCampaignStartingOptionsView>()).DataSource);
        }

        [Fact]
        public void UnloadRemovesThePatchesAndClearsTheOpenScreen()
        {
            _game.ClickNewCampaign();

            // Unloading touches neither the menu entry nor the static ScreenManager, so the click
            // after it still runs the entry and two layers are counted; teardown closes both
            // views, and its second unload finds an empty submodule list.
            _game.Dispose();

            Assert.False(Harmony.HasAnyPatches(HarmonyId));
            _game.ClickNewCampaign();
            Assert.Equal(2, ScreenManager.GlobalLayers.Count);
        }

        [Fact]
        public void MissingEntryDisablesTheModuleForTheProcess()
        {
            // Runs in a child dotnet process, because the disabled state lasts for the process and
            // would leak into the other tests.
            var start = new ProcessStartInfo("dotnet", "exec \"" + typeof(DisabledSession).Assembly.Location + "\"")
            {
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // All output is read before WaitForExit, so a full pipe buffer cannot stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.Contains("[DRADATO] Campaign Modifiers could not replace New Campaign: ", output);
                Assert.Contains("The game's own New Campaign ran.", output);
                // The disabled message must come last, as it is printed by the final step of
                // DisabledSession.Main.
                Assert.EndsWith("[DRADATO] Campaign Modifiers is disabled because initialization failed.\n", output);
            }
        }

        /// <summary>
        /// Overrides a protected internal hook from another assembly, where the language allows
        /// only protected on the override.
        /// </summary>
        private sealed class FailingStartSubModule : MBSubModuleBase
        {
            protected override void OnBeforeGameStart(MBGameManager mbGameManager, List<string> disabledModules)
            {
                // In the stub, throwing here stops MBGameManager.StartNewGame before BeginGame, so
                // no campaign is built.
                throw new InvalidOperationException("The game could not start.");
            }
        }
    }

    internal static class DisabledSession
    {
        /// <summary>
        /// The disabled state lasts for the process, so the test above runs this in one of its own:
        /// a game whose menu lacks the entry disables the module, the next game's menu keeps its own
        /// entry, and the entry replaced before that reports the module as disabled.
        /// </summary>
        public static void Main()
        {
            InitialStateOption replaced;
            using (var game = new GameSession())
            {
                // Kept past the end of the session, to be run once the module has been disabled.
                replaced = game.Module.GetInitialStateOptionWithId(GameSession.NewCampaignId);
            }

            // The stub makes this new Module current, and its menu has no entry with NewCampaignId
            // when SubModule's hooks run.
            var withoutEntry = new Module();
            withoutEntry.LoadSubModule(new SubModule());
            withoutEntry.SetInitialModuleScreenAsRoot();
            withoutEntry.UnloadSubModules();
            // A fresh session after that, whose click the test expects to run the game's own
            // action.
            using (var game = new GameSession())
            {
                game.ClickNewCampaign();
            }

            replaced.DoAction();
        }
    }
}
