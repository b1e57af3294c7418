// Stand-in for the game's assemblies (SandBox, SandBox.View, SandBox.GauntletUI and their view
// models): the game is a host program that is not on these machines; only what the module and the
// example call is here.
namespace SandBox
{
    using System;
    using TaleWorlds.CampaignSystem;
    using TaleWorlds.MountAndBlade;

    public class SandBoxGameManager : MBGameManager
    {
        private readonly Func<Campaign> _createCampaign;

        public SandBoxGameManager(Func<Campaign> createCampaign)
        {
            _createCampaign = createCampaign;
        }

        protected override void BeginGame()
        {
            Campaign.Current = _createCampaign();
        }
    }
}

namespace SandBox.AdvancedStartOptions
{
    using TaleWorlds.CampaignSystem.AdvancedStartOptions;

    public static class AdvancedStartOptionsManager
    {
        public static AdvancedStartOptions CreateCampaignStartOptions()
        {
            return new AdvancedStartOptions(new[]
            {
                new AdvancedStartOption("StartingGold", "general", 1000f),
                new AdvancedStartOption("StartingAge", "general", 20f),
                new AdvancedStartOption("RisenBanditsMultiplier", "world", 1f),
                new AdvancedStartOption("HighRebellion", "world", 0f),
                new AdvancedStartOption("IncreasedGlobalMovementSpeed", "world", 0f),
                new AdvancedStartOption("RecruitmentRate", "party", 1f),
                new AdvancedStartOption("PersonalShip", "party", 0f)
            });
        }
    }
}

namespace SandBox.View
{
    using System;
    using SandBox.GauntletUI;
    using TaleWorlds.CampaignSystem.AdvancedStartOptions;
    using TaleWorlds.ScreenSystem;

    public static class SandBoxViewCreator
    {
        public static GlobalLayer CreateCampaignAdvancedStartOptions(
            AdvancedStartOptions options,
            Action<AdvancedStartOptions> onConfirm,
            Action onClose)
        {
            return new GauntletCampaignStartingOptionsView(options, onConfirm, onClose);
        }
    }
}

namespace SandBox.GauntletUI
{
    using System;
    using System.Runtime.CompilerServices;
    using SandBox.ViewModelCollection.CampaignStartingOptions;
    using TaleWorlds.CampaignSystem.AdvancedStartOptions;
    using TaleWorlds.ScreenSystem;

    public class GauntletCampaignStartingOptionsView : GlobalLayer
    {
        private readonly Action<AdvancedStartOptions> _onConfirm;
        private readonly Action _onClose;
        private readonly CampaignStartingOptionsVM _dataSource;

        public GauntletCampaignStartingOptionsView(
            AdvancedStartOptions options,
            Action<AdvancedStartOptions> onConfirm,
            Action onClose)
        {
            _onConfirm = onConfirm;
            _onClose = onClose;
            _dataSource = new CampaignStartingOptionsVM(options, OnConfirm, OnClose);
        }

        public CampaignStartingOptionsVM DataSource => _dataSource;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConfirm(AdvancedStartOptions options)
        {
            Remove();
            _onConfirm(options);
        }

        private void OnClose()
        {
            Remove();
            _onClose();
        }

        private void Remove()
        {
            ScreenManager.RemoveGlobalLayer(this, true);
            _dataSource.OnFinalize();
        }
    }
}

namespace SandBox.ViewModelCollection.CampaignStartingOptions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using TaleWorlds.CampaignSystem.AdvancedStartOptions;
    using TaleWorlds.Library;

    /// <summary>
    /// Opens on a first page where the player picks a normal or an advanced start.
    /// </summary>
    public class CampaignStartingOptionsVM : ViewModel
    {
        private readonly AdvancedStartOptions _options;
        private readonly Action<AdvancedStartOptions> _onConfirm;
        private readonly Action _onClose;
        private bool _isAdvancedStartSelected;

        public CampaignStartingOptionsVM(
            AdvancedStartOptions options,
            Action<AdvancedStartOptions> onConfirm,
            Action onClose)
        {
            _options = options;
            _onConfirm = onConfirm;
            _onClose = onClose;
        }

        public bool IsOnOptionsPage { get; private set; }

        public List<StartingOptionCategoryVM> Categories { get; } = new List<StartingOptionCategoryVM>();

        public void ExecuteSelectAdvancedStart()
        {
            _isAdvancedStartSelected = true;
        }

        /// <summary>
        /// From the first page with the advanced start picked, fills the options page with
        /// "general" first and then each other category; otherwise hands the options on.
        /// </summary>
        public void ExecuteConfirm()
        {
            if (IsOnOptionsPage || !_isAdvancedStartSelected)
            {
                _onConfirm(_options);
                return;
            }

            IsOnOptionsPage = true;
            IEnumerable<string> categoryIds = new[] { "general" }
                .Concat(_options.GetAllOptions().Select(option => option.CategoryId))
                .Distinct();
            foreach (string categoryId in categoryIds)
            {
                Categories.Add(new StartingOptionCategoryVM(
                    categoryId,
                    _options.GetAllOptions().Where(option => option.CategoryId == categoryId).ToList()));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteCancel()
        {
            if (!IsOnOptionsPage)
            {
                ExecuteClose();
                return;
            }

            IsOnOptionsPage = false;
            Categories.Clear();
        }

        public void ExecuteClose()
        {
            _onClose();
        }

        public override void RefreshValues()
        {
            Categories.ForEach(category => category.RefreshValues());
        }

        public override void OnFinalize()
        {
            Categories.ForEach(category => category.OnFinalize());
        }
    }

    public class StartingOptionCategoryVM : ViewModel
    {
        public StartingOptionCategoryVM(string categoryId, List<AdvancedStartOption> options)
        {
            CategoryId = categoryId;
            Options = options;
        }

        public string CategoryId { get; }

        public List<AdvancedStartOption> Options { get; }

        /// <summary>
        /// The stand-in's options have no state beside their value.
        /// </summary>
        public void UpdateOptionStates()
        {
        }
    }
}
