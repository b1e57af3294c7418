// Stand-in for the game's assemblies (StoryMode, StoryMode.View): the game is a host program that is
// not on these machines; only what the module and the example call is here.
namespace StoryMode
{
    using TaleWorlds.CampaignSystem;
    using TaleWorlds.CampaignSystem.AdvancedStartOptions;

    public class CampaignStoryMode : Campaign
    {
        public CampaignStoryMode(CampaignGameMode gameMode, AdvancedStartOptionsData startOptionsData)
            : base(gameMode)
        {
            StartOptionsData = startOptionsData;
        }

        public AdvancedStartOptionsData StartOptionsData { get; }
    }
}

namespace StoryMode.View
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using SandBox;
    using TaleWorlds.MountAndBlade;

    public class StoryModeViewSubModule : MBSubModuleBase
    {
        /// <summary>
        /// A game begun by a SandBoxGameManager is a sandbox start, which leaves the story mode out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal override void OnBeforeGameStart(
            MBGameManager mbGameManager,
            List<string> disabledModules)
        {
            base.OnBeforeGameStart(mbGameManager, disabledModules);
            if (mbGameManager is SandBoxGameManager)
            {
                disabledModules.Add("StoryMode");
            }
        }
    }
}
