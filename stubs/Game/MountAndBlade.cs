// Stand-in for the game's assemblies (TaleWorlds.MountAndBlade): the game is a host program that is
// not on these machines; only what the module and the example call is here.
using System;
using System.Collections.Generic;

namespace TaleWorlds.MountAndBlade
{
    /// <summary>
    /// The running game's main menu and submodules; a new one becomes the current one.
    /// </summary>
    public class Module
    {
        private readonly List<InitialStateOption> _initialStateOptions = new List<InitialStateOption>();
        private readonly List<MBSubModuleBase> _subModules = new List<MBSubModuleBase>();

        public Module()
        {
            CurrentModule = this;
        }

        public static Module CurrentModule { get; private set; }

        internal IEnumerable<MBSubModuleBase> SubModules => _subModules;

        public void AddInitialStateOption(InitialStateOption option)
        {
            _initialStateOptions.Add(option);
        }

        public InitialStateOption GetInitialStateOptionWithId(string id)
        {
            return _initialStateOptions.Find(option => option.Id == id);
        }

        public void OverrideInitialStateOption(string id, InitialStateOption option)
        {
            int index = _initialStateOptions.FindIndex(existing => existing.Id == id);
            if (index >= 0)
            {
                _initialStateOptions[index] = option;
            }
        }

        public void LoadSubModule(MBSubModuleBase subModule)
        {
            subModule.OnSubModuleLoad();
            _subModules.Add(subModule);
        }

        public void SetInitialModuleScreenAsRoot()
        {
            foreach (MBSubModuleBase subModule in _subModules)
            {
                subModule.OnBeforeInitialModuleScreenSetAsRoot();
            }
        }

        public void UnloadSubModules()
        {
            foreach (MBSubModuleBase subModule in _subModules)
            {
                subModule.OnSubModuleUnloaded();
            }

            _subModules.Clear();
        }
    }

    public class InitialStateOption
    {
        private readonly Action _action;

        /// <summary>
        /// In this stub the name, and the reason returned by isDisabledAndReason, are plain
        /// strings, whereas the game passes them as TextObject.
        /// </summary>
        public InitialStateOption(
            string id,
            string name,
            int orderIndex,
            Action action,
            Func<(bool, string)> isDisabledAndReason,
            string enabledHint,
            Func<bool> isHidden)
        {
            Id = id;
            Name = name;
            OrderIndex = orderIndex;
            _action = action;
            IsDisabledAndReason = isDisabledAndReason;
            EnabledHint = enabledHint;
            IsHidden = isHidden;
        }

        public string Id { get; }
        public string Name { get; }
        public int OrderIndex { get; }
        public Func<(bool, string)> IsDisabledAndReason { get; }
        public string EnabledHint { get; }
        public Func<bool> IsHidden { get; }

        public void DoAction()
        {
            _action();
        }
    }

    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }

        protected internal virtual void OnSubModuleUnloaded()
        {
        }

        protected internal virtual void OnBeforeGameStart(
            MBGameManager mbGameManager,
            List<string> disabledModules)
        {
        }
    }

    public abstract class MBGameManager
    {
        public static MBGameManager Current { get; private set; }

        public List<string> DisabledModules { get; private set; }

        /// <summary>
        /// Collects the disabled modules from every loaded submodule, then begins the game.
        /// </summary>
        public static void StartNewGame(MBGameManager gameManager)
        {
            Current = gameManager;
            var disabledModules = new List<string>();
            foreach (MBSubModuleBase subModule in Module.CurrentModule.SubModules)
            {
                subModule.OnBeforeGameStart(gameManager, disabledModules);
            }

            gameManager.DisabledModules = disabledModules;
            // In this stub the game begins within this call, whereas the game's StartNewGame
            // pushes a loading state and carries on loading over later frames.
            gameManager.BeginGame();
        }

        protected abstract void BeginGame();
    }
}
