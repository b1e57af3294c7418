// The game's part, played on the stand-in in stubs/Game/: loads the module that SubModule.xml names,
// clicks New Campaign, sets the options given as Id=Value, then confirms (or cancels with "cancel").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SandBox.GauntletUI;
using SandBox.ViewModelCollection.CampaignStartingOptions;
using StoryMode;
using StoryMode.View;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.AdvancedStartOptions;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;

namespace DRADATO.CampaignModifiers.Example
{
    /// <summary>
    /// One run of the game, up to its main menu; disposing it unloads the modules.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        /// <summary>
        /// Id under which the constructor adds its menu entry, and by which ClickNewCampaign and
        /// the tests find that entry again.
        /// </summary>
        public const string NewCampaignId = "StoryModeNewGame";

        /// <summary>
        /// The entry is added before any submodule loads, so it is already in the menu when their
        /// load hooks run and then, in load order, their OnBeforeInitialModuleScreenSetAsRoot
        /// hooks.
        /// </summary>
        public GameSession()
        {
            // Its own action only prints a line, so the output shows whether this entry or a
            // replacement ran.
            Module.AddInitialStateOption(new InitialStateOption(
                NewCampaignId,
                "New Campaign",
                1,
                () => Console.WriteLine("The game's own New Campaign ran."),
                () => (false, null),
                "Start a new story campaign.",
                () => false));
            Module.LoadSubModule(new StoryModeViewSubModule());
            Module.LoadSubModule(LoadDescribedSubModule());
            Module.SetInitialModuleScreenAsRoot();
        }

        /// <summary>
        /// Property initializers run before the constructor body, so this Module, which the stub
        /// makes Module.CurrentModule, exists before the entry is added.
        /// </summary>
        public Module Module { get; } = new Module();

        /// <summary>
        /// The most recently added starting-options view wins; with none shown this is null.
        /// </summary>
        public CampaignStartingOptionsVM Screen =>
            ScreenManager.GlobalLayers.OfType<GauntletCampaignStartingOptionsView>()
                .LastOrDefault()?.DataSource;

        /// <summary>
        /// Read afresh from the screen's current categories on each enumeration, so it needs a
        /// screen to be shown.
        /// </summary>
        public IEnumerable<AdvancedStartOption> ShownOptions =>
            Screen.Categories.SelectMany(category => category.Options);

        public void ClickNewCampaign()
        {
            // Looked up at each call, so it runs whatever entry holds the id now, such as one
            // swapped in through OverrideInitialStateOption.
            Module.GetInitialStateOptionWithId(NewCampaignId).DoAction();
        }

        public void Dispose()
        {
            // Only the submodules are unloaded; the menu entries stay on the Module and open views
            // stay on the static ScreenManager.
            Module.UnloadSubModules();
        }

        /// <summary>
        /// Creates the submodule class that the descriptor names, from the assembly it names.
        /// </summary>
        private static MBSubModuleBase LoadDescribedSubModule()
        {
            // Single throws unless the descriptor beside the program has exactly one SubModule
            // element.
            XElement subModule = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml"))
                .Descendants("SubModule").Single();
            // SubModuleClassType must be a full type name with a public parameterless constructor
            // for CreateInstance to build it.
            return (MBSubModuleBase)System.Reflection.Assembly
                .LoadFrom(Path.Combine(AppContext.BaseDirectory, Value(subModule, "DLLName")))
                .CreateInstance(Value(subModule, "SubModuleClassType"));
        }

        private static string Value(XElement element, string name)
        {
            return element.Element(name).Attribute("value").Value;
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The using block unloads the submodules on every way out, the early return included.
            using (var game = new GameSession())
            {
                game.ClickNewCampaign();
                CampaignStartingOptionsVM screen = game.Screen;
                if (screen == null)
                {
                    Console.WriteLine("No starting-options screen is shown.");
                    return;
                }

                // In the stub's view model, Categories stays empty until the screen reaches its
                // options page.
                foreach (StartingOptionCategoryVM category in screen.Categories)
                {
                    Console.WriteLine("[" + category.CategoryId + "]");
                    category.Options.ForEach(option =>
                        Console.WriteLine("  " + option.StringId + " = " + option.Value));
                }

                // Every argument but cancel is read as Id=Value, so HighRebellion=1 splits into
                // HighRebellion and 1.
                foreach (string argument in args.Where(argument => argument != "cancel"))
                {
                    string[] pair = argument.Split('=');
                    AdvancedStartOption option =
                        game.ShownOptions.FirstOrDefault(shown => shown.StringId == pair[0]);
                    // Split always gives at least one part, so pair[0] exists; HighRebellion=1=2
                    // has three parts and is skipped with the same message as an unknown id.
                    if (option == null || pair.Length != 2)
                    {
                        Console.WriteLine("Skipped " + argument + ": the screen shows no such option.");
                        continue;
                    }

                    // InvariantCulture reads 1.5 the same under any locale; text that is not a
                    // number throws and ends the run.
                    option.Value = float.Parse(pair[1], CultureInfo.InvariantCulture);
                }

                // Cancel wins wherever it stands among the arguments, and the values above are set
                // either way.
                if (args.Contains("cancel"))
                {
                    screen.ExecuteCancel();
                }
                else
                {
                    screen.ExecuteConfirm();
                }

                // A plain Campaign, or no campaign at all, takes the else branch.
                if (Campaign.Current is CampaignStoryMode campaign)
                {
                    Console.WriteLine("Campaign: " + campaign.GetType().Name + ", game mode " +
                        campaign.GameMode + ", changed options: " + List(
                            campaign.StartOptionsData.Values.Select(pair => pair.Key + "=" + pair.Value)));
                    Console.WriteLine("Disabled modules: " +
                        List(MBGameManager.Current.DisabledModules));
                }
                else
                {
                    Console.WriteLine("No campaign was started.");
                }

                Console.WriteLine("Layers still shown: " + ScreenManager.GlobalLayers.Count);
            }
        }

        /// <summary>
        /// An empty sequence becomes the single item none, while the items a and b join as a, b.
        /// </summary>
        private static string List(IEnumerable<string> items)
        {
            return string.Join(", ", items.DefaultIfEmpty("none"));
        }
    }
}
