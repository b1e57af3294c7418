// Stand-in for the game's assemblies (TaleWorlds.CampaignSystem): the game is a host program that is
// not on these machines; only what the module and the example call is here.
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignGameMode
    {
        /// <summary>
        /// Only Campaign is defined in this stub, whereas the game's CampaignGameMode also has
        /// other modes, such as Tutorial.
        /// </summary>
        Campaign
    }

    public class Campaign
    {
        public Campaign(CampaignGameMode gameMode)
        {
            GameMode = gameMode;
        }

        public static Campaign Current { get; internal set; }

        public CampaignGameMode GameMode { get; }
    }
}

namespace TaleWorlds.CampaignSystem.AdvancedStartOptions
{
    public class AdvancedStartOption
    {
        public AdvancedStartOption(string stringId, string categoryId, float defaultValue)
        {
            StringId = stringId;
            CategoryId = categoryId;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public string StringId { get; }
        public string CategoryId { get; }
        public float DefaultValue { get; }

        public float Value { get; set; }
    }

    public class AdvancedStartOptions
    {
        private readonly List<AdvancedStartOption> _options;

        public AdvancedStartOptions(IEnumerable<AdvancedStartOption> options)
        {
            _options = options.ToList();
        }

        public IReadOnlyList<AdvancedStartOption> GetAllOptions()
        {
            return _options;
        }

        public AdvancedStartOption GetOption(string id)
        {
            return _options.Find(option => option.StringId == id);
        }

        public void RemoveOption(string id)
        {
            _options.RemoveAll(option => option.StringId == id);
        }

        public AdvancedStartOptionsData GetChangedOptions()
        {
            return new AdvancedStartOptionsData(_options
                .Where(option => option.Value != option.DefaultValue)
                .ToDictionary(option => option.StringId, option => option.Value));
        }
    }

    /// <summary>
    /// The id and value of each option whose value differs from its default.
    /// </summary>
    public class AdvancedStartOptionsData
    {
        public AdvancedStartOptionsData(IReadOnlyDictionary<string, float> values)
        {
            Values = values;
        }

        public IReadOnlyDictionary<string, float> Values { get; }
    }
}
